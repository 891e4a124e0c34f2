/*
 * Passes the barcode data and symbology name from the scanner's barcode broadcast to
 * MainActivity.SetScannResult.
 */
using Android.App;
using Android.Content;

namespace ZendaLia.Droid
{
    [BroadcastReceiver(Enabled = true, Exported = true)]
    [IntentFilter(new string[] { ScanConstHoney.ACTION_BARCODE_DATA }, Priority = 1000)]
    public class ScanReceiverHoneywell : BroadcastReceiver
    {
        public MainActivity mActivity;
        public ScanReceiverHoneywell() { }
        public ScanReceiverHoneywell(MainActivity _mActivity)
        {
            mActivity = _mActivity;
        }


        public override void OnReceive(Context context, Android.Content.Intent intent)
        {
            // Broadcasts are ignored when no activity was supplied or when the action is not the
            // barcode action.
            if (mActivity != null && ScanConstHoney.ACTION_BARCODE_DATA.Equals(intent.Action))
            {
                string barcode = "";
                string symbology = "";

                barcode = intent.GetStringExtra(ScanConstHoney.EXTRA_EVENT_DECODE_RESULT);
                symbology = intent.GetStringExtra(ScanConstHoney.EXTRA_EVENT_SYMBOL_NAME);

                barcode = GetString(barcode);

                mActivity.SetScannResult(symbology, barcode);
            }
        }

        // Null turns into an empty string, and both the group separator character 0x1D and '|' are
        // replaced by '~' before the text reaches the activity.
        private static string GetString(string sourceStr)
        {
            return (sourceStr ?? "").Replace('\x1d', '~').Replace('|', '~');
        }

    }
}
