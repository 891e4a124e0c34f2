/*
 * Turns barcode broadcasts from a scanner into a call to MainActivity.SetScannResult. Two actions
 * are accepted, each with its own data extra, and the symbology is always reported as "unknown".
 */
using System;
using Android.App;
using Android.Content;

namespace ZendaLia.Droid
{
    [BroadcastReceiver(Enabled = true, Exported = true)]
    [IntentFilter(new string[] { ScanConstAlps.BARCODEPORT_WRITEDATA_ACTION, ScanConstAlps.BARCODEPORT_RECEIVEDDATA_ACTION }, Priority = 1000)]
    public class ScanReceiverAlps : BroadcastReceiver
    {
        public MainActivity mActivity;
        public ScanReceiverAlps() { }
        public ScanReceiverAlps(MainActivity _mActivity)
        {
            mActivity = _mActivity;
        }
        public override void OnReceive(Context context, Intent intent)
        {
            // Instances made by the parameterless constructor have no activity and ignore every
            // broadcast.
            if (mActivity != null)
            {
                string barcode = "";
                if (ScanConstAlps.BARCODEPORT_WRITEDATA_ACTION.Equals(intent.Action))
                {
                    barcode = intent.GetStringExtra(ScanConstAlps.BARCODEPORT_WRITEDATA_EXTRA_DATA);
                }
                else if (ScanConstAlps.BARCODEPORT_RECEIVEDDATA_ACTION.Equals(intent.Action))
                {
                    barcode = intent.GetStringExtra(ScanConstAlps.BARCODEPORT_RECEIVEDDATA_EXTRA_DATA);
                }
                string type = "unknown";
                barcode = GetString(barcode);
                mActivity.SetScannResult(type, barcode);
            }
        }

        // Null becomes empty, and the ASCII group separator (0x1D) and '|' both become '~'. A
        // value with a group separator between "01" and "17" therefore becomes "01~17".
        static private string GetString(string sourceStr)
        {
            return (sourceStr ?? "").Replace('\x1d', '~').Replace('|', '~');
        }
    }
}
