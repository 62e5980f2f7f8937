/*
 * Base class for services that read and write device settings through App.Database. It also holds
 * a TAG and a base URL for subclasses to supply. SaveDeviceSetting builds on GetDeviceSetting to
 * decide between changing an existing setting and creating a new one.
 */
using System;
using LorreDor.Model.DB;

namespace LorreDor.Communication
{
    public abstract class BaseService
    {
        public virtual string TAG { get; }

        protected string BaseUrl { get; set; }


        /// <summary>
        /// Any exception from the database lookup is passed to WriteLog with the key and message,
        /// and the caller gets null. That is the same result SaveDeviceSetting treats as "no
        /// setting yet".
        /// </summary>
        protected Setting GetDeviceSetting(string key)
        {
            try
            {
                return App.Database.GetDeviceSetting(key);
            }
            catch (Exception e)
            {
                WriteLog($"Exception occured while fetching device setting {key}: {e.Message}");
            }

            return null;
        }

        /// <summary>
        /// Saves a setting to the device
        /// </summary>
        /// <param name="key">Key of the setting</param>
        /// <param name="value">Value of the setting</param>
        /// <returns>True if the setting stored successfully, false - otherwise</returns>
        public bool SaveDeviceSetting(string key, string value)
        {
            // A null here, whether the key is absent or the lookup threw, leads to a new
            // DeviceSetting with this key. A found setting just has its value overwritten before
            // saving.
            var setting = GetDeviceSetting(key);

            if (setting != null)
            {
                setting.SettingValue = value;
            }
            else
            {
                setting = new DeviceSetting
                {
                    Key = key,
                    SettingValue = value
                };
            }

            int id = App.Database.SaveOrUpdate(setting, false);

            // SaveOrUpdate's -1 is the only value read as failure, so any other id, including 0,
            // returns true.
            return id != -1;
        }

        public void WriteLog(string log)
        {

        }
    }
}
