using System;

namespace ObleMex.Rfid.AsciiProtocol.Responders
{
    /// <summary>
    /// The end of a command's reply, raised once for every reply (or pass) that ends.
    /// </summary>
    public class CommandResponse
    {
        public event EventHandler CommandComplete;

        /// <summary>
        /// The reader's error text for the last reply; null when it succeeded.
        /// </summary>
        public string ErrorMessage { get; private set; }

        internal void Complete(string errorMessage)
        {
            ErrorMessage = errorMessage;
            CommandComplete?.Invoke(this, EventArgs.Empty);
        }
    }
}
