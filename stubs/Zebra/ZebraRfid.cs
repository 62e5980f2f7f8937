// Stands in for a Zebra RFID reader and the native IRFID over its SDK that ZebraReader gets from DependencyService:
// one reader, which on each trigger pull (Simulated.RfidReader.Triggered) reads the tags in the simulated field. It joins
// as the SDK's platform library would: Forms' DependencyService finds it by its Dependency attribute once it is loaded.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorreDor;
using LorreDor.Model.Comm.Result;
using LorreDor.Model.Enums;
using LorreDor.Model.RFID;
using LorreDor.RFID;
using Xamarin.Forms;

[assembly: Dependency(typeof(Simulated.ZebraRfid))]

namespace Simulated
{
    public class ZebraRfid : IRFID
    {
        private static readonly FindRfidReader Reader = new FindRfidReader { Id = "ZEBRA-SIM-01", Name = "ZEBRA", Description = "ZEBRA-SIM-01" };

        private FindRfidReader connected;
        private bool enabled;
        private int power = RfidReader.MaxPower;

        public StatusResult InitReader()
        {
            RfidReader.Triggered -= Read;
            RfidReader.Triggered += Read;
            return new StatusResult(true);
        }

        public StatusResult Cleanup()
        {
            RfidReader.Triggered -= Read;
            connected = null;
            enabled = false;
            return new StatusResult(true);
        }

        public StatusResult EnableReader()
        {
            enabled = connected != null;
            return new StatusResult(enabled);
        }

        public StatusResult DisableReader()
        {
            enabled = false;
            return new StatusResult(true);
        }

        public Task<List<FindRfidReader>> GetAvailableReaders() => Task.FromResult(new List<FindRfidReader> { Reader });

        public Task<StatusResult> Connect(FindRfidReader reader)
        {
            if (reader?.Id != Reader.Id)
            {
                return Task.FromResult(new StatusResult(false, "Reader not found!"));
            }
            connected = Reader;
            return Task.FromResult(new StatusResult(true));
        }

        public Task<FindRfidReader> GetConnectedReader() => Task.FromResult(connected);

        /// <summary>Zebra readers are paired in the system's Bluetooth settings, not by the app.</summary>
        public Task<StatusResult> AddReader() => Task.FromResult(new StatusResult(false));

        /// <summary>The antenna power in percent spans the reader's power range in dBm.</summary>
        public StatusResult UpdateConfiguration(RfidReaderConfiguration configuration)
        {
            power = RfidReader.MinPower + (RfidReader.MaxPower - RfidReader.MinPower) * configuration.AntennaPower / 100;
            return new StatusResult(true);
        }

        /// <summary>One pass over the field, sent as one list.</summary>
        private void Read()
        {
            if (!enabled)
            {
                return;
            }
            var tags = RfidReader.TagsReadAt(power).Select(t => new FindRfidTag { Id = t.Epc, ScannedDate = DateTime.UtcNow, Strength = t.Rssi }).ToList();
            if (tags.Count > 0)
            {
                MessagingCenter.Send(App.Instance, TopicEnum.SCAN_RFID.ToString(), tags);
            }
        }
    }
}
