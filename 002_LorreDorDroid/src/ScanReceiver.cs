using System;
using Android.App;
using Android.Content;
using LorreDor.Model.Scan;

namespace LorreDor.Droid {

    /// <summary>
    /// Receives DataWedge broadcast intents and hands each one to scanDataReceived subscribers.
    /// </summary>
    [BroadcastReceiver]
    public class ScanReceiver : BroadcastReceiver {

        //***
        //*** Per Zebra documentation this should be customized to be unique. 
        //***
        public static string IntentAction = "barcodescanner.RECVR";      
        public static string IntentCategory = "android.intent.category.DEFAULT";

        private static string SOURCE_TAG = "com.motorolasolutions.emdk.datawedge.source";
        private static string LABEL_TYPE_TAG = "com.motorolasolutions.emdk.datawedge.label_type";
        private static string DATA_STRING_TAG = "com.motorolasolutions.emdk.datawedge.data_string";

        public event EventHandler<BarcodeMessage> scanDataReceived;

        public override void OnReceive(Context context, Intent i) {
            // Broadcast intent recieved from the Zebra DataWedge API, presumabley the result of a barcode scan
            if (i.Action.Equals(IntentAction)) {
                // A message is raised for every matching intent, even when no barcode data
                // arrived; Data then stays unset.
                BarcodeMessage scan = new BarcodeMessage {
                    ScannedDate = DateTime.UtcNow,
                };

                // Get DataWedge notification type, mainly to see if the scan was sent from the phone or a barcode scanner            
                var notificationType = i.GetStringExtra(SOURCE_TAG);
                if (notificationType == null) { notificationType = "scanner"; } // Assume a scanner

                // Get the data sent back via DataWedge
                var barcodeData = i.GetStringExtra(DATA_STRING_TAG);
                var datalength = 0;
                if (barcodeData != null) { datalength = barcodeData.Length; }

                if (notificationType.Equals("scanner")) {
                    scan.Source = "Scanner";

                    if ((barcodeData != null) && (barcodeData.Length > 0)) {
                        // get the barcode type
                        var barcodeType = i.GetStringExtra(LABEL_TYPE_TAG);
                        if ((barcodeType != null) && (barcodeType.Length > 0)) {
                            // Drops the 11-character prefix, so LABEL_TYPE_EAN13 becomes EAN13.
                            barcodeType = barcodeType.Substring(11); // "LABEL_TYPE_"
                        } else {
                            barcodeType = "Unknown";
                        }
                        scan.Technology = barcodeType;
                        scan.Length = datalength;
                        scan.Data = barcodeData;
                    }
                }

                // MSR reads carry only source and date; no data is copied.
                if (notificationType.Equals("msr")) {
                    scan.Source = "msr";
                }

                // With no subscribers the scan is dropped.
                scanDataReceived?.Invoke(this, scan);
            }
        }
    }
}
