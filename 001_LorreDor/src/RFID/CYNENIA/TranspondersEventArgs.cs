/*
 * Carries a batch of transponders raised by TranspondersMonitor, with EndOfPass marking a
 * completed command.
 */
using System;
using System.Collections.Generic;
using ObleMex.Rfid.AsciiProtocol;

namespace LorreDor.RFID.CYNENIA
{
	public class TranspondersEventArgs : EventArgs
	{
		public IEnumerable<TransponderData> Transponders { get; set; }

		public bool EndOfPass { get; set; }
	}
}
