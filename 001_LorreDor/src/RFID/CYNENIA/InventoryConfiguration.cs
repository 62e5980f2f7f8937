namespace LorreDor.RFID.CYNENIA
{
	/// <summary>
	/// Settings turned into a single CYNENIA InventoryCommand by InventoryConfigurator.
	/// </summary>
	public class InventoryConfiguration
	{
		public int OutputPower { get; set; }

		public bool IsRssiRequested { get; set; }
	}
}
