using System;
using System.Threading.Tasks;
using ObleMex.Rfid.AsciiProtocol.Commands;
using ObleMex.Rfid.AsciiProtocol.Responders;

namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// Extension methods to allow syncrhonous or asynchronous execution of commands
    /// </summary>
    public static class ExecuteExtensions
    {
        /// <summary>
        /// Execute the command synchronously
        /// </summary>
        /// <typeparam name="TCommand">Type of command to execute</typeparam>
        /// <param name="commander">Command processor with a supported command formatter and responder</param>
        /// <param name="command">Command to execute</param>
        /// <returns>Supplied command that has executed</returns>
        public static TCommand Execute<TCommand>(this IAsciiCommander commander, TCommand command) where TCommand : AsciiCommandBase
        {
            // The command supplies its own responder, so replies are parsed into this same
            // instance, which is returned for the caller to read its results.
            commander.ExecuteCommand(command, command.Responder);
            return command;
        }

        /// <summary>
        /// Schedule the command to execute 
        /// </summary>
        /// <typeparam name="TCommand">Type of command to execute</typeparam>
        /// <param name="commander">Command processor with a supported command formatter and responder</param>
        /// <param name="command">Command to execute</param>
        /// <returns>Task awaiting command completion</returns>
        public static Task<TCommand> ExecuteAsync<TCommand>(this IAsciiCommander commander, TCommand command) where TCommand : AsciiCommandBase
        {
            // Runs the synchronous Execute on a thread-pool thread; any exception from the command
            // surfaces when the returned task is awaited.
            return Task.Run(() => Execute(commander, command));
        }

        /// <summary>
        /// Transmit a command without expecting a response.
        /// </summary>
        /// <param name="commander">Command processor that can trasmit, not nescesarily possessing a formatter or responder</param>
        /// <param name="command">COmmand to send without expecting a response</param>
        public static void Transmit(this IAsciiCommander commander, IAsciiCommand command)
        {
            (commander as AsciiCommandExecutorBase).Send(command.CommandLine());
        }

    }
}
