/*
 * A reader with no device behind it: every operation succeeds, listing returns three fixed
 * entries, and Connect just remembers the reader it is given. CanBeAdded, DisplayName and the
 * power presets are never set, so they keep their defaults of false, null and 0.
 */
using LorreDor.Model.Comm.Result;
using LorreDor.Model.RFID;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LorreDor.RFID
{
	public class TestReader : BaseReader
	{
		private FindRfidReader ConnectedReader;
		/// <summary>
		/// GetAvailableReaders returns this same list instance, so a caller that changes it also
		/// changes what later calls return.
		/// </summary>
		private List<FindRfidReader> DummyReaders = new List<FindRfidReader>
		{
			new FindRfidReader { Id="TestReader1", Description="Test Reader fo testing", Name="TestReader1"},
			new FindRfidReader { Id="TestReader2", Description="Test Reader fo testing", Name="TestReader2"},
			new FindRfidReader { Id="TestReader3", Description="Test Reader fo testing", Name="TestReader3"},
		};

		public override StatusResult InitReader()
		{
			return new StatusResult(true);
		}

		public override StatusResult EnableReader()
		{
			return new StatusResult(true);
		}

		public override StatusResult DisableReader()
		{
			return new StatusResult(true);
		}

		public override Task<List<FindRfidReader>> GetAvailableReaders()
		{
			return Task.FromResult(DummyReaders);
		}

		public override Task<StatusResult> Connect(FindRfidReader reader)
		{
			// Accepts any value, null included, without checking it against DummyReaders.
			// GetConnectedReader returns null until this has been called.
			ConnectedReader = reader;
			return Task.FromResult(new StatusResult(true));
		}

		public override Task<FindRfidReader> GetConnectedReader()
		{
			return Task.FromResult(ConnectedReader);
		}

		public override Task<StatusResult> AddReader()
		{
			return Task.FromResult(new StatusResult(true));
		}

		public override StatusResult Cleanup()
		{
			return new StatusResult(true);
		}

		public override StatusResult UpdateConfiguration(RfidReaderConfiguration configuration)
		{
			return new StatusResult(true);
		}
	}
}
