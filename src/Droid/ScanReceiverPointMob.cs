using System;
using Android.App;
using Android.Content;

namespace ZendaLia.Droid
{
    [BroadcastReceiver(Enabled = true, Exported = true)]
    [IntentFilter(new string[] { "device.scanner.EVENT", "device.common.USERMSG" }, Priority = 1000)]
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
            if (mActivity == null)
            {
                return;
            }
            if (!"device.common.USERMSG".Equals(intent.Action) && "device.scanner.EVENT".Equals(intent.Action))
            {
                // 显示结果
                Boolean isSuccess = intent.GetBooleanExtra("EXTRA_EVENT_DECODE_RESULT", false);
                int barcodelen = intent.GetIntExtra("EXTRA_EVENT_DECODE_LENGTH", 0);
                byte[] barcode = intent.GetByteArrayExtra("EXTRA_EVENT_DECODE_VALUE");
                int temp = intent.GetIntExtra("EXTRA_EVENT_SYMBOL_TYPE", 0);

                String barcodeStr = GetString(barcode);
                var len = barcodeStr.Length;
                String symName = intent.GetStringExtra("EXTRA_EVENT_SYMBOL_NAME");
                mActivity.SetScannResult(symName, barcodeStr);
            }
        }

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
