using Android.Content;

namespace ZendaLia.Droid
{
    /// <summary>
    /// Registered by AppService for the local "ToServiceMessage" broadcast of MainActivity; hands
    /// the activity's message to the service as PARAM_IN_MSG.
    /// </summary>
    public class ActToServiceReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            string msg = intent.GetStringExtra(AppService.PARAM_IN_MSG);
            if (string.IsNullOrEmpty(msg))
                return;
            Intent serviceIntent = new Intent(context, typeof(AppService));
            serviceIntent.PutExtra(AppService.PARAM_IN_MSG, msg);
            WakefulIntentService.sendWakefulWork(context, serviceIntent);
        }
    }
}
