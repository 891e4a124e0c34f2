/*
 * Forwards the barcode text and symbology name from the scanner's decode broadcast to
 * MainActivity.SetScannResult.
 */
using System;
using Android.App;
using Android.Content;

namespace ZendaLia.Droid
{
    [BroadcastReceiver(Enabled = true, Exported = true)]
    [IntentFilter(new string[] { ScanConstSupoin.INTENT_EVENT }, Priority = 1000)]
    public class ScanReceiverSupoin : BroadcastReceiver
    {
        public MainActivity mActivity;
        public ScanReceiverSupoin() { }
        public ScanReceiverSupoin(MainActivity _mActivity)
        {
            mActivity = _mActivity;
        }
        public override void OnReceive(Context context, Intent intent)
        {
            if (mActivity != null)
            {
                string barcode = "";
                string type = "";
                // For any other action both values stay empty, and SetScannResult is still called
                // with two empty strings.
                if (ScanConstSupoin.INTENT_EVENT.Equals(intent.Action))
                {
                    // 显示结果
                    barcode = intent.GetStringExtra(ScanConstSupoin.EXTRA_EVENT_DECODE_RESULT);
                    type = intent.GetStringExtra(ScanConstSupoin.EXTRA_EVENT_SYMBOL_NAME);
                }

                barcode = GetString(barcode);

                mActivity.SetScannResult(type, barcode);
            }
        }

        // Null becomes empty, and the 0x1D separator and '|' both turn into '~'.
        static private string GetString(string sourceStr)
        {
            return (sourceStr ?? "").Replace('\x1d', '~').Replace('|', '~');
        }
    }
}
