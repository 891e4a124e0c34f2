/*
 * Receives "FromServiceMessage" broadcasts, which are not exported, and passes them to the
 * MainActivity assigned to MActivity. The message is read from the AppService.PARAM_OUT_MSG extra
 * and split on '^', and the first part picks the action. Each action runs on the activity's UI
 * thread and calls Recreate first if the activity has been destroyed. RedirectToSelectConnection
 * chooses the next screen from KaratCompactClient's firm connection list.
 */
using Android.Content;
using System;
using System.Linq;
using Android.App;

namespace ZendaLia.Droid
{
    [BroadcastReceiver(Enabled = true, Exported = false)]
    [IntentFilter(new []{ "FromServiceMessage"})]
    public class ServiceToActReceiver : BroadcastReceiver
    {
        // Public and null until assigned from outside. While it is null or the activity is
        // destroyed, every broadcast is dropped.
        public MainActivity MActivity = null;

        public override void OnReceive(Context context, Intent intent)
        {
            DroidLogger dl = new DroidLogger();
            var msg = intent.GetStringExtra(AppService.PARAM_OUT_MSG);
            // For example, "StillAlive^abc" splits into "StillAlive" and "abc".
            var msgParts = msg.Split('^');
            if (MActivity != null && MActivity.State != ActivityState.Destroyed && msgParts.Length > 0)
            {
                try
                {
                    switch (msgParts[0])
                    {
                        
                        case "GetActiveFirms":
                            if (MActivity != null)
                            {
                                MActivity.RunOnUiThread(() =>
                                {
                                    // The destroyed state is checked again inside the lambda
                                    // because the activity may be destroyed between posting the
                                    // action and running it.
                                    if (MActivity.IsDestroyed)
                                    {
                                        dl.WriteLineTime($"MActivity is destroyed. Calling recreate", LogType.DEBUG);
                                        MActivity.Recreate();
                                    }
                                    MActivity.SendActiveFirms();
                                });
                            }
                            break;
                        case "StillAlive":
                            // Only exactly two parts are forwarded. "StillAlive" alone, or
                            // "StillAlive^a^b", is ignored.
                            if (msgParts.Length == 2 && MActivity != null)
                            {
                                MActivity.RunOnUiThread(() =>
                                {
                                    if (MActivity.IsDestroyed)
                                    {
                                        dl.WriteLineTime($"MActivity is destroyed. Calling recreate", LogType.DEBUG);
                                        MActivity.Recreate();
                                    }
                                    MActivity.SendStillAliveToWebView(msgParts[1]);
                                });
                            }

                            break;
                        case "NotAlive":
                            if (MActivity != null)
                            {
                                MActivity.RunOnUiThread(() =>
                                {
                                    if (MActivity.IsDestroyed)
                                    {
                                        dl.WriteLineTime($"MActivity is destroyed. Calling recreate", LogType.DEBUG);
                                        MActivity.Recreate();
                                    }
                                    // NotAlive reuses the still-alive path with an empty string.
                                    MActivity.SendStillAliveToWebView("");
                                });
                            }

                            break;
                        default:
                            if (MActivity != null)
                            {
                                MActivity.RunOnUiThread(() =>
                                {
                                    if (MActivity.IsDestroyed)
                                    {
                                        dl.WriteLineTime($"MActivity is destroyed. Calling recreate", LogType.DEBUG);
                                        MActivity.Recreate();
                                    }
                                    // Unknown commands show the whole original message, not just
                                    // its first part.
                                    MActivity.ShowTestMessage(msg);
                                });
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // The log names the command from the first part so failures can be traced to a
                    // message type.
                    dl.WriteLineTime($"Error in ServiceToActReceiver [{msgParts[0]}] :\r\n[{ex.ToString()}]",LogType.ERROR);
                }
        }                

            }
        private void RedirectToSelectConnection(Android.Content.Context context)
        {
            bool connectionExists = false;
            // Если существует, перекинуть в режим выбора
            lock (KaratCompactClient.SyncRoot)
            {
                // The list is checked while holding SyncRoot, and only a flag leaves the lock. The
                // activity is started after the lock is released.
                if (KaratCompactClient.Instance.FirmConnectionsList != null && KaratCompactClient.Instance.FirmConnectionsList.Any())
                {
                    connectionExists = true;
                }
            }
            // If at least one firm connection exists, the user is sent to UserConnectionList.
            // Otherwise they are sent to WebSettings. Both are started through the application
            // context.
            if (connectionExists)
            {

                Intent intent = new Intent(context, typeof(UserConnectionList));
                context.ApplicationContext.StartActivity(intent);
            }
            else
            {
                Intent intent = new Intent(context, typeof(WebSettings));
                context.ApplicationContext.StartActivity(intent);
            }
        }
    }
}
