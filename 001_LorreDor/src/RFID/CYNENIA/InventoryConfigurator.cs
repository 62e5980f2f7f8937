/*
 * Applies reader settings by sending one InventoryCommand, flagged TakeNoAction and
 * ResetParameters, through an ASCII commander, with RSSI inclusion and output power taken from an
 * InventoryConfiguration.
 */
using ObleMex.Rfid.AsciiProtocol;
using ObleMex.Rfid.AsciiProtocol.Commands;

namespace LorreDor.RFID.CYNENIA
{
	public class InventoryConfigurator : IInventoryConfigurator
	{
		private IAsciiCommander commander;
		private InventoryConfiguration configuration;
		private InventoryCommand configuringCommand;

		public InventoryConfigurator(IAsciiCommander commander, InventoryConfiguration configuration)
		{
			this.commander = commander;
			this.configuration = configuration;
			this.configuringCommand = new InventoryCommand();
			this.configuringCommand.TakeNoAction = true;
			this.configuringCommand.ResetParameters = true;
		}

		/// <summary>
		/// Reads the configuration object on each call, so edits made to it between calls take
		/// effect. The same command object is reused every time.
		/// </summary>
		public void Configure()
		{
			this.configuringCommand.IncludeTransponderRssi = configuration.IsRssiRequested ? TriState.Yes : TriState.No;
			this.configuringCommand.OutputPower = configuration.OutputPower;
			// An exception from Execute goes to the caller, which reports the failure.
			this.commander.Execute(configuringCommand);
		}
	}
}
