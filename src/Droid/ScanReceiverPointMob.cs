/*
 * Handles a scanner's decode-event broadcast, which delivers the barcode as a byte array. The
 * decoded text and the symbology name are forwarded to MainActivity.SetScannResult. The
 * user-message action is also registered, but it produces no call.
 */
using System;
using Android.App;
using Android.Content;

namespace ZendaLia.Droid
{
    [BroadcastReceiver(Enabled = true, Exported = true)]
    [IntentFilter(new string[] { ScanConstPM.INTENT_EVENT, ScanConstPM.INTENT_USERMSG }, Priority = 1000)]
    public class ScanReceiverPointMob : BroadcastReceiver
    {
        public MainActivity mActivity;
        public ScanReceiverPointMob() { }
        public ScanReceiverPointMob(MainActivity _mActivity)
        {
            mActivity = _mActivity;
        }
        public override void OnReceive(Context context, Intent intent)
        {
            // Without an activity, which is the case after the parameterless constructor, every
            // broadcast is dropped.
            if (mActivity == null)
            {
                return;
            }
            if (!ScanConstPM.INTENT_USERMSG.Equals(intent.Action) && ScanConstPM.INTENT_EVENT.Equals(intent.Action))
            {
                // 显示结果
                Boolean isSuccess = intent.GetBooleanExtra(ScanConstPM.EXTRA_EVENT_DECODE_RESULT, false);
                int barcodelen = intent.GetIntExtra(ScanConstPM.EXTRA_EVENT_DECODE_LENGTH, 0);
                byte[] barcode = intent.GetByteArrayExtra(ScanConstPM.EXTRA_EVENT_DECODE_VALUE);
                int symbolType = intent.GetIntExtra(ScanConstPM.EXTRA_EVENT_SYMBOL_TYPE, 0);

                // The text sent on is built from the byte array alone, together with the symbol
                // name extra.
                String barcodeStr = GetString(barcode);
                var len = barcodeStr.Length;
                String symName = intent.GetStringExtra(ScanConstPM.EXTRA_EVENT_SYMBOL_NAME);
                mActivity.SetScannResult(symName, barcodeStr);
            }
        }

        // Bytes are decoded as UTF-8, and a null array gives an empty string. Then 0x1D and '|'
        // are replaced by '~', so the bytes of "A|B" give "A~B".
        static private string GetString(byte[] bytes)
        {
            string result = "";
            if (bytes != null)
            {
                result = System.Text.Encoding.UTF8.GetString(bytes);
            }
            result = result.Replace('\x1d', '~');
            result = result.Replace('|', '~');
            return result;
        }
    }
}
