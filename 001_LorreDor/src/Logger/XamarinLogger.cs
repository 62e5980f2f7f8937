/*
 * Base logger that sends every Debug, Info and Error call to the platform IDeviceLog obtained from
 * DependencyService. Each console write runs on the thread pool, and the method returns true once
 * it finishes. The methods are virtual so subclasses can add other outputs. LogCleanup does
 * nothing here and returns 0.
 */
using LorreDor.Data.Enums;
using LorreDor.Helpers;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace LorreDor.Logger
{
    public class XamarinLogger : ILog
    {
        public IDeviceLog DeviceLog;

        #region############################### [ Constructor ] ##############################
        public XamarinLogger()
        {
            DeviceLog = DependencyService.Get<IDeviceLog>();
        }
        #endregion------------------------------------------------------------------------------


        #region######################## [ Implemented from ILog ] ##########################
        public virtual async Task<bool> Debug(string tag, string line)
        {
            // Debug and Info pass an empty string as the last argument, while the two Error
            // overloads pass the exception or the error description.
            await Task.Run(() => DeviceLog.LogToDeviceConsole(LogLevel.Debug, tag, line, string.Empty));
            return true;
        }

        public virtual async Task<bool> Error(string tag, string line, Exception e)
        {
            await Task.Run(() => DeviceLog.LogToDeviceConsole(LogLevel.Error, tag, line, e));
            return true;
        }

        public virtual async Task<bool> Error(string tag, string line, string errorDescription)
        {
            await Task.Run(() => DeviceLog.LogToDeviceConsole(LogLevel.Error, tag, line, errorDescription));
            return true;
        }

        public virtual async Task<bool> Info(string tag, string line)
        {
            await Task.Run(() => DeviceLog.LogToDeviceConsole(LogLevel.Info, tag, line, string.Empty));
            return true;
        }

        public virtual Task<int> LogCleanup(int? days, DateTime? threshold)
        {
            //do nothing by default
            return Task.FromResult(0);
        }
        #endregion------------------------------------------------------------------------------
    }
}
