/*
 * Refreshes a list of firm connections when a "REFRESH_MESSAGES_COUNT" broadcast arrives, by
 * telling its adapter that the data changed.
 */
using System;
using Android.App;
using Android.Content;
using Android.Widget;

namespace ZendaLia.Droid
{
    [BroadcastReceiver(Enabled = true, Exported = true)]
    [IntentFilter(new string[] { "REFRESH_MESSAGES_COUNT" })]
    public class MessagesCountRefreshReceiver : BroadcastReceiver
    {

        // Set by whoever registers this receiver; while it is null the broadcast does nothing.
        // Errors from the refresh are logged, not rethrown.
        public BaseAdapter<FirmConnectionItem> ConnectionsAdapter;

        public override void OnReceive(Context context, Intent intent)
        {
            DroidLogger dLogger = new DroidLogger();
            try
            {
                if (ConnectionsAdapter != null)
                    ConnectionsAdapter.NotifyDataSetChanged();
            }
            catch (System.Exception ex)
            {
                dLogger.WriteLineTime("Error in MessagesCountRefreshReceiver :\r\n[{0}]", LogType.ERROR, ex.ToString());
            }
        }


    }
}
