// Stands in for the RFID tags in front of the reader: the set of tags the simulated readers see,
// set by the host's `tags EPC[:RSSI] ...` command.
using System.Collections.Generic;
using System.Globalization;

namespace Simulated
{
    public static class TagField
    {
        /// <summary>
        /// RSSI in dBm, at the highest output power, of a tag given without one.
        /// </summary>
        public const int DefaultRssi = -50;

        private static volatile IReadOnlyList<(string Epc, int Rssi)> tags = new (string, int)[0];

        /// <summary>
        /// The tags in the field now, with their RSSI at the highest output power.
        /// </summary>
        public static IReadOnlyList<(string Epc, int Rssi)> Tags { get { return tags; } }

        /// <summary>
        /// Replace the tags in the field; each is "EPC" or "EPC:RSSI".
        /// </summary>
        public static void Set(IEnumerable<string> specs)
        {
            var field = new List<(string, int)>();
            foreach (var spec in specs)
            {
                var parts = spec.Split(':');
                field.Add((parts[0], parts.Length > 1 ? int.Parse(parts[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture) : DefaultRssi));
            }
            tags = field;
        }
    }
}
