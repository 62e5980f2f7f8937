/*
 * Forwards every IRFID call to a platform implementation fetched from Xamarin.Forms
 * DependencyService, keeping no reader state of its own. Results and exceptions come straight from
 * that implementation. This class only supplies the display name, the power presets and
 * CanBeAdded.
 */
using LorreDor.Model.Comm.Result;
using LorreDor.Model.RFID;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace LorreDor.RFID
{
	public class ZebraReader : BaseReader
	{
		private IRFID NativeReader { get; set; }

		public ZebraReader()
		{
			CanBeAdded = false;
			DisplayName = "ZEBRA";
			PairingModePower = 10;
			LocateModePower = 100;
			DefaultPower = 70;
			// GlobalInstance returns one shared instance, so every ZebraReader talks to the same
			// native reader. Unlike CYNENIAReader, the constructor does not call InitReader.
			NativeReader = DependencyService.Get<IRFID>(DependencyFetchTarget.GlobalInstance);
		}

		public override Task<StatusResult> AddReader()
		{
			return NativeReader.AddReader();
		}

		public override Task<StatusResult> Connect(FindRfidReader reader)
		{
			return NativeReader.Connect(reader);
		}

		public override StatusResult DisableReader()
		{
			return NativeReader.DisableReader();
		}

		public override StatusResult EnableReader()
		{
			return NativeReader.EnableReader();
		}

		public override Task<List<FindRfidReader>> GetAvailableReaders()
		{
			return NativeReader.GetAvailableReaders();
		}

		public override Task<FindRfidReader> GetConnectedReader()
		{
			return NativeReader.GetConnectedReader();
		}

		public override StatusResult InitReader()
		{
			return NativeReader.InitReader();
		}

		public override StatusResult Cleanup()
		{
			return NativeReader.Cleanup();
		}

		public override StatusResult UpdateConfiguration(RfidReaderConfiguration configuration)
		{
			return NativeReader.UpdateConfiguration(configuration);
		}
	}
}
