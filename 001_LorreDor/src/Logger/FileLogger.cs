/*
 * Writes each log entry both to the device console, through the base XamarinLogger, and to a
 * per-day text file under LogPath, using the ISaveAndLoad service from DependencyService. Debug,
 * Info and Error first call the base method and then WriteLogAsync, which picks the file for the
 * current UTC date, creates the folder if needed and saves one formatted line. Error also flattens
 * the exception and its first inner exception into that line. LogCleanup deletes log files created
 * before a threshold and returns how many it removed.
 */
using LorreDor.Communication.Interfaces;
using LorreDor.Data.Enums;
using LorreDor.Model.File;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace LorreDor.Logger
{
    public class FileLogger : XamarinLogger
    {
        private string TAG;
        public ISaveAndLoad SaveAndLoad;

        #region############################### [ Constructor ] ##############################
        public FileLogger()
        {
            // Name of the runtime type, used as the tag when LogCleanup reports its own failure.
            TAG = GetType().Name;

            SaveAndLoad = DependencyService.Get<ISaveAndLoad>();
        }
        #endregion------------------------------------------------------------------------------


        #region######################## [ Implemented from ILog ] ##########################
        public override async Task<bool> Debug(string tag, string line)
        {
            await base.Debug(tag, line);
            return await WriteLogAsync(tag, line, LogLevel.Debug);
        }

        public override async Task<bool> Error(string tag, string line, Exception e)
        {
            // The console gets the bare line, while the file line has the exception text appended
            // with no separator, as in text{Message = ..., Source = ...}.
            await base.Error(tag, line, e);

            //prepare LogLine to be written to log
            line += PrepareExceptionLog(e, true);

            // The stack trace goes out as a second line under the tag plus ".StackTrace", and only
            // if there is an exception and the first line was written.
            bool logged = await WriteLogAsync(tag, line, LogLevel.Error);
            if (logged && e != null)
            {
                await WriteLogAsync(tag + ".StackTrace", e.StackTrace, LogLevel.Error);
            }
            // Reflects only whether the main line was written; a failed stack trace write does not
            // change the result.
            return logged;
        }

        public override async Task<bool> Info(string tag, string line)
        {
            await base.Info(tag, line);
            return await WriteLogAsync(tag, line, LogLevel.Info);
        }

        private async Task<bool> WriteLogAsync(string tag, string line, LogLevel level)
        {
            try
            {
                DateTime now = DateTime.UtcNow;
                // One file per UTC day, and month and day are not zero-padded, so month 3 and day
                // 5 end the name in _3_5 before LogExtension.
                string filename = $"{Data.Constants.Constants.LogPath}{now.Year}_{now.Month}_{now.Day}{Data.Constants.Constants.LogExtension}";

                bool created = false;

                //if file doesn't exist, create it
                if (!SaveAndLoad.FileExists(filename, false, false))
                {
                    //if directory doesn't exist, create it first
                    if (!SaveAndLoad.FileExists(Data.Constants.Constants.LogPath, false, true))
                        SaveAndLoad.CreateFolder(Data.Constants.Constants.LogPath, false);

                    created = true;
                }

                //prepare LogLine to be written to log
                string LogLine = PrepareLogLine(tag, line, level, now, null);

                // The last argument is false only when the file was just found missing, so
                // SaveTextAsync is told whether it is writing to an existing file.
                await SaveAndLoad.SaveTextAsync(filename, LogLine, false, !created);
            }
            catch (Exception e)
            {
                //unable to write to log
                await base.Error("", "", e);
                // The failure was sent to the console with the non-virtual base.Error, which
                // avoids re-entering this file write, and the caller gets false.
                return false;
            }

            return true;
        }

        private string PrepareLogLine(string tag, string line, LogLevel level, DateTime timestamp, string additional)
        {
            // A null tag drops the tag segment: level Info with tag Sync gives "<timestamp> | Info
            // | Sync : text", and a null tag gives "<timestamp> | Info : text". The timestamp uses
            // DateTime's default string format.
            if (tag != null)
                return $"{timestamp} | {level} | {tag} : {line}\n";
            else
                return $"{timestamp} | {level} : {line}\n";
        }

        private string PrepareExceptionLog(Exception e, bool callRecursive)
        {
            string LogLine = "{";

            if (e != null)
            {
                LogLine += "Message = " + e.Message
                    + ", Source = " + e.Source;

                // Only the top call passes true, so at most one inner exception is included and
                // deeper ones are dropped; a null exception yields {null}.
                if (callRecursive)
                {
                    if (e.InnerException != null)
                    {
                        LogLine += ", InnerException = " + PrepareExceptionLog(e.InnerException, false);
                    }
                }
            }
            else
            {
                LogLine += "null";
            }

            LogLine += "}";

            return LogLine;

        }

        public override async Task<int> LogCleanup(int? days, DateTime? threshold)
        {
            try
            {
                // An explicit threshold wins; otherwise it is days before now in UTC, so days 7
                // removes files created more than seven days ago.
                if (threshold == null)
                {
                    if (days != null)
                        days = days.Value;
                    threshold = DateTime.UtcNow.AddDays(-days.Value);
                }

                #region#### [ Deleting older files ] ####
                int deleted = 0;
                var files = SaveAndLoad.ListFiles(Data.Constants.Constants.LogPath, false);
                foreach (string filename in files)
                {
                    FileInfo info = SaveAndLoad.GetFileInfo(filename, false, true);
                    // Files with no created date are never deleted.
                    if (info.CreatedDate != null)
                    {
                        if (info.CreatedDate.Value < threshold.Value)
                        {
                            await SaveAndLoad.DeleteFile(filename, false);
                            deleted++;
                        }
                    }
                }
                return deleted;
                #endregion------------------------------
            }
            catch (Exception e)
            {
                await Error(TAG, "An exception occurred while performing LogCleanup", e);
                // Any failure, including both days and threshold being null so that days.Value
                // throws, is logged through Error and reported as -1.
                return -1;
            }
        }
        #endregion------------------------------------------------------------------------------
    }
}
