namespace ObleMex.Rfid.AsciiProtocol.Platform
{
    using System;

    using Android.Content;
    using Android.Content.PM;

    using ObleMex.Rfid.AsciiProtocol.Platforms;

    /// <summary>
    /// Base class for barcode scanners
    /// </summary>
    /// <remarks>
    /// See:
    /// http://www.intermec.com/support/knowledge_base/index?page=content&amp;id=FAQ12493&amp;pm=3
    /// http://info.datalogic.com/Integrator/DataLine_Demo_Content/EEL%20-%20Rxx/html/android_bar_code_RDframework_barcode.html
    /// </remarks>
    public abstract class AndroidHostBarcodeScanner : BarcodeHandler, IAndroidHostBarcodeScanner
    {
        private bool disposed;

        /// <summary>
        /// This filter decides which broadcasts reach OnBroadcastReceived; it is registered on
        /// every resume while the scanner is available.
        /// </summary>
        Android.Content.IntentFilter barcodeCaptureIntentFilter;
        /// <summary>
        /// broadcast receiver for barcode capture events.
        /// </summary>
        protected BroadcastReceiverRegisteredAction receiver;

        /// <summary>
        /// Called when broadcast received.
        /// </summary>
        /// <param name="context"><see cref="BroadcastReceiver.OnReceive"/>.</param>
        /// <param name="intent"><see cref="BroadcastReceiver.OnReceive"/>.</param>
        protected abstract void OnBroadcastReceived(Context context, Intent intent);

        /// <summary>
        /// Tests for finding this barcode scanner.
        /// </summary>
        /// <returns>True for found</returns>
        protected abstract bool TestAvailable(Context context);

        /// <summary>
        /// Initializes a new instance of the <see cref="AndroidHostBarcodeScanner"/> class.
        /// </summary>
        /// <param name="barcodeCaptureIntentFilter">The barcode capture intent filter.</param>
        protected AndroidHostBarcodeScanner(Android.Content.IntentFilter barcodeCaptureIntentFilter)
        {
            if (barcodeCaptureIntentFilter == null)
            {
                throw new ArgumentNullException("barcodeCaptureIntentFilter");
            }
            this.barcodeCaptureIntentFilter = barcodeCaptureIntentFilter;
            // The receiver is created unregistered here; OnResume registers it and OnPause
            // unregisters it.
            this.receiver = new BroadcastReceiverRegisteredAction(OnBroadcastReceived, false);

        }

        /// <summary>
        /// Gets a value indicating whether this instance is available.
        /// </summary>
        /// <value>
        /// true if available; otherwise, false. Note that this value is only calculated
        /// once OnResume has been called for the context.
        /// </value>
        public bool IsAvailable { get; private set; }

        /// <summary>
        /// Detects an available Honeywell, Motorola or Zebra barcode scanner.
        /// </summary>
        /// <returns>The detected scanner, or null if none is available.</returns>
        public static IAndroidHostBarcodeScanner DetectAvailable(Context context)
        {
            // Checked in this order, and the first match wins; null means none of the three was
            // found.
            if (HoneywellBarcodeScanner.IsHoneywellBarcodeScannerAvailable(context))
            {
                return new HoneywellBarcodeScanner();
            }

            if (MotorolaBarcodeScanner.IsMotorolaBarcodeScannerAvailable(context))
            {
                return new MotorolaBarcodeScanner();
            }

            if (ZebraBarcodeScanner.IsZebraBarcodeScannerAvailable(context))
            {
                return new ZebraBarcodeScanner();
            }

            return null;
        }

        /// <summary>
        /// Called when the context has resumed.
        /// </summary>
        /// <param name="context">The context.</param>
        public virtual void OnResume(Context context)
        {
            // Once availability has been found true it is never tested again. A false result is
            // tested again on every resume.
            if (!this.IsAvailable)
            {
                this.IsAvailable = TestAvailable(context);
            }

            if (this.IsAvailable)
            {
                this.receiver.Register(context, this.barcodeCaptureIntentFilter);
            }
        }

        /// <summary>
        /// Called when Android context pauses.
        /// </summary>
        public virtual void OnPause()
        {
            this.receiver.Unregister();
        }

        /// <summary>
        /// Perform application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged resources and optionally releases managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    this.receiver.Dispose();
                }

                disposed = true;
            }
        }
    }

    /// <summary>
    /// Android barcode scanner to handle Honeywell Dolphin scanner API
    /// </summary>
    public class HoneywellBarcodeScanner : AndroidHostBarcodeScanner
    {
        /// <summary>
        /// The data action is an app-defined action name, which ClaimScanner asks the scanner
        /// service to broadcast results on.
        /// </summary>
        private static string ACTION_BARCODE_DATA = "com.cynenia.action.BARCODE_DATA";
        private static string ACTION_CLAIM_SCANNER = "com.honeywell.aidc.action.ACTION_CLAIM_SCANNER";
        private static string ACTION_RELEASE_SCANNER = "com.honeywell.aidc.action.ACTION_RELEASE_SCANNER";
        private static string ACTION_CONTROL_SCANNER = "com.honeywell.aidc.action.ACTION_CONTROL_SCANNER";

        private static string EXTRA_PROPERTIES = "com.honeywell.aidc.extra.EXTRA_PROPERTIES";
        private static string EXTRA_SCAN = "com.honeywell.aidc.extra.EXTRA_SCAN";

        /// <summary>
        /// Initializes a new instance of the <see cref="HoneywellBarcodeScanner"/> class.
        /// </summary>
        public HoneywellBarcodeScanner()
            : base(new IntentFilter(ACTION_BARCODE_DATA))
        { 
            
        }

        /// <summary>
        /// Initiates scan.
        /// </summary>
        /// <returns><c>true</c> if initiated; otherwise, <c>false</c></returns>
        public override bool InitiateScan()
        {
            // A trigger broadcast is sent only when the base class accepts the scan; its false
            // result is passed straight back.
            if (base.InitiateScan())
            {
                this.receiver.Context.SendBroadcast(
                   new Intent(ACTION_CONTROL_SCANNER)
                   .SetPackage("com.intermec.datacollectionservice")
                   .PutExtra(EXTRA_SCAN, true));
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Cancels this instance.
        /// </summary>
        public override bool CancelScan()
        {
            if (base.CancelScan())
            {
                this.receiver.Context.SendBroadcast(
                   new Intent(ACTION_CONTROL_SCANNER)
                   .SetPackage("com.intermec.datacollectionservice")
                   .PutExtra(EXTRA_SCAN, false));
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Called when the context has resumed.
        /// </summary>
        /// <param name="context">The context.</param>
        public override void OnResume(Context context)
        {
            base.OnResume(context);

            if (this.IsAvailable)
            {
                // The scanner is claimed after base.OnResume has registered the receiver, so the
                // first scan result is not missed.
                this.ClaimScanner();
            } 
        }

        /// <summary>
        /// Called when Android context pauses.
        /// </summary>
        public override void OnPause()
        {
            // The receiver is unregistered first, then the scanner is released so other apps can
            // claim it.
            base.OnPause();
            if (this.IsAvailable)
            {
                this.ReleaseScanner();
            }
        }

        /// <summary>
        /// Detects a honeywell barcode scanner using PackageManager
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static bool IsHoneywellBarcodeScannerAvailable(Context context)
        {
            return CanClaimScanner(context);
        }

        /// <summary>
        /// Tests for finding this barcode scanner.
        /// </summary>
        /// <returns>True for found</returns>
        protected override bool TestAvailable(Context context)
        {
            return IsHoneywellBarcodeScannerAvailable(context);
        }

        /// <summary>
        /// Detect if there is a receiver for the claim scanner broadcast.
        /// </summary>
        public static bool CanClaimScanner(Context context)
        {
            // The scanner counts as present if any receiver accepts the claim broadcast.
            return context.PackageManager.QueryBroadcastReceivers(new Intent(ACTION_CLAIM_SCANNER), 0).Count > 0;
        }

        void ClaimScanner()
        {
            var properties = new Android.OS.Bundle();
            // These properties make the service deliver scan data as a broadcast intent on
            // ACTION_BARCODE_DATA.
            properties.PutBoolean("DPR_DATA_INTENT", true);
            properties.PutString("DPR_DATA_INTENT_ACTION", ACTION_BARCODE_DATA);
            receiver.Context.SendBroadcast(
                new Intent(ACTION_CLAIM_SCANNER)
                .SetPackage("com.intermec.datacollectionservice")
                .PutExtra(EXTRA_PROPERTIES, properties));
        }

        void ReleaseScanner()
        {
            receiver.Context.SendBroadcast(new Intent(ACTION_RELEASE_SCANNER).SetPackage("com.intermec.datacollectionservice"));
        }

        /// <summary>
        /// Called when broadcast received.
        /// </summary>
        /// <param name="context"><see cref="BroadcastReceiver.OnReceive"/>.</param>
        /// <param name="intent"><see cref="BroadcastReceiver.OnReceive"/>.</param>
        protected override void OnBroadcastReceived(Context context, Intent intent)
        {
            if (ACTION_BARCODE_DATA.Equals(intent.Action))
            {
                // The scan time passed on is the local time at receipt; the timestamp extra is
                // read but not used.
                string data = intent.GetStringExtra("data");
                string timestamp = intent.GetStringExtra("timestamp");

                this.FireBarcodeScanned(data, DateTime.Now);
            }
        }
    }

    public class MotorolaBarcodeScanner : AndroidHostBarcodeScanner
    {
        static string DATAWEDGE_PACKAGE_NAME = "com.motorolasolutions.emdk.datawedge";
        static string ACTION_SOFTSCANTRIGGER = "com.motorolasolutions.emdk.datawedge.api.ACTION_SOFTSCANTRIGGER";
        static string ACTION_BARCODE_DATA = "com.cynenia.action.BARCODE_DATA";
        static string EXTRA_DATA = "com.motorolasolutions.emdk.datawedge.api.EXTRA_PARAMETER";
        static string EXTRA_DATA_START_SCANNING = "START_SCANNING";
        static string EXTRA_DATA_STOP_SCANNING = "STOP_SCANNING";

        /// <summary>
        /// Initializes a new instance of the <see cref="MotorolaBarcodeScanner"/> class.
        /// </summary>
        public MotorolaBarcodeScanner()
            : base(BarcodeCaptureIntentFilter())
        {
        }

        static Android.Content.IntentFilter BarcodeCaptureIntentFilter()
        {
            var filter = new Android.Content.IntentFilter();
            // The DEFAULT category is added because the filter receives the scan-result intent
            // that DataWedge broadcasts.
            filter.AddCategory("android.intent.category.DEFAULT");
            filter.AddAction(ACTION_BARCODE_DATA);
            return filter;
        }

        /// <summary>
        /// Initiates scan.
        /// </summary>
        /// <returns><c>true</c> if initiated; otherwise, <c>false</c></returns>
        public override bool InitiateScan()
        {
            if (base.InitiateScan())
            {
                this.receiver.Context.SendBroadcast(
                    new Intent(ACTION_SOFTSCANTRIGGER)
                    .SetPackage(DATAWEDGE_PACKAGE_NAME)
                    .PutExtra(EXTRA_DATA, EXTRA_DATA_START_SCANNING));
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Cancels this instance.
        /// </summary>
        public override bool CancelScan()
        {
            if (base.CancelScan())
            {
                this.receiver.Context.SendBroadcast(
                    new Intent(ACTION_SOFTSCANTRIGGER)
                    .SetPackage(DATAWEDGE_PACKAGE_NAME)
                    .PutExtra(EXTRA_DATA, EXTRA_DATA_STOP_SCANNING));
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Detects a motorola barcode scanner using PackageManager
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static bool IsMotorolaBarcodeScannerAvailable(Context context)
        {
            // Uses the Zebra helper with the Motorola DataWedge package name, so both follow the
            // same package-and-enabled test.
            return ZebraBarcodeScanner.IsPackageAvailable(DATAWEDGE_PACKAGE_NAME, context.PackageManager);
        }

        /// <summary>
        /// Tests for finding this barcode scanner.
        /// </summary>
        /// <returns>True for found</returns>
        protected override bool TestAvailable(Context context)
        {
            return IsMotorolaBarcodeScannerAvailable(context);
        }

        /// <summary>
        /// Called when broadcast received.
        /// </summary>
        /// <param name="context"><see cref="BroadcastReceiver.OnReceive"/>.</param>
        /// <param name="intent"><see cref="BroadcastReceiver.OnReceive"/>.</param>
        protected override void OnBroadcastReceived(Context context, Intent intent)
        {
            if (ACTION_BARCODE_DATA.Equals(intent.Action))
            {
                string data = intent.GetStringExtra("com.motorolasolutions.emdk.datawedge.data_string");
                string source = intent.GetStringExtra("com.motorolasolutions.emdk.datawedge.source");
                string labelType = intent.GetStringExtra("com.motorolasolutions.emdk.datawedge.label_type");

                this.FireBarcodeScanned(data, DateTime.Now);
            }
        }
    }

    /// <summary>
    /// Android barcode scanner to handle Zebra DataWedge API
    /// </summary>
    /// <remarks>
    /// http://techdocs.zebra.com/mda/api/broadcast-intents/
    /// </remarks>
    public class ZebraBarcodeScanner : AndroidHostBarcodeScanner
    {
        private static string DATAWEDGE_PACKAGE_NAME = "com.symbol.datawedge";
        private static string ACTION_SOFTSCANTRIGGER = "com.symbol.datawedge.api.ACTION_SOFTSCANTRIGGER";
        private static string ACTION_BARCODE_DATA = "com.cynenia.action.BARCODE_DATA";
        private static string EXTRA_DATA = "com.symbol.datawedge.api.EXTRA_PARAMETER";
        private static string EXTRA_DATA_START_SCANNING = "START_SCANNING";
        private static string EXTRA_DATA_STOP_SCANNING = "STOP_SCANNING";

        

        /// <summary>
        /// Initializes a new instance of the <see cref="ZebraBarcodeScanner"/> class.
        /// </summary>
        public ZebraBarcodeScanner()
            : base(BarcodeCaptureIntentFilter())
        {
        }

        static Android.Content.IntentFilter BarcodeCaptureIntentFilter()
        {
            var filter = new Android.Content.IntentFilter();
            filter.AddCategory("android.intent.category.DEFAULT");
            filter.AddAction(ACTION_BARCODE_DATA);
            return filter;
        }

        /// <summary>
        /// Initiates scan.
        /// </summary>
        /// <returns><c>true</c> if initiated; otherwise, <c>false</c></returns>
        public override bool InitiateScan()
        {
            if (base.InitiateScan())
            {
                this.receiver.Context.SendBroadcast(
                    new Intent(ACTION_SOFTSCANTRIGGER)
                    .SetPackage(DATAWEDGE_PACKAGE_NAME)
                    .PutExtra(EXTRA_DATA, EXTRA_DATA_START_SCANNING));
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Cancels this instance.
        /// </summary>
        public override bool CancelScan()
        {
            if (base.CancelScan())
            {
                this.receiver.Context.SendBroadcast(
                    new Intent(ACTION_SOFTSCANTRIGGER)
                    .SetPackage(DATAWEDGE_PACKAGE_NAME)
                    .PutExtra(EXTRA_DATA, EXTRA_DATA_STOP_SCANNING));
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Detects a zebra barcode scanner using PackageManager
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static bool IsZebraBarcodeScannerAvailable(Context context)
        {
            return IsPackageAvailable(DATAWEDGE_PACKAGE_NAME, context.PackageManager);
        }

        /// <summary>
        /// Determines whether a package is available.
        /// </summary>
        /// <param name="packageName">Name of the package.</param>
        /// <param name="packageManager">The package manager.</param>
        /// <returns><c>true</c> if [is package available] [the specified package name]; otherwise, <c>false</c>.</returns>
        public static bool IsPackageAvailable(string packageName, PackageManager packageManager)
        {
            try
            {
                // GetPackageInfo throws NameNotFoundException when the package is missing, which
                // is caught below and returns false.
                packageManager.GetPackageInfo(packageName, 0);
                
                var application = packageManager.GetApplicationInfo(packageName, 0);
                // An installed but disabled package counts as not available.
                return application.Enabled;
            }
            catch (PackageManager.NameNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// Tests for finding this barcode scanner.
        /// </summary>
        /// <returns>True for found</returns>
        protected override bool TestAvailable(Context context)
        {
            return IsZebraBarcodeScannerAvailable(context);
        }

        /// <summary>
        /// Called when broadcast received.
        /// </summary>
        /// <param name="context"><see cref="BroadcastReceiver.OnReceive"/>.</param>
        /// <param name="intent"><see cref="BroadcastReceiver.OnReceive"/>.</param>
        protected override void OnBroadcastReceived(Context context, Intent intent)
        {
            if (ACTION_BARCODE_DATA.Equals(intent.Action))
            {
                string data = intent.GetStringExtra("com.symbol.datawedge.data_string");
                string source = intent.GetStringExtra("com.symbol.datawedge.source");
                string labelType = intent.GetStringExtra("com.symbol.datawedge.label_type");
  
                this.FireBarcodeScanned(data, DateTime.Now);
            }
        }
    }
}
