namespace ObleMex.Rfid.AsciiProtocol.Transports
{
    /// <summary>
    /// The state of an enumerater of transports
    /// </summary>
    public enum EnumerationState
    {
        /// <summary>
        /// Aborted enumeration, end of enumeration lifetime (call Dispose).
        /// </summary>
        Aborted = 5,

        /// <summary>
        /// Just created, has not been started.
        /// </summary>
        Created = 0,

        /// <summary>
        /// Eneumeration done after some period od being active.
        /// </summary>
        EnumerationCompleted = 2,

        /// <summary>
        /// Started enumerating.
        /// </summary>
        Started = 1,

        /// <summary>
        /// Just after a stop, items maybe enumerated.
        /// </summary>
        Stopped = 4,

        /// <summary>
        /// Stopping enumeration, items may still appear until fully stopped.
        /// </summary>
        Stopping = 3,
    }
}
