/*
 * Handles every Firebase data message. A message flagged register or wake-up is forwarded to
 * AppService through a wakeful intent carrying both flags and the server id. Anything else is
 * parsed into a NotificationItem, shown, and counted per connection and mini-app in the client's
 * saved state. The launcher badge is then set to the distinct count, and open lists are told to
 * refresh.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using AndroidX.LocalBroadcastManager.Content;
using Firebase.Messaging;
using XamarinShortcutBadger;

namespace ZendaLia.Droid
{
    /// <summary>
    /// Firebase hands this service each data message the Karat server sends to the device's token:
    /// the server restarted (register_notifications with register_server), a wake-up (register_wakeup),
    /// else a notification (the NotificationItem members by name) to show and count.
    /// </summary>
    [Service(Exported = false)]
    [IntentFilter(new string[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class KaratMessagingService : FirebaseMessagingService
    {
        public override void OnMessageReceived(RemoteMessage message)
        {
            IDictionary<string, string> data = message.Data;
            // A missing key reads as null, so every parse below falls back to its default.
            string Get(string key) => data.TryGetValue(key, out string value) ? value : null;
            try
            {
                // Only the text "true", in any letter case, sets a flag; any other value counts as
                // false.
                bool register = string.Equals(Get(AppService.PARAM_IN_REGISTER), "true", StringComparison.OrdinalIgnoreCase);
                bool wakeup = string.Equals(Get(AppService.PARAM_IN_WAKEUP), "true", StringComparison.OrdinalIgnoreCase);
                if (register || wakeup)
                {
                    Intent intent = new Intent(this, typeof(AppService));
                    intent.PutExtra(AppService.PARAM_IN_REGISTER, register);
                    intent.PutExtra(AppService.PARAM_IN_SERVERID, Get(AppService.PARAM_IN_SERVERID));
                    intent.PutExtra(AppService.PARAM_IN_WAKEUP, wakeup);
                    WakefulIntentService.sendWakefulWork(this, intent);
                    return;
                }

                // Unparseable numbers give NotificationID 0 and FirmIndex -1, and unknown style or
                // action names give Default and ShowActivity.
                NotificationItem notItem = new NotificationItem
                {
                    NotificationID = int.TryParse(Get("NotificationID"), out int id) ? id : 0,
                    Header = Get("Header"),
                    Content = Get("Content"),
                    FirmIndex = int.TryParse(Get("FirmIndex"), out int firmIndex) ? firmIndex : -1,
                    FirmID = Get("FirmID"),
                    MiniAppID = Get("MiniAppID"),
                    ViewStyle = Enum.TryParse(Get("ViewStyle"), out NotificationViewStyle viewStyle) ? viewStyle : NotificationViewStyle.Default,
                    ActionType = Enum.TryParse(Get("ActionType"), out NotificationActionType actionType) ? actionType : NotificationActionType.ShowActivity,
                };
                new DroidUtils(this).RunNotification(notItem);

                int count;
                lock (KaratCompactClient.SyncRoot)
                {
                    // Counts are keyed by firm index, firm id and mini-app id; for example,
                    // "2_F7_" means firm index 2, id F7 and no mini-app. The first message for a
                    // key finds no entry, reads 0 and stores 1.
                    string notifKey = $"{notItem.FirmIndex}_{notItem.FirmID}_{notItem.MiniAppID}";
                    KaratCompactClient.Instance.NotificationsCount.TryGetValue(notifKey, out int current);
                    KaratCompactClient.Instance.NotificationsCount[notifKey] = current + 1;
                    KaratCompactClient.Instance.SaveCurrentState();
                    count = KaratCompactClient.Instance.GetMessagesCountDistinct();
                }
                // The badge shows the distinct count computed under the lock, not the raw number
                // of messages.
                ShortcutBadger.ApplyCount(this, count);
                // MainActivity sends the same broadcast, so the connection lists redraw their
                // counts and statuses on it.
                LocalBroadcastManager.GetInstance(this).SendBroadcast(new Intent("REFRESH_MESSAGES_COUNT"));
            }
            catch (Exception ex)
            {
                new DroidLogger().WriteMessageTime("KaratMessagingService OnMessageReceived: " + ex.ToString(), LogType.ERROR);
            }
        }
    }
}
