/*
 * Collects the transponders reported by one transponders command and hands them out as a batch
 * when that command's response completes. The commander passes received lines to
 * ProcessReceivedLine, which forwards them to the command's own responder. That responder fires
 * TransponderReceived for each tag, which is added to cache, and CommandComplete at the end, which
 * raises TranspondersReceived. While IsEnabled is false, completion raises nothing and leaves
 * cache untouched, so the next completion while enabled delivers everything gathered since the
 * last batch.
 */
using System;
using System.Collections.Generic;
using ObleMex.Rfid.AsciiProtocol;
using ObleMex.Rfid.AsciiProtocol.Commands;

namespace LorreDor.RFID.CYNENIA
{
	public class TranspondersMonitor : IMonitorTransponders, IAsciiCommandResponder
	{
		public TranspondersCommandBase transponderCommand;

		/// <summary>
		/// Holds the transponders the command has reported since the last pass this monitor reported.
		/// </summary>
		private List<TransponderData> cache = new List<TransponderData>();

		private DateTime lastSentTimestamp = DateTime.Now;

		public event EventHandler<TranspondersEventArgs> TranspondersReceived;

		/// <summary>
		/// Initializes a <see cref="TranspondersMonitor"/> for a specified
		/// transponders command.
		/// </summary>
		/// <param name="transponderCommand">The command to monitor.</param>
		/// <exception cref="ArgumentNullException"><c>transponderCommand</c> is <c>null</c>.</exception>
		public TranspondersMonitor(TranspondersCommandBase transponderCommand)
		{
			IsEnabled = true;
			if (transponderCommand == null)
			{
				throw new ArgumentNullException("transponderCommand");
			}
			this.transponderCommand = transponderCommand;
			this.transponderCommand.Response.CommandComplete += Transponders_CommandComplete;
			this.transponderCommand.TransponderReceived += Transponder_Received;
		}

		public bool IsEnabled { get; set; }

		public static TranspondersMonitor ForInventory()
		{
			return new TranspondersMonitor(new InventoryCommand());
		}

		bool IAsciiCommandResponder.ProcessReceivedLine(IAsciiResponseLine line, bool moreLinesAvailable)
		{
			// Forwards each line unchanged to the command's responder and returns that responder's
			// result as this monitor's own.
			return transponderCommand.Responder.ProcessReceivedLine(line, moreLinesAvailable);
		}

		protected virtual void OnTranspondersReceived(IEnumerable<TransponderData> transponders, bool endOfPass)
		{
			TranspondersReceived?.Invoke(this, new TranspondersEventArgs
			{
				Transponders = transponders,
				EndOfPass = endOfPass,
			});
		}

		/// <summary>
		/// Swaps in a fresh list before returning the old one, so event handlers get a list that
		/// later transponders are not added to.
		/// </summary>
		private IEnumerable<TransponderData> EmptyCache()
		{
			var cachedValues = cache;
			cache = new List<TransponderData>();
			return cachedValues;
		}

		private void Transponder_Received(object sender, TransponderDataEventArgs e)
		{
			cache.Add(e.Transponder);
		}

		private void Transponders_CommandComplete(object sender, EventArgs e)
		{
			if (IsEnabled)
			{
				// EndOfPass is always true here, because batches are only reported when the
				// command completes.
				OnTranspondersReceived(EmptyCache(), true);
			}
		}
	}
}
