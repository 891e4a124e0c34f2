/*
 * Receives scan results sent on the configured scan intent action and hands the barcode and its
 * label type to MainActivity.SetScannResult.
 */
using System;
using Android.App;
using Android.Content;

namespace ZendaLia.Droid
{
    [BroadcastReceiver(Enabled = true, Exported = true)]
    [IntentFilter(new string[] { ScanConstZebra.activity_intent_filter_action }, Priority = 1000)]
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
                // A different action leaves barcode and symbology empty, yet the activity is still
                // called with them.
                if (ScanConstZebra.activity_intent_filter_action.Equals(intent.Action))
                {
                    barcode = intent.GetStringExtra(ScanConstZebra.datawedge_intent_key_data);
                    symbology = intent.GetStringExtra(ScanConstZebra.datawedge_intent_key_label_type);                   
                }

                barcode = GetString(barcode);
                mActivity.SetScannResult(symbology, barcode);
            }
        }

        // Null gives "", and each 0x1D separator or '|' becomes '~', the same as in the other
        // scanner receivers.
        static private string GetString(string sourceStr)
        {
            return (sourceStr ?? "").Replace('\x1d', '~').Replace('|', '~');
        }
    }
}
