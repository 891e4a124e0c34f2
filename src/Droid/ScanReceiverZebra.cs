using System;
using Android.App;
using Android.Content;

namespace ZendaLia.Droid
{
    [BroadcastReceiver(Enabled = true, Exported = true)]
    [IntentFilter(new string[] { "com.symbol.datawedge.karat" }, Priority = 1000)]
    public class ScanReceiverZebra : BroadcastReceiver
    {
        public MainActivity mActivity;
        public ScanReceiverZebra() { }
        public ScanReceiverZebra(MainActivity _mActivity)
        {
            mActivity = _mActivity;
        }
        public override void OnReceive(Context context, Intent intent)
        {
            if (mActivity != null)
            {
                string barcode = "";
                string symbology = "";
                if ("com.symbol.datawedge.karat".Equals(intent.Action))
                {
                    barcode = intent.GetStringExtra("com.symbol.datawedge.data_string");
                    symbology = intent.GetStringExtra("com.symbol.datawedge.label_type");                   
                }

                barcode = GetString(barcode);
                mActivity.SetScannResult(symbology, barcode);
            }
        }

        static private string GetString(string sourceStr)
        {
            string strResult;
            strResult = (sourceStr ?? "").Replace('\x1d', '~').Replace('|', '~');
            return strResult;
        }
    }
}
