/*
 * Drives a reader over the ObleMex ASCII protocol: a connection manager finds and connects
 * devices, an AsciiCommander sends commands over the manager's transport, and an inventory
 * TranspondersMonitor feeds transponder events back. Each received tag is published at once as a
 * SCAN_RFID message. The constructor calls InitReader to build these shared objects, EnableReader
 * and DisableReader attach and detach the transport, and UpdateConfiguration sends an output power
 * through the same commander.
 */
using LorreDor.Model.Comm.Result;
using LorreDor.Model.RFID;
using LorreDor.RFID.CYNENIA;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObleMex.Rfid.AsciiProtocol;
using ObleMex.Rfid.AsciiProtocol.Extensions;
using Xamarin.Forms;

namespace LorreDor.RFID
{
	/// <summary>
	/// Reader backed by the ObleMex ASCII protocol. All connection state is static, so
	/// every instance shares one connection manager, commander and monitor.
	/// </summary>
	public class CYNENIAReader : BaseReader
	{
		private static IReaderConnectionManager rfid;
		public static AsciiCommander commander;
		public static TranspondersMonitor monitor;
		public static InventoryConfiguration rfidConfig;
		public static InventoryConfigurator rfidConfigurator;

		public CYNENIAReader()
		{
			CanBeAdded = true;
			DisplayName = "CYNENIA";
			PairingModePower = 10;
			LocateModePower = 100;
			DefaultPower = 70;
			// Each new instance runs InitReader, which replaces the shared static manager,
			// commander and monitor, so earlier instances also switch to the new ones.
			InitReader();
		}

		public void BindRFID()
		{
			// Copies the transport the manager holds at the moment of the call, so binding before
			// Connect leaves the commander on whatever transport existed then.
			commander.Transport = rfid.ConnectionTransport;
		}

		public void UnbindRFID()
		{
			commander.Transport = null;
		}

		public override StatusResult InitReader()
		{
			// rfid reader
			rfid = new ReaderConnectionManager();

			// rfid command
			monitor = TranspondersMonitor.ForInventory();

			commander = new AsciiCommander();
			commander.AddSynchronousResponder();
			commander.AddResponder(monitor);

			// Publishes each transponder on its own as a one-item list on the SCAN_RFID topic,
			// with Strength 0 when no RSSI was returned. This runs alongside the monitor's own
			// caching of the same event.
			monitor.transponderCommand.TransponderReceived += (s, e) =>
			{
				var tags = new List<FindRfidTag>
					{
						new FindRfidTag
						{
							Id = e.Transponder.Epc,
							ScannedDate = DateTime.UtcNow,
							Strength = e.Transponder.Rssi.GetValueOrDefault(),
						},
					};
				MessagingCenter.Send(App.Instance, Model.Enums.TopicEnum.SCAN_RFID.ToString(), tags);
			};
			return new StatusResult(true);
		}

		public override StatusResult EnableReader()
		{
			BindRFID();
			return new StatusResult(true);
		}

		public override StatusResult DisableReader()
		{
			UnbindRFID();
			return new StatusResult(true);
		}

		public async override Task<List<FindRfidReader>> GetAvailableReaders()
		{
			// Id and Description both carry DisplayInfoLine, and Connect uses Id and Name to find
			// the device again.
			return (await rfid.ListAvailableReadersAsync()).Select(x => new FindRfidReader
			{
				Id = x.DisplayInfoLine,
				Name = x.DisplayName,
				Description = x.DisplayInfoLine
			}).ToList();
		}

		public async override Task<StatusResult> Connect(FindRfidReader reader)
		{
			// Lists the devices again because FindRfidReader holds only strings. The first device
			// matching both name and info line is used, and exceptions from ConnectAsync reach the
			// caller.
			var devices = await rfid.ListAvailableReadersAsync();
			var foundDevice = devices.FirstOrDefault(x => x.DisplayName == reader.Name && x.DisplayInfoLine == reader.Id);
			if (foundDevice != null)
			{
				await rfid.ConnectAsync(foundDevice);
				return new StatusResult(true);
			}
			else
			{
				return new StatusResult(false, "Reader not found!");
			}
		}

		public override Task<FindRfidReader> GetConnectedReader()
		{
			var reader = rfid.ConnectedReader;
			FindRfidReader result = null;
			if(reader != null){
				result = new FindRfidReader
				{
					Id = reader.DisplayInfoLine,
					Name = reader.DisplayName,
					Description = reader.DisplayInfoLine
				};
			}
			return Task.FromResult(result);
		}

		public override Task<StatusResult> AddReader()
		{
			rfid.AddNewReader();
			return Task.FromResult(new StatusResult(true));
		}

		public override StatusResult Cleanup()
		{
			return new StatusResult(true);
		}

		public override StatusResult UpdateConfiguration(RfidReaderConfiguration configuration) {
			// Scales a 29 dBm ceiling by the square of AntennaPower/100, which equals 29 +
			// 20·log10(power/100) dBm. A power of 100 gives about 794 mW and 29 dBm, 70 gives
			// about 389 mW and 25.9 dBm (cast to 25), and 10 gives 9 dBm (raised to 10 below).
			var mW = ConvertToLinear(29) / Math.Pow(100, 2) * Math.Pow(configuration.AntennaPower, 2);
			var dBm = ConvertToLogaritmic(mW);
			// Clamps the result to 10–29 dBm. A power of 0 gives log10(0) = negative infinity,
			// which also becomes 10.
			if (dBm < 10) dBm = 10;
			if (dBm > 29) dBm = 29;

			rfidConfig = new InventoryConfiguration
			{
				IsRssiRequested = true,
				OutputPower = (int)dBm
			};
			rfidConfigurator = new InventoryConfigurator(commander, rfidConfig);
			try
			{
				// An exception from Configure becomes a failed StatusResult carrying its message
				// instead of propagating.
				rfidConfigurator.Configure();
			}
			catch (Exception e)
			{
				return new StatusResult(false, e.Message);
			}
			return new StatusResult(true);
		}

		private double ConvertToLinear(double dBm)
		{
			return 1 * Math.Pow(10, dBm / 10);
		}

		private double ConvertToLogaritmic(double power)
		{
			return 10 * Math.Log10(power);
		}
	}
}
