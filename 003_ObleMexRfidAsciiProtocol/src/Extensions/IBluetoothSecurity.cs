/*
 * Declares Bluetooth pairing: callers check CanPair or CanUnpair, then call PairAsync or
 * UnpairAsync with an address, and PairingChanged reports pairing changes.
 */
using System.Threading.Tasks;

namespace ObleMex.Rfid.AsciiProtocol.Extensions
{
    public interface IBluetoothSecurity
    {
        event System.EventHandler<BluetoothPairingEventArgs> PairingChanged;

        bool CanPair
        {
            get;
        }

        bool CanUnpair
        {
            get;
        }

        System.Threading.Tasks.Task<bool> PairAsync(BluetoothAddress address);

        System.Threading.Tasks.Task<bool> UnpairAsync(BluetoothAddress address);
    }
}
