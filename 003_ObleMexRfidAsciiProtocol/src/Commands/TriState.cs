namespace ObleMex.Rfid.AsciiProtocol.Commands
{
    /// <summary>
    /// A switch that is left out of the command line while NotSpecified.
    /// </summary>
    public enum TriState
    {
        NotSpecified,
        Yes,
        No,
    }
}
