using System.Globalization;
using System.Text;
using ObleMex.Rfid.AsciiProtocol.Parsers;

namespace ObleMex.Rfid.AsciiProtocol.Commands
{
    /// <summary>
    /// Sets the inventory parameters the reader keeps, and runs an inventory unless TakeNoAction.
    /// </summary>
    public class InventoryCommand : TranspondersCommandBase
    {
        /// <summary>
        /// Set the parameters without running an inventory.
        /// </summary>
        public bool TakeNoAction { get; set; }

        /// <summary>
        /// Restore every parameter to its default before the given ones apply.
        /// </summary>
        public bool ResetParameters { get; set; }

        public TriState IncludeTransponderRssi { get; set; }

        /// <summary>
        /// Output power in dBm; left unchanged while null.
        /// </summary>
        public int? OutputPower { get; set; }

        public override string CommandLine()
        {
            var line = new StringBuilder(LineSyntax.Inventory);
            if (TakeNoAction)
            { line.Append(' ').Append(LineSyntax.NoAction); }
            if (ResetParameters)
            { line.Append(' ').Append(LineSyntax.Reset); }
            if (IncludeTransponderRssi != TriState.NotSpecified)
            { line.Append(' ').Append(IncludeTransponderRssi == TriState.Yes ? LineSyntax.RssiOn : LineSyntax.RssiOff); }
            if (OutputPower.HasValue)
            { line.Append(' ').Append(LineSyntax.Power).Append(OutputPower.Value.ToString(CultureInfo.InvariantCulture)); }
            return line.ToString();
        }
    }
}
