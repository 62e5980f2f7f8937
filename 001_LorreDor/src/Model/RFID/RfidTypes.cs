using System;

namespace LorreDor.Model.RFID
{
    public class FindRfidReader
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// One read of a tag: its EPC, when it was read (UTC) and its RSSI in dBm.
    /// </summary>
    public class FindRfidTag
    {
        public string Id { get; set; }
        public DateTime ScannedDate { get; set; }
        public double Strength { get; set; }
    }

    public class RfidReaderConfiguration
    {
        public int AntennaPower { get; set; }
    }

    /// <summary>
    /// A reader as the reader list of the RFID settings shows it.
    /// </summary>
    public class ReaderViewModel
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
