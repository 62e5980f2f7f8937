/*
 * Publishes received transponder batches as events with ObleMex parser arguments; monitoring is
 * switched through IsEnabled.
 */
using System;
using ObleMex.Rfid.AsciiProtocol.Parsers;

namespace LorreDor.RFID.CYNENIA
{
    public interface IMonitorTransponders
    {
        event EventHandler<TranspondersEventArgs> TranspondersReceived ;
        bool IsEnabled { get; set; }
    }
}
