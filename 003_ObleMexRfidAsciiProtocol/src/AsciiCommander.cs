/*
 * Runs one command at a time: ExecuteCommand sends its line and blocks the calling thread until
 * the command's response signals completion or the timeout passes. Received lines come from the
 * base class on the transport's thread and are offered to the responders array in the order they
 * were added. ExecuteCommand sets the synchronous responder's Current for the length of a command,
 * so that responder must have been added through AddSynchronousResponder to take part in the
 * chain.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ObleMex.Rfid.AsciiProtocol.Commands;
using ObleMex.Rfid.AsciiProtocol.Responders;

namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// Offers every received line to its responders in the order they were added, until one
    /// claims it.
    /// </summary>
    public class AsciiCommander : AsciiCommandExecutorBase
    {
        /// <summary>
        /// Counted from after the line has been sent, for each command.
        /// </summary>
        private static readonly TimeSpan replyTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Serializes commands and responder changes; AddResponder waits up to the timeout while a
        /// command runs.
        /// </summary>
        private readonly object executeLock = new object();
        private readonly SynchronousResponder synchronousResponder = new SynchronousResponder();
        /// <summary>
        /// Replaced, never changed in place, so ProcessReceivedLine can walk it without the lock.
        /// </summary>
        private IAsciiCommandResponder[] responders = new IAsciiCommandResponder[0];

        /// <summary>
        /// Add the responder through which ExecuteCommand receives the reply of the command it runs.
        /// </summary>
        public void AddSynchronousResponder()
        {
            AddResponder(synchronousResponder);
        }

        public void AddResponder(IAsciiCommandResponder responder)
        {
            // Adding the same responder twice puts it in the chain twice.
            lock (executeLock)
            { responders = new List<IAsciiCommandResponder>(responders) { responder }.ToArray(); }
        }

        public override void ExecuteCommand(AsciiCommandBase command, IAsciiCommandResponder responder)
        {
            lock (executeLock)
            {
                using (var finished = new ManualResetEventSlim())
                {
                    // Subscribed before Send, so a reply that completes before Wait begins still
                    // sets the event.
                    EventHandler complete = (s, e) => finished.Set();
                    command.Response.CommandComplete += complete;
                    synchronousResponder.Current = responder;
                    try
                    {
                        var line = command.CommandLine();
                        Send(line);
                        if (!finished.Wait(replyTimeout))
                        { throw new AsciiProtocolException("No reply to " + line); }
                    }
                    finally
                    {
                        // Cleared even after a timeout, so lines arriving late are no longer
                        // routed to this command's responder.
                        synchronousResponder.Current = null;
                        command.Response.CommandComplete -= complete;
                    }
                }

                // Checked under the lock after the wait; example: a reply ending in "ERR bad
                // power" becomes an exception when the response holds that message.
                if (command.Response.ErrorMessage != null)
                { throw new AsciiProtocolException(command.Response.ErrorMessage); }
            }
        }

        protected override void ProcessReceivedLine(IAsciiResponseLine line, bool moreLinesAvailable)
        {
            // Runs under the base class's receive lock; a line that no responder claims is
            // dropped.
            foreach (var responder in responders)
            {
                if (responder.ProcessReceivedLine(line, moreLinesAvailable))
                { break; }
            }
        }
    }
}
