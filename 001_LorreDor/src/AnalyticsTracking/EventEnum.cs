/*
 * A closed set of named analytics events, built as a class so that each event can carry a string
 * name. The constructor is private, so the static read-only fields are the only instances.
 * ToString returns the stored name, and AppCenterAnalytics passes that name to App Center as the
 * event name.
 */
namespace LorreDor.AnalyticsTracking
{
    public class EventEnum
    {
        public static readonly EventEnum OPEN_PAGE = new EventEnum("OpenPage");
        public static readonly EventEnum RESUME_PAGE = new EventEnum("ResumePage");
        public static readonly EventEnum SyncStart = new EventEnum("SyncStart");
        public static readonly EventEnum SyncEnd = new EventEnum("SyncEnd");
        public static readonly EventEnum SyncType = new EventEnum("SyncType");
        public static readonly EventEnum SyncSuccess = new EventEnum("SyncSuccess");
        public static readonly EventEnum SyncFail = new EventEnum("SyncFail");
        public static readonly EventEnum SyncTime = new EventEnum("SyncTime");
        public static readonly EventEnum HelpSkip = new EventEnum("HelpSkip");
        public static readonly EventEnum LoginSuccess = new EventEnum("LoginSuccess");
        public static readonly EventEnum LoginFail = new EventEnum("LoginFail");
        public static readonly EventEnum LoginDemoData = new EventEnum("LoginDemoData");
        /// <summary>
        /// The field name differs from its string, so the sent event is DropDatabaseClick.
        /// </summary>
        public static readonly EventEnum DropDatabase = new EventEnum("DropDatabaseClick");
        public static readonly EventEnum BarcodeReaderScan = new EventEnum("BarcodeReaderScan");
        public static readonly EventEnum DeviceCameraScan = new EventEnum("DeviceCameraScan");
        public static readonly EventEnum AssetImageTaken = new EventEnum("AssetImageTaken");

        /// <summary>
        /// Set once in the constructor and returned by ToString; it is never changed afterwards.
        /// </summary>
        private readonly string _eventName;
        private EventEnum(string eventName)
        {
            _eventName = eventName;
        }

        public override string ToString()
        {
            return _eventName;
        }
    }
}
