/*
 * Logger that adds nothing to XamarinLogger, so entries go only to the device console and
 * LogCleanup deletes nothing and returns 0.
 */
using LorreDor.Data.Enums;
using LorreDor.Model.File;
using Xamarin.Forms;
using LorreDor.Communication.Interfaces;

namespace LorreDor.Logger
{
    public class DBLogger : XamarinLogger
    {
        #region################################ [ Constructor ] ################################
        public DBLogger()
        {
        }
        #endregion------------------------------------------------------------------------------
    }
}
