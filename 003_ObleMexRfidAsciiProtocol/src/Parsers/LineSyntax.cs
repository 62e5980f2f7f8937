using System;
using System.Globalization;

namespace ObleMex.Rfid.AsciiProtocol.Parsers
{
    /// <summary>
    /// The reader's line syntax; the one place that spells it. Lines are ASCII, words are
    /// separated by spaces, a line ends with CR, LF or CRLF, and blank lines are ignored.
    ///
    /// Host to reader:
    ///   INV [NOACT] [RESET] [RSSI=ON|RSSI=OFF] [POWER=dBm]
    ///     NOACT keeps the parameters without running an inventory; RESET restores the defaults
    ///     (RSSI off, the highest power) before the given values apply. The reader keeps the
    ///     parameters for later commands and trigger passes.
    /// Reader to host:
    ///   TAG epc [rssi]   one transponder, its EPC in hex and, when requested, its RSSI in dBm
    ///   END              end of a pass started by the trigger
    ///   OK               last line of a command's reply when the command succeeded
    ///   ERR message      last line of a command's reply when the command failed
    /// </summary>
    public static class LineSyntax
    {
        public const string Inventory = "INV";
        public const string NoAction = "NOACT";
        public const string Reset = "RESET";
        public const string RssiOn = "RSSI=ON";
        public const string RssiOff = "RSSI=OFF";
        public const string Power = "POWER=";

        public const string Transponder = "TAG";
        public const string EndOfPass = "END";
        public const string Ok = "OK";
        public const string Error = "ERR";

        public static string TransponderLine(string epc, int? rssi)
        {
            return rssi.HasValue
                ? string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", Transponder, epc, rssi.Value)
                : Transponder + " " + epc;
        }

        public static string ErrorLine(string message)
        {
            return Error + " " + message;
        }

        /// <summary>
        /// The transponder a TAG line reports, or null for any other line.
        /// </summary>
        public static TransponderData ParseTransponder(string line)
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2 || words.Length > 3 || words[0] != Transponder)
            { return null; }

            int rssi;
            if (words.Length == 2)
            { return new TransponderData(words[1], null); }
            if (int.TryParse(words[2], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out rssi))
            { return new TransponderData(words[1], rssi); }
            return null;
        }

        /// <summary>
        /// True when the line ends a command's reply; errorMessage is null for OK.
        /// </summary>
        public static bool IsReplyEnd(string line, out string errorMessage)
        {
            errorMessage = null;
            if (line == Ok)
            { return true; }
            if (line == Error || line.StartsWith(Error + " ", StringComparison.Ordinal))
            {
                errorMessage = line.Length > Error.Length ? line.Substring(Error.Length + 1) : Error;
                return true;
            }
            return false;
        }
    }
}
