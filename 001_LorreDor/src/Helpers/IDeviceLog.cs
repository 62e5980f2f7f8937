/*
 * Writes to the device console; the overloads differ only in taking an Exception or an error
 * description string.
 */
using LorreDor.Data.Enums;
using System;

namespace LorreDor.Helpers
{
    public interface IDeviceLog
    {
        void LogToDeviceConsole(LogLevel level, string tag, string line, Exception e);
        void LogToDeviceConsole(LogLevel level, string tag, string line, string errorDescription);
    }
}
