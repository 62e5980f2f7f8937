/*
 * Serial modem control lines: carrier detect and clear to send are read-only, while DTR and RTS
 * can be set.
 */
namespace ObleMex.Rfid.AsciiProtocol.Platforms
{
    public interface ISerialControlLines
    {
        bool CarrierDetectState { get; }
        bool ClearToSendState { get; }
        bool IsDataTerminalReadyEnabled { get; set; }
        bool IsRequestToSendEnabled { get; set; }
    }
}
