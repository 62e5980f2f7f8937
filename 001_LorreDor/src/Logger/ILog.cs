/*
 * Asynchronous logging at three levels, each returning success; LogCleanup takes optional days or
 * threshold and returns a count.
 */
using System;
using System.Threading.Tasks;

namespace LorreDor.Logger
{
    public interface ILog
    {
        Task<bool> Debug(string tag, string line);
        Task<bool> Info(string tag, string line);
        Task<bool> Error(string tag, string line, Exception e);
        Task<int> LogCleanup(int? days, DateTime? threshold);
    }
}
