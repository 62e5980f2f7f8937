namespace ObleMex.Rfid.AsciiProtocol.Platform
{
    using System;

    using Android.Content;

    /// <summary>
    /// BroadcastReceiver instance which provides a delegate for the incoming broadcast.
    /// </summary>
    public class BroadcastReceiverAction : BroadcastReceiver
    {
        /// <summary>
        /// Set once in the constructor and never null; every broadcast is forwarded to it.
        /// </summary>
        private Action<Context, Intent> broadcastReceivedAction;

        /// <summary>
        /// Initializes a new instance of the <see cref="BroadcastReceiverAction"/> class.
        /// </summary>
        /// <param name="broadcastReceivedAction">The broadcast received action.</param>
        /// <exception cref="System.ArgumentNullException">broadcastReceivedAction</exception>
        public BroadcastReceiverAction(Action<Context, Intent> broadcastReceivedAction)
        {
            if (broadcastReceivedAction == null)
            {
                throw new ArgumentNullException(nameof(broadcastReceivedAction));
            }
            this.broadcastReceivedAction = broadcastReceivedAction;
        }

        /// <summary>
        /// <see cref="BroadcastReceiver.OnReceive"/>
        /// </summary>
        /// <param name="context"><see cref="BroadcastReceiver.OnReceive"/></param>
        /// <param name="intent"><see cref="BroadcastReceiver.OnReceive"/></param>
        public override void OnReceive(Context context, Intent intent)
        {
            // The delegate runs on whatever thread Android uses to deliver the broadcast, and any
            // exception it throws goes straight to the caller.
            this.broadcastReceivedAction(context, intent);
        }
    }
}
