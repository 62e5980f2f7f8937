using LorreDor.Model.Comm.Result;
using LorreDor.Model.RFID;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LorreDor.RFID
{
    /// <summary>
    /// Status results are returned instead of exceptions, so every call's result must be checked.
    /// </summary>
    public interface IRFID
    {
        /// <summary>
        /// Initialize the reader and load it's configuration
        /// </summary>
        /// <returns>Returns a StatusResult object indicating weather or not the method was executed successfully</returns>
        StatusResult InitReader();
        StatusResult EnableReader();
        StatusResult DisableReader();
        /// <summary>
        /// Connect expects one of the readers returned here.
        /// </summary>
        Task<List<FindRfidReader>> GetAvailableReaders();
        Task<StatusResult> Connect(FindRfidReader reader);
        Task<FindRfidReader> GetConnectedReader();
        Task<StatusResult> AddReader();
        /// <summary>
        /// Releases the reader. Calls made after this need InitReader again.
        /// </summary>
        StatusResult Cleanup();
        /// <summary>
        /// Applies a new configuration to the current reader.
        /// </summary>
        StatusResult UpdateConfiguration(RfidReaderConfiguration configuration);
    }
}
