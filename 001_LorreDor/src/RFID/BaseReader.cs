/*
 * Default IRFID implementation in which each of the nine reader operations throws
 * NotImplementedException, so a subclass must override every operation it is used for.
 * CYNENIAReader, TestReader and ZebraReader each override all nine. The properties can only be set
 * from subclasses, which give each reader kind its display name and power presets.
 */
using LorreDor.Model.Comm.Result;
using LorreDor.Model.RFID;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LorreDor.RFID
{
	public class BaseReader : IRFID
	{
		/// <summary>
		/// Set by subclasses; CYNENIAReader sets it true and ZebraReader sets it false.
		/// </summary>
		public bool CanBeAdded { get; protected set; }
		/// <summary>
		/// DisplayName and the three power presets below are assigned in subclass constructors.
		/// TestReader assigns none of them, so there DisplayName stays null and the powers stay 0.
		/// </summary>
		public string DisplayName { get; protected set; }
		public int PairingModePower { get; protected set; }
		public int LocateModePower { get; protected set; }
		public int DefaultPower { get; protected set; }

		public virtual StatusResult InitReader()
		{
			throw new System.NotImplementedException();
		}

		public virtual StatusResult EnableReader()
		{
			throw new System.NotImplementedException();
		}

		public virtual StatusResult DisableReader()
		{
			throw new System.NotImplementedException();
		}

		public virtual Task<List<FindRfidReader>> GetAvailableReaders()
		{
			throw new System.NotImplementedException();
		}

		public virtual Task<StatusResult> Connect(FindRfidReader reader)
		{
			throw new System.NotImplementedException();
		}

		public virtual Task<FindRfidReader> GetConnectedReader()
		{
			throw new System.NotImplementedException();
		}

		public virtual Task<StatusResult> AddReader()
		{
			throw new System.NotImplementedException();
		}

		public virtual StatusResult Cleanup()
		{
			throw new System.NotImplementedException();
		}

		public virtual StatusResult UpdateConfiguration(RfidReaderConfiguration configuration)
		{
			throw new System.NotImplementedException();
		}
	}
}
