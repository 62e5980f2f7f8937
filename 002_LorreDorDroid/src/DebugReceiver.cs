/*
 * Responds to the DEBUG broadcast, limited to senders holding the DUMP permission, by having
 * App.Instance run the InsertDemoData test command; the intent's contents are ignored.
 */
using Android.App;
using Android.Content;
using LorreDor.Data.Enums;

namespace LorreDor.Droid
{
    [BroadcastReceiver(Enabled = true, Exported = true, Permission = "android.permission.DUMP")]
    [IntentFilter(new[] { "com.albelix.LorreDor.DEBUG" })]
    public class DebugReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
           App.Instance.ExecuteBackdoorCommand(TestCommand.InsertDemoData, null);
            
        }
    }
}
