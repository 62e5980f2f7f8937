namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// One transponder seen by the reader.
    /// </summary>
    public class TransponderData
    {
        public TransponderData(string epc, int? rssi)
        {
            Epc = epc;
            Rssi = rssi;
        }

        /// <summary>
        /// EPC as hex text.
        /// </summary>
        public string Epc { get; private set; }

        /// <summary>
        /// Signal strength in dBm; null when it was not requested.
        /// </summary>
        public int? Rssi { get; private set; }
    }
}
