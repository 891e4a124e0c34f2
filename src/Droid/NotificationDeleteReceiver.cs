/*
 * Logs a notification's title, content and creation time when it is dismissed, taking them from
 * the intent's extras.
 */
using System;
using Android.App;
using Android.Content;
using Object = Java.Lang.Object;

namespace ZendaLia.Droid
{
    [BroadcastReceiver(Enabled = true)]
    public class NotificationDeleteReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            DroidLogger dLog = new DroidLogger();
            dLog.WriteFile = true;
            // Missing extras format as empty text. File output is turned on first, and the message
            // goes to both the debug log and the notification log.
            string effectMessage = string.Format("Notification created [{2}] with title [{0}] and content [{1}] has been canceled at [{3}].",
                                    intent.GetStringExtra("notificationTitle"), intent.GetStringExtra("notificationContent"), intent.GetStringExtra("notificationCreatedDT"), DateTime.Now.ToString());
            dLog.WriteMessageTime(effectMessage, LogType.DEBUG);
            dLog.WriteNotificationTime(effectMessage);
        }
    }
}
