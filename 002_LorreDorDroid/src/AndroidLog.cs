/*
 * Implements IDeviceLog by writing lines to Android's logcat, choosing the priority from LogLevel:
 * Error goes to Log.Error, Info to Log.Info, and every other level to Log.Debug.
 */
using System;
using Android.Util;
using LorreDor.Data.Enums;
using LorreDor.Helpers;

namespace LorreDor.Droid
{
    public class AndroidLog : IDeviceLog
    {
        public void LogToDeviceConsole(LogLevel level, string tag, string line, Exception e)
        {
            switch (level)
            {
                case LogLevel.Error:
                    // Only the Error case uses the exception; string concatenation turns a null e
                    // into an empty string, leaving just a trailing space.
                    Log.Error(tag, line + " " + e);
                    break;

                case LogLevel.Info:
                    Log.Info(tag, line);
                    break;

                default:
                    Log.Debug(tag, line);
                    break;
            }
        }

        public void LogToDeviceConsole(LogLevel level, string tag, string line, string errorDescription)
        {
            switch (level)
            {
                case LogLevel.Error:
                    Log.Error(tag, line + " " + errorDescription);
                    break;

                case LogLevel.Info:
                    Log.Info(tag, line);
                    break;

                default:
                    Log.Debug(tag, line);
                    break;
            }
        }
    }
}
