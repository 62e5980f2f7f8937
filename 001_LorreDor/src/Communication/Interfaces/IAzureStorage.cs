/*
 * Creates a backup zip under a file name, with an external-storage flag, and reports success as a
 * bool.
 */
using System.Threading.Tasks;

namespace LorreDor.Communication.Interfaces
{
    public interface IAzureStorage
    {
        Task<bool> CreateBackupZip(string fileName, bool external);
    }
}
