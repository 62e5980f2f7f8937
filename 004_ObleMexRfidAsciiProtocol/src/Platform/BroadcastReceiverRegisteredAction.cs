namespace ObleMex.Rfid.AsciiProtocol.Platform
{
    using System;

    using Android.Content;

    /// <summary>
    /// BroadcastReceiverAction that registers itself with the context it is given.
    /// </summary>
    public class BroadcastReceiverRegisteredAction : BroadcastReceiverAction
    {
        /// <summary>
        /// True to keep the application context of the contexts provided rather than the contexts themselves.
        /// </summary>
        private readonly bool useApplicationContext;

        /// <summary>
        /// The context the receiver is registered with; it is unregistered from the same one.
        /// </summary>
        private Context registeredContext;

        public BroadcastReceiverRegisteredAction(Action<Context, Intent> broadcastReceivedAction, bool useApplicationContext = false)
            : base(broadcastReceivedAction)
        {
            this.useApplicationContext = useApplicationContext;
        }

        /// <summary>
        /// The context last provided, null until then.
        /// </summary>
        public Context Context { get; private set; }

        public bool IsRegistered
        {
            get { return this.registeredContext != null; }
        }

        public void ProvideContext(Context context)
        {
            this.Context = this.useApplicationContext ? context.ApplicationContext : context;
        }

        /// <summary>
        /// Registers with the context provided; an earlier registration is replaced.
        /// </summary>
        public void Register(IntentFilter filter)
        {
            this.Unregister();
            this.Context.RegisterReceiver(this, filter);
            this.registeredContext = this.Context;
        }

        public void Register(Context context, IntentFilter filter)
        {
            this.ProvideContext(context);
            this.Register(filter);
        }

        public void Unregister()
        {
            if (this.IsRegistered)
            {
                this.registeredContext.UnregisterReceiver(this);
                this.registeredContext = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            this.Unregister();
            base.Dispose(disposing);
        }
    }
}
