/*
 * Keeps this device's firm connections alive on their servers and keeps their push-notification
 * registrations current, running as a wakeful background service that re-triggers itself. Each
 * start intent reaches doWakefulWork, which turns the intent flags into a
 * NotificationRegisterReason, sends alive requests or logoffs, settles the FCM token, hands any
 * activity message to processMessageFromActivity and decides whether
 * updateNotificationRegistration must run. Every path shares the static token, the timers, the
 * repeat-registration schedule and the KaratCompactClient singleton guarded by
 * KaratCompactClient.SyncRoot. Its finally block always calls doAliveWork and resetAlarm, whose
 * Alarm timer sends the next wakeful intent. Requests are JSON lists posted by GetResponseFromHttp
 * or GetResponseFromHttps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.App;
using Android.App.Job;
using Android.Content;
using Android.OS;
using Android.Util;
using Firebase.Iid;
using Java.IO;
using Java.Net;
using Javax.Net.Ssl;
using Newtonsoft.Json;
using AndroidX.LocalBroadcastManager.Content;
using Plugin.CurrentActivity;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Threading;
using Android.Preferences;
using static Java.IO.DataInputStream;
using Application = Android.App.Application;
using String = Java.Lang.String;
using Thread = System.Threading.Thread;

namespace ZendaLia.Droid
{
    /// <summary>
    /// Exported = false keeps other applications from starting this service, so every intent it
    /// handles comes from this app: its activities, its own Alarm callback or its broadcast
    /// receivers.
    /// </summary>
    [Service(Exported = false, Enabled = true)]
    public class AppService : WakefulIntentService
    {
        #region Additional input and output params
        /// <summary>
        /// Keys of the intent extras read in doWakefulWork; PARAM_IN_SERVERID carries a
        /// ';'-separated list whose entries are either a bare server ID or "serverID^description",
        /// and PARAM_IN_MSG carries the activity message parsed by processMessageFromActivity.
        /// </summary>
        public static string PARAM_IN_MSG = "imsg";
        public static string PARAM_IN_TOKEN = "tokenmsg";
        /// <summary>
        /// Extra key under which SendBroadcast puts its payload on the "FromServiceMessage" local
        /// broadcast, for example "GetActiveFirms" or "StillAlive^" followed by the raw alive
        /// response.
        /// </summary>
        public static string PARAM_OUT_MSG = "omsg";
        /// <summary>
        /// When several of these boolean flags arrive together, doWakefulWork reports only one
        /// reason, with register, then token, then new connection, then wakeup, then save, then
        /// first start taking precedence in that order.
        /// </summary>
        public static string PARAM_IN_REGISTER = "register_notifications";
        public static string PARAM_IN_SERVERID = "register_server";
        public static string PARAM_IN_WAKEUP = "register_wakeup";
        public static string PARAM_IN_ISNEWNOTIFICATION = "newNotifyConnection";
        public static string PARAM_IN_SAVECONFIGS = "saveConfigurations";
        public static string PARAM_IN_FIRSTTIMESTART = "registrationOnFirstTimeStart";
        #endregion
        /// <summary>
        /// Static helpers shared by every instance of the service; only reInitializeSingleton
        /// assigns them, so any method that uses them must run after at least one call to it, which
        /// doWakefulWork does first.
        /// </summary>
        private static DroidUtils dUtils;
        private static DroidFilePortable fileDroid;
        private static DroidLogger dLogger;
        private static DroidSymmetric dSymmetric;
        /// <summary>
        /// Elapsed-realtime millisecond at which the current Alarm is planned to fire; 0 means
        /// nothing is planned, and resetAlarm rebuilds the timer only when the value is 0 or
        /// already in the past.
        /// </summary>
        public static long triggerAtTime = 0;
        /// <summary>
        /// Registration retry period in milliseconds, used both as the repeatTimer interval and as
        /// the width of the window in which a second registration attempt is held back.
        /// </summary>
        private static long repeatRegistrationPeriod = 30000;
        /// <summary>
        /// Earliest elapsed-realtime moment at which a repeated registration may run; 0 means
        /// unset, and doWakefulWork initialises it to now plus 30000 ms so the repeat path cannot
        /// fire on the very first run.
        /// </summary>
        private static long repeatRegistrationAtTime = 0;
        /// <summary>
        /// Throttle for internalStatusTimer_Elapsed: ticks arriving before this elapsed-realtime
        /// moment are ignored, so one broadcast is sent per internalTimerPeriod at most.
        /// </summary>
        private static long internalTriggerAtTime = 0;
        /// <summary>
        /// Interval of the client's InternalStatusTimer in milliseconds, set by resetInternalTimer
        /// to 5000, 60000 or 120000; it stays 0 until that method has run once.
        /// </summary>
        private static long internalTimerPeriod = 0;
        /// <summary>
        /// Last known FCM token; doWakefulWork takes it from the intent, then from the client's
        /// stored FcmToken, then from Firebase, then from the "registration_id" preference, and
        /// every alive and notification header sends its hex form.
        /// </summary>
        public static string Tokenmsg;
        public static FirmConnectionItem[] NotFirms;

        /// <summary>
        /// Retry timer for failed notification registrations; it exists only while registrations
        /// are pending and repeatTimer_Elapsed disposes it and sets it to null once the pending
        /// list empties or a retry succeeds.
        /// </summary>
        private static System.Threading.Timer repeatTimer = null;
        /// <summary>
        /// Periodic timer whose callback is Alarm_Elapsed; resetAlarm disposes and replaces it, and
        /// its period is the shortest alive period chosen there, in seconds converted to
        /// milliseconds.
        /// </summary>
        public static System.Threading.Timer Alarm = null;
        public static System.Threading.ManualResetEvent networkReady = new System.Threading.ManualResetEvent(true);
        /// <summary>
        /// Together these keep Alarm_Elapsed from sending more than one wakeful intent per 30000
        /// ms, however often the Alarm timer ticks.
        /// </summary>
        private static long repeatAlarmPeriod = 30000;
        private static long repeatAlarmAtTime = 0;

        /// <summary>
        /// Codes posted to handler with a one-second delay by OnReceivedStartJob and
        /// OnReceivedStopJob.
        /// </summary>
        public const int MessageUnloadStart = 0;
        public const int MessageUnloadStop = 1;
        public const int MessageSchedullerObj = 2;

        ComponentName serviceComponent;
        Handler handler = new Handler();
        public int kJobId;

        /// <summary>
        /// One partial wake lock shared by every SendLogof call; it is created on first use and
        /// held only for the duration of a single logoff request.
        /// </summary>
        static PowerManager.WakeLock sWakeLock;

        /// <summary>
        /// Server IDs for which a token regeneration has already been started during this process;
        /// processAliveResponseFromStr consults it so each server can trigger DeleteTokenService at
        /// most once.
        /// </summary>
        private static Dictionary<string, bool> tokenAlreadyRefreshed;

        /// <summary>
        /// Serialises SendLogof so acquire and release of the shared sWakeLock are not interleaved
        /// by the concurrent logoff threads started in TryToLogOfConnection.
        /// </summary>
        private static object LOCK = new object();

        ReaderWriterLockSlim logLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Package VersionName read at the start of each doWakefulWork and appended to the
        /// User-Agent header of every HTTP request; it stays empty if the lookup fails.
        /// </summary>
        private string wrapperVer = "";
        public AppService() : base("AppService")
        {
        }

        /// <summary>
        /// dLogger is assigned only by reInitializeSingleton, which this method does not call, so
        /// it depends on an earlier doWakefulWork or other initialising call having run in this
        /// process.
        /// </summary>
        public void OnReceivedStartJob(JobParameters args)
        {
            Message m = Message.Obtain(handler, MessageUnloadStart);
            handler.SendMessageDelayed(m, 1000);
                dLogger.WriteFile = true;
                dLogger.WriteMessageTime("Executing UnloadJobScheduller : " + args.JobId + " " + args.Extras?.ToString());
        }

        public void OnReceivedStopJob()
        {
            Message m = Message.Obtain(handler, MessageUnloadStop);
            handler.SendMessageDelayed(m, 1000);
                dLogger.WriteMessageTime("Stopped UnloadJobScheduller");
        }

        public void ScheduleJob()
        {
            JobInfo.Builder builder = new JobInfo.Builder(kJobId++, serviceComponent);
            builder.SetMinimumLatency(1);
            builder.SetOverrideDeadline(1);
            builder.SetRequiredNetworkType(Android.App.Job.NetworkType.Any);
        }

        public override void OnTaskRemoved(Intent rootIntent)
        {
        }

        /// <summary>
        /// Entry point for each wakeful start intent; it never rethrows, because the catch logs any
        /// exception, and its finally block schedules the next cycle no matter how the body exits.
        /// </summary>
        protected override async Task doWakefulWork(Intent intent)
        {
            string msgFromActivity = "";
            NotificationRegisterReason notifRegisterReason = NotificationRegisterReason.Unknown;
            
            // Every exit, including the early returns for a missing token or a missing connection
            // list, passes through the finally block, which calls doAliveWork without awaiting it
            // (it is async void) and then resetAlarm, so the alarm loop keeps going after
            // failures.
            try
            {
                // Runs first because after a process restart the static helpers and the client
                // singleton can all be null, and everything below dereferences them.
                reInitializeSingleton();
                try
                {
                    // Only the version name is used; a failed lookup is logged with a fresh logger
                    // because dLogger could still be unusable if initialisation partly failed.
                    Android.Content.PM.PackageInfo info = PackageManager.GetPackageInfo(PackageName, 0);
                    wrapperVer = info.VersionName;
                }
                catch (Exception ex)
                {
                    new DroidLogger().WriteMessageTime(ex.ToString(), LogType.ERROR);
                }
                if (tokenAlreadyRefreshed == null)
                {
                    tokenAlreadyRefreshed = new Dictionary<string, bool>();
                }
                dLogger.WriteFile = true;
                bool wakeup = false;
                bool registerNotifications = false;
                bool newNotifyConnection = false;
                bool savingConfigurations = false;
                bool firstTimeRegister = false;
                bool refreshDeviceToken = false;
                string[] _serverID = new string[] { };

                string tknmsg = "";
                // Set once per process so that the repeat-registration branch below waits at least
                // one full period (30000 ms) after the first run before it can start repeatTimer.
                if(repeatRegistrationAtTime == 0)
                {
                    repeatRegistrationAtTime = SystemClock.ElapsedRealtime() + repeatRegistrationPeriod;
                }

                // Intent extras are read under the client lock together with the reason selection;
                // the chosen reason is later sent to the server as an int in the notification
                // header.
                lock (KaratCompactClient.SyncRoot)
                {
                    newNotifyConnection = intent.GetBooleanExtra(PARAM_IN_ISNEWNOTIFICATION, false);
                    wakeup = intent.GetBooleanExtra(PARAM_IN_WAKEUP, false);
                    savingConfigurations = intent.GetBooleanExtra(PARAM_IN_SAVECONFIGS, false);
                    firstTimeRegister = intent.GetBooleanExtra(PARAM_IN_FIRSTTIMESTART, false);
                    tknmsg = intent.GetStringExtra(PARAM_IN_TOKEN);
                    registerNotifications = intent.GetBooleanExtra(PARAM_IN_REGISTER, false);
                    // Example: an extra of "S1^Shop;S2" gives the two entries "S1^Shop" and "S2",
                    // which updateNotificationRegistration matches against the stored connections.
                    if (!string.IsNullOrEmpty(intent.GetStringExtra(PARAM_IN_SERVERID)))
                    {
                        _serverID = intent.GetStringExtra(PARAM_IN_SERVERID).Split(';');
                    }
                    // The order of these tests fixes precedence: a token with PARAM_IN_WAKEUP also
                    // set gives NewTokenGenerated, while a token together with
                    // PARAM_IN_ISNEWNOTIFICATION gives NewNotificationConnection, and
                    // register_notifications wins over everything.
                    if (registerNotifications)
                        notifRegisterReason = NotificationRegisterReason.ServerRestarted;
                    else if (!string.IsNullOrEmpty(tknmsg) && !newNotifyConnection)
                        notifRegisterReason = NotificationRegisterReason.NewTokenGenerated;
                    else if (newNotifyConnection)
                        notifRegisterReason = NotificationRegisterReason.NewNotificationConnection;
                    else if (wakeup)
                        notifRegisterReason = NotificationRegisterReason.WakupStillAlive;
                    else if (savingConfigurations)
                        notifRegisterReason = NotificationRegisterReason.SaveConfiguration;
                    else if (firstTimeRegister)
                        notifRegisterReason = NotificationRegisterReason.FirstStartApplication;
                    else
                        notifRegisterReason = NotificationRegisterReason.Unknown;
                    dLogger.WriteFile = true;
                    dLogger.WriteLineTime("doWakefulWork fire tknmsg=[{0}],registerNot=[{1}]", LogType.DEBUG, tknmsg, registerNotifications);
                }

                // When SplashActivity is the base of a running task, connections whose
                // ApplicationID holds a '!' get alive requests; otherwise every described
                // connection is logged off on background threads.
                if (isActivityRunning(Java.Lang.Class.FromType(typeof(SplashActivity))))
                {
                    dLogger.WriteLineTime("AppService KARAT application is continue in running tasks");
                    List<FirmConnectionItem> localCollectionConnections = new List<FirmConnectionItem>();
                    lock (KaratCompactClient.SyncRoot)
                    {
                        // A '!' in ApplicationID means more than one application ID is stored for
                        // the connection; only those connections are kept alive in this branch.
                        var collectionconnections = KaratCompactClient.Instance.FirmConnectionsList.Where(fc => !string.IsNullOrEmpty(fc.Description) && fc.ApplicationID.IndexOf('!') > -1);
                        dLogger.WriteLineTime("Found firm {0} connections", LogType.DEBUG, collectionconnections.Count());
                        if (collectionconnections.Any())
                        {
                            // The list is copied while the lock is held so the awaited network
                            // calls below do not run under SyncRoot and are not affected by
                            // concurrent list changes.
                            localCollectionConnections = collectionconnections.ToList();
                        }
                    }

                    foreach (FirmConnectionItem frm in localCollectionConnections)
                    {
                        // Awaited one at a time; each call posts one request that covers every
                        // connection in the snapshot sharing frm's alive URL.
                        await aliveByFirmInfo(frm, localCollectionConnections);
                    }
                }
                else
                {
                    dLogger.WriteLineTime("AppService KARAT application not found in running tasks");
                    List<FirmConnectionItem> localCollectionConnections = new List<FirmConnectionItem>();
                    lock (KaratCompactClient.SyncRoot)
                    {
                        var collectionconnections = KaratCompactClient.Instance.FirmConnectionsList.Where(fc => !string.IsNullOrEmpty(fc.Description));
                        dLogger.WriteLineTime("Found firm {0} connections", LogType.DEBUG, collectionconnections.Count());
                        if (collectionconnections.Any())
                        {
                            localCollectionConnections = collectionconnections.ToList();
                        }
                    }
                    foreach (FirmConnectionItem frm in localCollectionConnections)
                    {
                        // logofAllAppsID is true, so every stored application ID of the connection
                        // receives a logoff; each call starts its own thread and this loop does
                        // not wait for them.
                        TryToLogOfConnection(frm, true);
                    }
                }
                #region refresh token

                //update tokenmsg ~ new token was regenerated on silent push notification
                if (!string.IsNullOrEmpty(tknmsg))
                {
                    // The token is stored only when it differs ordinally from the known one; only
                    // then is refreshDeviceToken set, which later forces a registration with
                    // isNewToken true.
                    dLogger.WriteLineTime("doWakefulWork tknmsg must be applied");
                    string newToken = tknmsg;
                    //token may be already known on AppService with pushes from server in foreground 
                    if (!string.Equals(Tokenmsg, newToken, StringComparison.Ordinal))
                    {
                        refreshDeviceToken = true;
                        Tokenmsg = newToken;
                        lock (KaratCompactClient.SyncRoot)
                        {
                            // The client state is saved only when its stored FcmToken actually
                            // changes, avoiding a write for a token that was already persisted.
                            if (!string.Equals(KaratCompactClient.Instance.FcmToken, Tokenmsg))
                            {
                                KaratCompactClient.Instance.FcmToken = Tokenmsg;
                                KaratCompactClient.Instance.SaveCurrentState();
                            }
                        }
                    }
                    else
                    {
                        refreshDeviceToken = false;
                    }
                    dLogger.WriteLineTime("doWakefulWork will call refreshDeviceToken [{0}] ", LogType.DEBUG, refreshDeviceToken);
                }
                else
                {
                    // No token in the intent, so the persisted client token becomes the working
                    // one and no re-registration is forced by this path.
                    Tokenmsg = KaratCompactClient.Instance.FcmToken;
                }

                if (string.IsNullOrEmpty(Tokenmsg))
                {
                    try
                    {
                        // Fallback when no token is known yet: asks Firebase for a token scoped to
                        // the sender id from resources; failures are only logged and the next
                        // fallback is tried.
                        var token = Resources.GetString(Resource.String.gcm_defaultSenderId);
                        Tokenmsg = FirebaseInstanceId.Instance.GetToken(token, "FCM");
                    }
                    catch (Exception ex)
                    {
                        DroidLogger l = new DroidLogger();
                        l.WriteMessageTime("method doWakefulWork in AppService generate exception:" + ex.ToString(), LogType.ERROR);
                    }
                }

                if (string.IsNullOrEmpty(Tokenmsg))
                {
                    // Last fallback: the "registration_id" value in the default shared
                    // preferences, which is null when absent.
                    Tokenmsg = PreferenceManager.GetDefaultSharedPreferences(this).GetString("registration_id", null);
                }

                if (string.IsNullOrEmpty(Tokenmsg))
                {
                    // With no token from any source nothing can be registered, so
                    // DeleteTokenService is started and this run ends; the finally block still
                    // runs doAliveWork and resetAlarm.
                    dLogger.WriteLineTime("doWakefulWork RegenerateFCMToken will been called due to empty Tokenmsg");
                    Intent updateIntent = new Intent(WFContext, typeof(DeleteTokenService));
                    WFContext.StartService(updateIntent);
                    return;
                }
                #endregion
                dLogger.WriteFile = false;

                // The activity message is processed on a background-priority task that is not
                // awaited, so the registration logic below can run before ConnectedFirmsInMain has
                // been updated from it.
                msgFromActivity = intent.GetStringExtra(PARAM_IN_MSG);
                //add information about connection from main activity
                if (!string.IsNullOrEmpty(msgFromActivity))
                {
                    Task.Factory.StartNew(() =>
                    {
                        Android.OS.Process.SetThreadPriority(Android.OS.ThreadPriority.Background);
                        try
                        {
                            processMessageFromActivity(msgFromActivity);
                        }
                        catch (Exception ex)
                        {
                            new DroidLogger().WriteMessageTime("Process message from main activity Exception:" + ex.ToString(), LogType.ERROR);
                        }
                    });
                }
                // The receiver for "ToServiceMessage" is created once per client instance and
                // stored on it; a failed unregister is only logged and registration proceeds
                // regardless.
                if (KaratCompactClient.Instance.ServiceReceiver == null)
                {
                    ActToServiceReceiver receiver = new ActToServiceReceiver();
                    KaratCompactClient.Instance.ServiceReceiver = receiver;
                    try
                    {
                        LocalBroadcastManager.GetInstance(this).UnregisterReceiver(receiver);
                    }
                    catch (Exception ex)
                    {
                        dLogger.WriteMessageTime(ex.ToString(), LogType.ERROR);
                    }
                    LocalBroadcastManager.GetInstance(this).RegisterReceiver(receiver, new IntentFilter("ToServiceMessage"));

                }

                // Without a connection list there is nothing to register; the finally block still
                // plans the next alarm.
                if (KaratCompactClient.Instance.FirmConnectionsList == null)
                {
                    return;
                }

                //first time change timer period
                if ((registerNotifications || KaratCompactClient.Instance.RepeatRegistration) || refreshDeviceToken || newNotifyConnection || savingConfigurations || firstTimeRegister)
                {
                    // refreshDeviceToken is consumed here so the new-token flag is handled exactly
                    // once per run.
                    bool newToken = refreshDeviceToken;
                    refreshDeviceToken = false;
                    dLogger.WriteLineTime("doWakefulWork will update not.registration with token [{0}]", LogType.DEBUG, Tokenmsg);
                    bool? result = null;

                    // Retry path: only when no explicit registration or token change is involved,
                    // pending firms exist and the retry window has passed; it starts repeatTimer
                    // (first tick immediately, then every 30000 ms) instead of registering inline,
                    // and result stays null.
                    if (!registerNotifications && !newToken && KaratCompactClient.Instance.RepeatRegistration && KaratCompactClient.Instance.RepeatRegistrationFirms != null &&  KaratCompactClient.Instance.RepeatRegistrationFirms.Count > 0 && repeatRegistrationAtTime <= SystemClock.ElapsedRealtime())
                    {
                            if (repeatTimer == null)
                            {
                                repeatTimer = new System.Threading.Timer(o => { repeatTimer_Elapsed(); }, null, 0, repeatRegistrationPeriod);
                            }
                    }
                    else
                    {
                        // An explicit registration needs at least one server entry; it moves the
                        // retry window 30000 ms ahead so the repeat timer cannot overlap it. With
                        // register set but no entries and no other flag, no branch runs and result
                        // stays null.
                        if (registerNotifications && _serverID.Count() > 0)
                        {
                            repeatRegistrationAtTime = SystemClock.ElapsedRealtime() + repeatRegistrationPeriod;
                            dLogger.WriteFile = true;
                            result = await updateNotificationRegistration(_serverID, false, false, notifRegisterReason);
                            dLogger.WriteFile = false;
                        }
                        else if (newToken)
                        {
                            dLogger.WriteFile = true;
                            // isNewToken true makes updateNotificationRegistration target every
                            // described connection with a user name and DoNotify set, ignoring the
                            // server list.
                            result = await updateNotificationRegistration(_serverID, true, false, notifRegisterReason);
                            dLogger.WriteFile = false;
                        }
                        else if (savingConfigurations || firstTimeRegister)
                        {
                            dLogger.WriteFile = true;
                            // isConfigsSaving true targets every described connection, ignoring
                            // the server list.
                            result = await updateNotificationRegistration(_serverID, false, true, notifRegisterReason);
                            dLogger.WriteFile = false;
                        }
                        else if(newNotifyConnection)
                        {
                            dLogger.WriteFile = true;
                            // Plain mode: the server list selects the targets, or every described
                            // connection when the list is empty.
                            result = await updateNotificationRegistration(_serverID, false, false, notifRegisterReason);
                            dLogger.WriteFile = false;
                        }
                    }
                    // A null result means no registration call was made, so the retry state is
                    // left as it was.
                    if(result != null)
                    {
                        lock (KaratCompactClient.SyncRoot)
                        {
                            // A failure marks the client for retry and starts repeatTimer only if
                            // the retry window has passed and no timer exists yet.
                            if (!result.Value)
                            {
                                KaratCompactClient.Instance.RepeatRegistration = true;
                                if ((repeatRegistrationAtTime <= SystemClock.ElapsedRealtime() && repeatTimer == null))
                                {
                                    repeatTimer = new System.Threading.Timer(o => { repeatTimer_Elapsed(); }, null, 0, repeatRegistrationPeriod);
                                }
                            }
                            else if (result.Value)
                            {
                                // After success with no pending firms, the internal status timer
                                // is fired at once and RepeatRegistration is cleared. If
                                // internalTimerPeriod is still 0, a System.Threading.Timer with
                                // period 0 fires only once.
                                if (KaratCompactClient.Instance.RepeatRegistrationFirms == null || KaratCompactClient.Instance.RepeatRegistrationFirms.Count == 0)
                                {
                                    if (KaratCompactClient.Instance.InternalStatusTimer != null)
                                        KaratCompactClient.Instance.InternalStatusTimer.Change(0, internalTimerPeriod);
                                    KaratCompactClient.Instance.RepeatRegistration = false;
                                }
                            }
                                
                        }
                    }
                }

                if (MyLoadTask.EventHandler != null)
                {
                    // Signals the waiter on MyLoadTask.EventHandler that this run's work has
                    // completed, but only on the normal path, not after an exception or an early
                    // return.
                    MyLoadTask.EventHandler.Set();
                }
                return;
            }
            catch (Exception rrex)
            {
                if (rrex != null)
                {
                    dLogger.WriteLineTime("ERROR do WakefullWork : [{0}]", LogType.ERROR, rrex.ToString());
                }
                return;
            }
            finally
            {
                //alive work for timer
                doAliveWork();

                //start alarm
                resetAlarm(this);
            }
        }

        /// <summary>
        /// Logs off application IDs of one connection on a new thread. ApplicationID is split on
        /// '!'; with logofAllAppsID false the last ID is kept. Example: "a!b!c" with false sends
        /// logoffs for a and b; if only a answers "Terminated", ApplicationID becomes "b!c".
        /// </summary>
        private void TryToLogOfConnection(FirmConnectionItem frm, bool logofAllAppsID)
        {
            dLogger.WriteLineTime("Kill firm {0} connection", LogType.DEBUG, frm.Description);
            new Java.Lang.Thread(() =>
            {
                dLogger.WriteLineTime("Kill firm {0} connection", LogType.DEBUG, frm.Description);
                if (!string.IsNullOrEmpty(frm.ApplicationID))
                {
                    var appsIDList = frm.ApplicationID.Split('!', StringSplitOptions.RemoveEmptyEntries).ToList();
                    List<string> logofAppsList = appsIDList.ToList();
                    if (!logofAllAppsID)
                    {
                        int count = logofAppsList.Count();
                        if (count > 0)
                            logofAppsList.RemoveAt(count - 1);
                    }
                    Dictionary<string, string> terminatedApps = new Dictionary<string, string>();
                    foreach (var branchappsID in logofAppsList)
                    {
                        // Each logoff URL is the connection's base URL followed by "logof/" and
                        // one application ID.
                        var logofUri = frm.GetUrlString() + "logof/" + branchappsID;
                        // Only a response starting with "Terminated" counts as done; IDs with any
                        // other response, including an empty one, stay in ApplicationID.
                        if (SendLogof(logofUri).StartsWith("Terminated"))
                        {
                            terminatedApps.Add(branchappsID, branchappsID);
                        }
                    }
                    var newIDList = appsIDList.Where(a => !terminatedApps.ContainsKey(a)).ToList();
                    frm.ApplicationID = string.Join('!', newIDList);
                    // The updated item is written back at position frm.Index of
                    // FirmConnectionsList and the configuration is saved, both under SyncRoot.
                    lock (KaratCompactClient.SyncRoot)
                    {
                        KaratCompactClient.Instance.FirmConnectionsList[frm.Index] = frm;
                        KaratCompactClient.Instance.SaveConfiguration();
                    }
                }
            }).Start();
        }

        //logoff in separate thread
        public string SendLogof(string logOfUri)
        {
            // The logger is switched to file output for the logoff; the request itself runs under
            // LOCK with the shared wake lock held, and the same 10000 and 20000 values used here
            // as connect and read timeouts are passed on.
            dLogger.WriteFile = true;
            string resp = "";
            dLogger.WriteMessageTime("AppService will try to send logoff on url [{1}]", LogType.ERROR, "", logOfUri);
            lock (LOCK)
            {
                try
                {
                    if (sWakeLock == null)
                    {
                        var pm = (PowerManager)GetSystemService(Context.PowerService);
                        sWakeLock = pm.NewWakeLock(WakeLockFlags.Partial, "My WakeLock Tag");
                    }
                    // The wake lock is released in finally even if the request throws; an
                    // exception from Release is swallowed, while exceptions from the request
                    // itself leave this method.
                    sWakeLock.Acquire();
                    resp = dUtils.GetResponseFromHttpLogOf(logOfUri, dLogger, 10000, 20000);
                }
                finally
                {
                    if (sWakeLock != null)
                    {
                        try
                        {
                            sWakeLock.Release();
                        }
                        catch { }
                    }
                }
            }
            dLogger.WriteMessageTime("AppService receive next response[{0}] from url [{1}]", LogType.ERROR, resp, logOfUri);
            return resp;
        }

        /// <summary>
        /// Builds a FirmRequest for a stored connection whose window is treated as destroyed. The
        /// password is decoded by server version, and the stored UserPass is used when the result
        /// is empty or just "crypted:".
        /// </summary>
        private FirmRequest fillFirmCurrentConnection(FirmConnectionItem conFirm)
        {
            string decodedPass = NotificationRequestItemFirm.CryptingPassByServerVersion(conFirm.UserPass, new DroidSymmetric(Symmetric.Provider.DES), conFirm.ASNETServerVersion);

            FirmRequest request = new FirmRequest();

            NotificationRequestItemFirm nrif = new NotificationRequestItemFirm
            {
                rowType = "firm",
                password = string.IsNullOrEmpty(decodedPass) || decodedPass == "crypted:" ? conFirm.UserPass : decodedPass,
                userId = conFirm.UserName,
                firmIndex = conFirm.Index,
                doNotify = conFirm.DoNotify.ToString().ToLowerInvariant()
            };
            string appsID = "";
            var lastApplicationId = conFirm.ApplicationID;
            // The last non-empty '!' segment is the application ID sent; for example "a!b" gives
            // "b", and a value without '!' is sent whole.
            if (lastApplicationId.IndexOf('!') > -1)
            {
                appsID = lastApplicationId.Split('!', StringSplitOptions.RemoveEmptyEntries).Last();
            }
            else
            {
                appsID = lastApplicationId;
            }

            AliveRequestItemFirm arif = new AliveRequestItemFirm
            {
                firmIndex = conFirm.Index,
                applicationID = appsID,
                webviewstate = "Destroyed",
                windowstate = ActivityState.Destroyed.ToString()
            };

            if (conFirm.FirmList != null)
            {
                // firmName is set on both items only when the connection's FirmList holds an entry
                // keyed by FirmName; otherwise both keep their initial value.
                if (!string.IsNullOrEmpty(conFirm.FirmName) && conFirm.FirmList.Count > 0 && conFirm.FirmList.ContainsKey(conFirm.FirmName))
                {
                    nrif.firmName = conFirm.FirmList[conFirm.FirmName].FirmID;
                    arif.firmName = conFirm.FirmList[conFirm.FirmName].FirmID;
                }
            }

            request.AliveRequest = arif;
            request.NotificationRequest = nrif;

            return request;
        }

        /// <summary>
        /// Expected format is "windowState;entry|entry…", each entry seven '^' fields:
        /// "Description(appId)^firmName^password^userId^index^webviewState^doNotify". Example
        /// "Started;Shop(42)^F1^pw^u^3^Visible^true" stores a request for "Shop" with application
        /// ID "42" and firm index 3.
        /// </summary>
        private void processMessageFromActivity(string msgFromActivity)
        {
            string windowState = "";
            //event from MainActivity
            dLogger.WriteMessageTime("Responce from MainActivity to Service, length [{0}]", LogType.DEBUG, msgFromActivity.Length);
            var msgPart = msgFromActivity.Split(';');

            // Exactly one ';' is required, so a ';' inside any field rejects the whole message;
            // resetInternalTimer still runs afterwards with an empty window state.
            if (msgPart.Length != 2)
            {
                dLogger.WriteMessageTime("ERROR:Incorrect message from MainActivity :" + msgFromActivity, LogType.ERROR);
            }
            else
            {
                if (!string.IsNullOrEmpty(msgPart[1]))
                {
                    string[] firmList = msgPart[1].Split('|', StringSplitOptions.None);
                    foreach (string frm in firmList)
                    {
                        string[] frmInfo = frm.Split('^', StringSplitOptions.None);
                        // Entries with a field count other than seven are skipped without logging.
                        if (frmInfo.Length == 7)
                        {
                            string appsID = "";
                            string firmDescription = "";
                            // The description is the text before the first '(' and the application
                            // ID the text between it and the first ')'; entries lacking either
                            // part are skipped.
                            int indexL1 = frmInfo[0].IndexOf('(');
                            if (indexL1 > -1)
                            {
                                firmDescription = frmInfo[0].Substring(0, indexL1);
                                int indexL2 = frmInfo[0].IndexOf(')');
                                if (indexL2 > -1)
                                {
                                    appsID = frmInfo[0].Substring(indexL1 + 1, (indexL2 - (indexL1 + 1)));
                                }
                            }
                            if (!string.IsNullOrEmpty(appsID) && !string.IsNullOrEmpty(firmDescription))
                            {

                                FirmRequest tmpRequest = new FirmRequest();
                                var tmpNR = new NotificationRequestItemFirm
                                {
                                    rowType = "firm",
                                    firmName = frmInfo[1],
                                    password = frmInfo[2],
                                    userId = frmInfo[3],
                                    doNotify = frmInfo[6]
                                };
                                int fIndex = 0;
                                // A non-numeric index leaves firmIndex at its initial value; the
                                // alive item copies whatever firmIndex ends up holding.
                                if (int.TryParse(frmInfo[4], out fIndex))
                                {
                                    tmpNR.firmIndex = fIndex;
                                }
                                var tmpAR = new AliveRequestItemFirm
                                {
                                    firmName = frmInfo[1],
                                    firmIndex = tmpNR.firmIndex,
                                    applicationID = appsID,
                                    webviewstate = frmInfo[5],
                                    windowstate = msgPart[0]
                                };
                                //to send additional information
                                windowState = tmpAR.windowstate;
                                tmpRequest.AliveRequest = tmpAR;
                                tmpRequest.NotificationRequest = tmpNR;
                                //update dictionary with information about last connection on screen
                                if (!KaratCompactClient.Instance.ConnectedFirmsInMain.ContainsKey(firmDescription))
                                {
                                    triggerAtTime = 0;
                                    //if there was new login to firm
                                    resetAlarm(this);
                                }
                                lock (KaratCompactClient.SyncRoot)
                                {
                                    // Adds or replaces the stored request; aliveByFirmInfo and
                                    // updateNotifications later reuse it instead of building one
                                    // from stored credentials.
                                    KaratCompactClient.Instance.ConnectedFirmsInMain[firmDescription] = tmpRequest;
                                }
                            }
                        }
                    }
                }
            }
            // Uses the window state of the last valid entry, or an empty string when none was
            // valid, which resetInternalTimer treats as a foreground state.
            resetInternalTimer(windowState);
        }

        /// <summary>
        /// Timer callback on a thread-pool thread. Ticks within 30000 ms of the last accepted one
        /// are ignored, and a tick after Alarm was cleared does nothing; otherwise it sends a
        /// wakeful intent that starts doWakefulWork again.
        /// </summary>
        public static async void Alarm_Elapsed(Context context)
        {
            if (repeatAlarmAtTime <= SystemClock.ElapsedRealtime())
            {
                if (Alarm == null) return;
                 
                //not again in this half minute
                repeatAlarmAtTime = SystemClock.ElapsedRealtime() + repeatAlarmPeriod;

                // A short partial wake lock covers only the hand-off to sendWakefulWork; a failure
                // to acquire it is ignored and the intent is still sent.
                PowerManager.WakeLock wakeLock = ((PowerManager)context.GetSystemService(Context.PowerService)).NewWakeLock(WakeLockFlags.Partial, "");
                try
                {
                    wakeLock.Acquire();
                }
                catch
                {}
                Android.OS.Process.SetThreadPriority(Android.OS.ThreadPriority.Background);
                try
                {
                    Intent srvIntent = new Intent(context, typeof(AppService));
                    WakefulIntentService.sendWakefulWork(context, srvIntent);
                }
                catch (Exception ex)
                {
                    new DroidLogger().WriteMessageTime("Alarm.OnReceive Exception:" + ex.ToString(), LogType.ERROR);
                }
                finally
                {
                    // sendWakefulWork holds its own lock until the service has done the work
                    if (wakeLock.IsHeld)
                        wakeLock.Release();
                }
            }
        }

       /// <summary>
       /// Retry tick, every 30000 ms, gated by repeatRegistrationAtTime. It stops and disposes the
       /// timer when nothing is pending; otherwise it moves the window forward and retries all
       /// pending firms with repeat set.
       /// </summary>
       private async void repeatTimer_Elapsed()
        {
            if(repeatRegistrationAtTime <= SystemClock.ElapsedRealtime())
            {
                if (repeatTimer == null) return;
                if (KaratCompactClient.Instance.RepeatRegistrationFirms == null || KaratCompactClient.Instance.RepeatRegistrationFirms.Count == 0)
                {
                    repeatTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    repeatTimer.Dispose();
                    repeatTimer = null;
                    return;
                }
                repeatRegistrationAtTime = SystemClock.ElapsedRealtime() + repeatRegistrationPeriod;

                // In repeat mode updateNotificationRegistration takes the targets straight from
                // RepeatRegistrationFirms, so these "ServerID^Description" entries only appear in
                // its log line.
                var notifyForFirms = KaratCompactClient.Instance.RepeatRegistrationFirms.Select(f => f.ServerID + "^" + f.Description).ToArray();
                dLogger.WriteFile = true;
                var isRegistered = await updateNotificationRegistration(notifyForFirms,false, false, NotificationRegisterReason.Unknown, true);
                dLogger.WriteFile = false;

                    // RepeatRegistration mirrors the outcome: it stays true while any pending firm
                    // still fails, and it is cleared along with the timer and the pending list
                    // once all succeed.
                    KaratCompactClient.Instance.RepeatRegistration = !isRegistered;
                    if (isRegistered)
                    {
                        if (repeatTimer != null)
                        {
                            repeatTimer.Change(Timeout.Infinite, Timeout.Infinite);
                            repeatTimer.Dispose();
                            repeatTimer = null;
                        }
                        lock (KaratCompactClient.SyncRoot)
                        {
                            if (KaratCompactClient.Instance.RepeatRegistrationFirms != null)
                            {
                                KaratCompactClient.Instance.RepeatRegistrationFirms.Clear();
                                KaratCompactClient.Instance.RepeatRegistrationFirms = null;
                            }
                        }

                    }
           }
        }

        /// <summary>
        /// Method used to reset alarm for service
        /// </summary>
        /// <param name="context"></param>
        private void resetAlarm(Context context)
        {
            // Plans the next alarm only when none is planned or the planned time has passed. The
            // period in seconds is the smallest among: connections with period 1, connections with
            // period 5 started at most 60 s ago, and disconnected connections, which are forced to
            // 30; otherwise AliveTimerPeriod.
            reInitializeSingleton();
            if (triggerAtTime == 0 || (triggerAtTime < SystemClock.ElapsedRealtime()))
            {
                dLogger.WriteLineTime("Next alarm will be planed");
                int livePeriod = KaratCompactClient.Instance.AliveTimerPeriod;
                if (KaratCompactClient.Instance.FirmConnectionsList != null)
                {
                    if (KaratCompactClient.Instance.FirmConnectionsList.Count > 0)
                    {
                        var firmsForAlive = KaratCompactClient.Instance.FirmConnectionsList.Where(f => f.AliveTimeFirmPeriod == 1);
                        var firmsForShortAlive =
                            KaratCompactClient.Instance.FirmConnectionsList.Where(
                                f => (DateTime.Now - f.FirstStartTime).TotalSeconds <= 60 && f.AliveTimeFirmPeriod == 5);

                        var firmsForVeryShortAlive = KaratCompactClient.Instance.FirmConnectionsList.Where(f => f.DisconnectTime != DateTime.MinValue);
                        // Any connection with a DisconnectTime has its AliveTimeFirmPeriod
                        // overwritten with 30 on the shared item, so that value stays until
                        // something else changes it.
                        if (firmsForVeryShortAlive.Any())
                        {
                            foreach (var frm in firmsForVeryShortAlive)
                            {
                                frm.AliveTimeFirmPeriod = 30;
                            }
                        }

                        // Example: one connection with period 1 and one disconnected connection
                        // (now 30) give 1 s; only the disconnected one gives 30 s; no candidate
                        // falls back to AliveTimerPeriod.
                        FirmConnectionItem minS = firmsForAlive.Union(firmsForShortAlive).Union(firmsForVeryShortAlive)
                            .OrderBy(f => f.AliveTimeFirmPeriod).FirstOrDefault();

                        if (minS != null)
                        {
                            livePeriod = minS.AliveTimeFirmPeriod;
                        }
                        else
                        {
                            livePeriod = KaratCompactClient.Instance.AliveTimerPeriod;
                        }

                        dLogger.WriteLineTime("Live timer period = [{0}]", LogType.DEBUG,
                            livePeriod.ToString());
                    }
                }

                // The new timer first fires after one full period and repeats at that period; the
                // old timer is disposed first so only one Alarm runs.
                triggerAtTime = (SystemClock.ElapsedRealtime() + (livePeriod * 1000));
                if (Alarm != null)
                    Alarm.Dispose();
                Alarm = new System.Threading.Timer(o => { Alarm_Elapsed(context); },
                    null, livePeriod * 1000, livePeriod * 1000);
            }
        }

        /// <summary>
        /// Creates any missing static helper and, if the client singleton is null, initialises it
        /// under SyncRoot with those helpers, a fresh DroidFilePortable and a new
        /// DroidCompactHardware; a failed initialisation is logged and leaves Instance null.
        /// </summary>
        public void reInitializeSingleton()
        {
            if (fileDroid == null)
            {
                fileDroid = new DroidFilePortable();
            }

            if (dUtils == null)
            {
                dUtils = new DroidUtils(this);
            }

            if (dLogger == null)
            {
                dLogger = new DroidLogger();
            }

            if (dSymmetric == null)
            {
                dSymmetric = new DroidSymmetric(Symmetric.Provider.DES);
            }

            DroidCompactHardware dCompactH = new DroidCompactHardware(this);
            lock (KaratCompactClient.SyncRoot)
            {
                if (KaratCompactClient.Instance == null)
                {
                    dLogger.WriteMessageTime("WARNING:KaratCompactClient.Instance is null");
                    try
                    {
                        KaratCompactClient.KaratCompactClientInitial(dCompactH, new DroidFilePortable(), dUtils, dLogger, dSymmetric);
                    }
                    catch (Exception ex)
                    {
                        dLogger.WriteMessageTime("ERROR:KaratCompactClient.Instance init exception:" + ex.ToString(), LogType.ERROR);
                    }
                }
            }
        }

        /// <summary>
        /// Chooses the internal status period: 5000 ms while any connection started at most 60 s
        /// ago, 120000 ms when the window is destroyed, paused or stopped, else 60000 ms; with no
        /// alarm planned yet it only sets 5000 and leaves the timer untouched.
        /// </summary>
        private void resetInternalTimer(string windowState)
        {
            bool isScreenOFF = dUtils.IsScreenOFF();
            if (triggerAtTime == 0)
            {
                internalTimerPeriod = 5000;
                return;
            }
            lock (KaratCompactClient.SyncRoot)
            {
                // With a null or empty connection list the period keeps its previous value.
                if (KaratCompactClient.Instance.FirmConnectionsList != null)
                {
                    if (KaratCompactClient.Instance.FirmConnectionsList.Count > 0)
                    {
                        var firmsForStart = KaratCompactClient.Instance.FirmConnectionsList.Where(f => (DateTime.Now - f.FirstStartTime).TotalSeconds <= 60);
                        if (firmsForStart.Any())
                        {
                            internalTimerPeriod = 5000;
                        }
                        else if (windowState == ActivityState.Destroyed.ToString() || windowState == ActivityState.Paused.ToString() || windowState == ActivityState.Stopped.ToString())
                        {
                            internalTimerPeriod = 120000;
                        }
                        else
                        {
                            internalTimerPeriod = 60000;
                        }
                    }
                }

                // The timer is created on first use or re-armed so its first tick comes one full
                // period from now; the screen-off state read at the start is stored only on this
                // path.
                if (KaratCompactClient.Instance.InternalStatusTimer == null)
                {
                    KaratCompactClient.Instance.InternalStatusTimer = new System.Threading.Timer(o => { internalStatusTimer_Elapsed(); },
                        null, internalTimerPeriod, internalTimerPeriod);
                }
                else
                {
                    KaratCompactClient.Instance.InternalStatusTimer.Change(internalTimerPeriod, internalTimerPeriod);
                }
                KaratCompactClient.Instance.IsScreenLocked = isScreenOFF;
            }
        }

        /// <summary>
        /// Each tick broadcasts "GetActiveFirms" to the activity on the "FromServiceMessage"
        /// action, at most once per internalTimerPeriod thanks to internalTriggerAtTime.
        /// </summary>
        private void internalStatusTimer_Elapsed()
        {
            if (internalTriggerAtTime == 0 || internalTriggerAtTime < SystemClock.ElapsedRealtime())
            {
                internalTriggerAtTime = SystemClock.ElapsedRealtime() + internalTimerPeriod;
                reInitializeSingleton();

                lock (KaratCompactClient.SyncRoot)
                {
                    SendBroadcast("GetActiveFirms");
                }
            }
        }

        /// <summary>
        /// Called from doWakefulWork's finally without being awaited. Connections disconnected for
        /// at least a day and not DataReady get DisconnectTime cleared and state saved; then every
        /// described connection that is DataReady or connected gets an alive request, one at a
        /// time.
        /// </summary>
        private async void doAliveWork()
        {
            reInitializeSingleton();

            if (KaratCompactClient.Instance.FirmConnectionsList == null || KaratCompactClient.Instance.FirmConnectionsList.Count == 0)
            {
                return;
            }

            // The queries are lazy, so each is evaluated against the list as it is when
            // enumerated; clearing DisconnectTime inside the loop changes only the item, not the
            // list.
            var disconnectedFirms = KaratCompactClient.Instance.FirmConnectionsList.Where(fc => !string.IsNullOrEmpty(fc.Description) && fc.DataReady == false && fc.DisconnectTime != DateTime.MinValue);
            foreach (var frm in disconnectedFirms)
           {
                if ((DateTime.Now - frm.DisconnectTime).TotalDays >= 1)
                {
                    frm.DisconnectTime = DateTime.MinValue;
                    KaratCompactClient.Instance.SaveCurrentState();
                }
            }


            var collectionconnections = KaratCompactClient.Instance.FirmConnectionsList.Where(fc => !string.IsNullOrEmpty(fc.Description) && (fc.DataReady || fc.IsConnected == true));
            //possible, that any firm start(first time) & waiting "DataReady=false" forever, but was removed (Connection to host failed)
            var nearStartedFirms = KaratCompactClient.Instance.FirmConnectionsList.Where(
                f =>
                    (DateTime.Now - f.FirstStartTime).TotalSeconds <= 60 &&
                    !f.DataReady);
            if (collectionconnections.Any())
            {
                var localCollectionConnections = collectionconnections.ToList();

                dLogger.WriteMessageTime("doAliveWork - service timer elapsed.");

                foreach (FirmConnectionItem frm in localCollectionConnections)
                {
                    await aliveByFirmInfo(frm, localCollectionConnections);
                }
            }

            if (nearStartedFirms.Any())
            {
                dLogger.WriteMessageTime("doAliveWork - service timer elapsed, new started firms with DataReady false are [{0}]", LogType.DEBUG, string.Join(@"^", nearStartedFirms.ToArray()));
            }
        }

        //register firms for notification
        private async Task<bool> updateNotificationRegistration(string[] servers, bool isNewToken, bool isConfigsSaving, NotificationRegisterReason notifRegisterReason, bool repeat = false)
        {
            // Chooses targets in this order: isNewToken, isConfigsSaving, repeat, else the server
            // list, then registers each. Returns true only when every target succeeded, and false
            // for a missing list or no targets.
            dLogger.WriteFile = true;
            dLogger.WriteMessageTime("AppService.updateNotificationRegistration started params = servers:[{0}], isNewToken=[{1}]", LogType.DEBUG, string.Join(",", servers), isNewToken);
            reInitializeSingleton();

            if (KaratCompactClient.Instance == null || KaratCompactClient.Instance.FirmConnectionsList == null || KaratCompactClient.Instance.FirmConnectionsList.Count == 0)
            {
                dLogger.WriteMessageTime("AppService.updateNotificationRegistration  KaratCompactClient.Instance.FirmConnectionsList is null");
                dLogger.WriteFile = false;
                return false;
            }
            List<bool> registered = new List<bool>();
            List<FirmConnectionItem> xfirmsNotify = new List<FirmConnectionItem>();
            //register notification after new token generation
            if (isNewToken)
            {
                dLogger.WriteMessageTime("AppService.updateNotificationRegistration  isNewToken.");
                xfirmsNotify = KaratCompactClient.Instance.FirmConnectionsList.Where(fc => !string.IsNullOrEmpty(fc.Description) && !string.IsNullOrEmpty(fc.UserName) && fc.DoNotify == true).ToList();
                dLogger.WriteMessageTime("AppService.updateNotificationRegistration  notificated firms count = [{0}]", LogType.DEBUG, xfirmsNotify.Count);
            }
            else if(isConfigsSaving)
            {
                dLogger.WriteMessageTime("AppService.updateNotificationRegistration  isConfigsSaving.");
                xfirmsNotify = KaratCompactClient.Instance.FirmConnectionsList.Where(fc => !string.IsNullOrEmpty(fc.Description)).ToList();
                dLogger.WriteMessageTime("AppService.updateNotificationRegistration  notificated firms count = [{0}]", LogType.DEBUG, xfirmsNotify.Count);
            }
            else if(repeat)
            {
                dLogger.WriteMessageTime("AppService.updateNotificationRegistration  repeatRegistration.");
                // A copy is taken so the loop below can add to and remove from the shared
                // RepeatRegistrationFirms list while iterating.
                xfirmsNotify = KaratCompactClient.Instance.RepeatRegistrationFirms.ToList();
                dLogger.WriteMessageTime("AppService.updateNotificationRegistration  notificated firms count = [{0}]", LogType.DEBUG, xfirmsNotify.Count);

            }
            else
            {
                var connections = KaratCompactClient.Instance.FirmConnectionsList.Where(fc => !string.IsNullOrEmpty(fc.Description));
                // An empty server list falls back to every described connection, as
                // "ServerID^Description" entries.
                if (servers == null || !servers.Any())
                {
                    if (connections.Any())
                    {
                        dLogger.WriteMessageTime("AppService.updateNotificationRegistration  servers parameter is empty, but notifications firms is more.");
                        servers = connections.Select(f => f.ServerID + "^" + f.Description).ToArray();
                    }
                }
                // Entry forms: "^Cafe" matches by description; "S1^Shop" matches by both and falls
                // back to description only; a bare "S2" matches by ServerID. Entries with more
                // than one '^' are skipped, and one connection matched by two entries is
                // registered twice.
                foreach (var str in servers)
                {
                    if (str.IndexOf("^") > -1)
                    {
                        var serverParts = str.Split('^', StringSplitOptions.None);
                        if (serverParts.Length == 2)
                        {
                            FirmConnectionItem frm = null;
                            if (string.IsNullOrEmpty(serverParts[0]) && !string.IsNullOrEmpty(serverParts[1]))
                            {
                                //accept normally only unique firm, because if data from both versions: japanese client f;amCode;language,
                                //english client firmName, data too difficult to look
                                frm = connections.Where(f => string.Equals(f.Description, serverParts[1], StringComparison.Ordinal)).FirstOrDefault();
                                dLogger.WriteMessageTime("AppService.updateNotificationRegistration serverID is empty, but firm description exists [{0}]", LogType.DEBUG, serverParts[1]);

                            }
                            else if (!string.IsNullOrEmpty(serverParts[0]) && !string.IsNullOrEmpty(serverParts[1]))
                            {
                                frm = connections.Where(f => string.Equals(f.ServerID, serverParts[0], StringComparison.Ordinal) && string.Equals(f.Description, serverParts[1], StringComparison.Ordinal)).FirstOrDefault();
                                dLogger.WriteMessageTime("AppService.updateNotificationRegistration serverID is [{0}], firm description is [{1}]", LogType.DEBUG, serverParts[0], serverParts[1]);

                            }
                            else
                            {
                                dLogger.WriteMessageTime("AppService.updateNotificationRegistration serverID and firm description are empty");
                                continue;
                            }
                            if (frm != null)
                            {

                                dLogger.WriteMessageTime("AppService.updateNotificationRegistration notify firm found serverID is [{0}], firm description is [{1}]", LogType.DEBUG, serverParts[0], serverParts[1]);
                                xfirmsNotify.Add(frm);
                            }
                            else if (!string.IsNullOrEmpty(serverParts[1]))
                            {
                                dLogger.WriteMessageTime("AppService.updateNotificationRegistration try found firm by description only [{0}]", LogType.DEBUG, serverParts[1]);
                                frm = connections.Where(f => string.Equals(f.Description, serverParts[1], StringComparison.Ordinal)).FirstOrDefault();
                                if (frm != null)
                                {
                                    dLogger.WriteMessageTime("AppService.updateNotificationRegistration firm found by description only [{0}]", LogType.DEBUG, serverParts[1]);
                                    xfirmsNotify.Add(frm);
                                }
                                else
                                {
                                    dLogger.WriteMessageTime("AppService.updateNotificationRegistration notification firm is not found");
                                }
                            }
                        }
                    }
                    else
                    {
                        dLogger.WriteMessageTime("AppService.updateNotificationRegistration register notification by serverID only [{0}]", LogType.DEBUG, str);

                        var frmz = connections.Where(f => string.Equals(f.ServerID, str, StringComparison.Ordinal));
                        if (frmz.Any())
                        {
                            int countofDescriptions = frmz.Count();
                            dLogger.WriteMessageTime("AppService.updateNotificationRegistration register notification by serverID only [{0}] found [{1}] connections", LogType.DEBUG, str, countofDescriptions);
                            // Several connections sharing one ServerID: each is pinged up to three
                            // times (1500 each); the ones that answer are taken, and if none
                            // answers, all of them are taken.
                            if (countofDescriptions > 1)
                            {
                                bool anyPingable = false;
                                foreach (var ff in frmz)
                                {
                                    if (ff != null)
                                    {
                                        Exception pingErr = null;
                                        bool isReachable = false;
                                        for (var ttl = 3; (!isReachable && ttl > 0); ttl--)
                                        {
                                            isReachable = dUtils.IsServerPingable(ff.HostAddress, ff.HostPort, 1500, out pingErr);
                                            // A probe counts as reachable when it returns true or
                                            // reports no error, so only a reported error marks a
                                            // host as unreachable.
                                            isReachable |= pingErr == null;
                                            if (isReachable)
                                            {
                                                xfirmsNotify.Add(ff);
                                                anyPingable = true;
                                                break;
                                            }
                                            dLogger.WriteMessageTime("AppService.updateNotificationRegistration register notification by serverID only [{0}]. Pingable Error = [{1}]", LogType.ERROR, str, pingErr);
                                        }
                                    }
                                }
                                if (!anyPingable)
                                {
                                    foreach (var ff in frmz)
                                    {
                                        if (ff != null)
                                        {
                                            xfirmsNotify.Add(ff);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                xfirmsNotify.Add(frmz.First());
                            }
                        }
                        else
                        {
                            dLogger.WriteMessageTime("AppService.updateNotificationRegistration register notification by serverID only [{0}]", LogType.ERROR, str);
                        }
                    }
                }
            }

            // Each target is pinged once; in repeat mode the reason stored on the connection
            // replaces the passed reason, so a retry reports why the registration was first
            // attempted.
            if (xfirmsNotify.Any())
            {
                dLogger.WriteMessageTime("Notification - updateNotificationRegistration.");
                foreach (var frm in xfirmsNotify)
                {
                    Exception uErr = null;
                    bool isReachable = false;
                    Log.Debug("DroidLogger", "IsServerPingable dUtils Hash =" + dUtils.GetHashCode());
                    isReachable = dUtils.IsServerPingable(frm.HostAddress, frm.HostPort, 1500, out uErr);
                    Log.Debug("DroidLogger", "IsServerPingable dUtils Hash =" + dUtils.GetHashCode() + " isReachable =" + isReachable);
                    NotificationRegisterReason _reason = notifRegisterReason;
                    if (repeat) { _reason = frm.Reason; }
                    if (isReachable || uErr == null)
                    {
                        var currResult = await updateNotifications(frm, xfirmsNotify, _reason); registered.Add(currResult);
                        if (KaratCompactClient.Instance.RepeatRegistrationFirms == null)
                        {
                            KaratCompactClient.Instance.RepeatRegistrationFirms = new List<FirmConnectionItem>();
                        }
                        // Failures are queued once per Description together with their reason;
                        // success removes the item from the pending list.
                        if (!currResult && !KaratCompactClient.Instance.RepeatRegistrationFirms.Where(f => string.Equals(f.Description, frm.Description, StringComparison.Ordinal)).Any())
                        {
                            frm.Reason = _reason;
                            KaratCompactClient.Instance.RepeatRegistrationFirms.Add(frm);
                        }
                        else if (currResult && KaratCompactClient.Instance.RepeatRegistrationFirms.Where(f => string.Equals(f.Description, frm.Description, StringComparison.Ordinal)).Any())
                        {
                            KaratCompactClient.Instance.RepeatRegistrationFirms.Remove(frm);
                        }
                    }
                    else
                    {
                        // An unreachable host counts as a failure and is queued for retry without
                        // any request being sent.
                        dLogger.WriteMessageTime("AppService.updateNotificationRegistration connection [{0}]  ping Error = [{1}]", LogType.ERROR, frm.Description, uErr);
                        registered.Add(false);
                        if (KaratCompactClient.Instance.RepeatRegistrationFirms == null)
                        {
                            KaratCompactClient.Instance.RepeatRegistrationFirms = new List<FirmConnectionItem>();
                        }
                        if (!KaratCompactClient.Instance.RepeatRegistrationFirms.Where(f => string.Equals(f.Description, frm.Description, StringComparison.Ordinal)).Any())
                        {
                            frm.Reason = _reason;
                            KaratCompactClient.Instance.RepeatRegistrationFirms.Add(frm);
                        }
                    }
                }
                dLogger.WriteFile = false;
                // One false anywhere makes the whole call false, which keeps the caller's retry
                // state active.
                return registered.Contains(false) ? false : true;
                
            }
            dLogger.WriteMessageTime("Any connection to updateNotificationRegistration.", LogType.ERROR);
            dLogger.WriteFile = false;
            return false;
        }

        /// <summary>
        /// Sends one alive request for every connection sharing frm's alive URL, compared
        /// case-insensitively. The JSON array is a header (hardware ID, hex token, phone number,
        /// platform, count of DoNotify connections) then one item per valid, connected connection.
        /// It returns false when no item qualifies, the request fails or the reply is empty.
        /// </summary>
        private async Task<bool> aliveByFirmInfo(FirmConnectionItem frm, List<FirmConnectionItem> localCollectionConnections)
        {
            if (string.IsNullOrEmpty(frm.Description))
            {
                return false;
            }

            string aliveUrl = frm.GetAliveUrlString();

            dLogger.WriteMessageTime("StillAlive - url is [{0}] for firm [{1}].", LogType.DEBUG, aliveUrl, frm.Description);

            List<FirmConnectionItem> firmsForAliveRequest = localCollectionConnections.Where(fi =>
                string.Equals(fi.GetAliveUrlString(), aliveUrl,
                    StringComparison.OrdinalIgnoreCase)).Distinct().ToList();
            if (firmsForAliveRequest == null || !firmsForAliveRequest.Any())
            {
                dLogger.WriteMessageTime("ERROR:There are not firms for notific. url [{0}]", LogType.ERROR, aliveUrl);
                return false;
            }
            var alrItemsTemp = new List<AliveRequestItem>();
            try
            {
                List<AliveRequestItemFirm> alrItemFirmList = new List<AliveRequestItemFirm>();

                // The token's UTF-8 bytes go through EncryptionExtensions.ToHex; an empty token is
                // sent as an empty string.
                string hashToken = string.IsNullOrEmpty(Tokenmsg) ? "" : EncryptionExtensions.ToHex(Encoding.UTF8.GetBytes(Tokenmsg));

                AliveRequestHeader arHead = new AliveRequestHeader
                {
                    hwId = KaratCompactClient.Instance.HardwareID,
                    token = hashToken,
                    name = KaratCompactClient.Instance.PhoneNumber1,
                    Platform = "Android",
                    NotificationServersCount = KaratCompactClient.Instance.FirmConnectionsList != null && KaratCompactClient.Instance.FirmConnectionsList.Any(f => f.DoNotify == true) ? KaratCompactClient.Instance.FirmConnectionsList.Where(f => f.DoNotify == true).Count() : 0
                };
                alrItemsTemp.Add(arHead);

                if (firmsForAliveRequest != null && firmsForAliveRequest.Any())
                {
                    foreach (var fInfo in firmsForAliveRequest)
                    {
                        string error = "";
                        if (!fInfo.IsValid(out error))
                        {
                            dLogger.WriteMessageTime("ERROR:Invlaid firm connection :\r\n" + error, LogType.ERROR);
                            continue;
                        }

                        // A connection that is not connected is dropped from ConnectedFirmsInMain,
                        // with state saved, and left out of the request.
                        if (!fInfo.IsConnected)
                        {
                            //if we couldn't connect to this firm service refreses url or serverID
                            lock (KaratCompactClient.SyncRoot)
                            {
                                if (KaratCompactClient.Instance.ConnectedFirmsInMain.ContainsKey(fInfo.Description))
                                {
                                    KaratCompactClient.Instance.ConnectedFirmsInMain.Remove(fInfo.Description);
                                    KaratCompactClient.Instance.SaveCurrentState();

                                }
                            }
                            continue;
                        }

                        //connection for this firm is exists on front and it will return object AliveRequestItemFirm
                        //or create object AliveRequestItemFirm
                        lock (KaratCompactClient.SyncRoot)
                        {
                            AliveRequestItemFirm afItem = null;

                            if (KaratCompactClient.Instance.ConnectedFirmsInMain != null
                                && KaratCompactClient.Instance.ConnectedFirmsInMain.Keys.Contains(fInfo.Description))
                            {
                                // The activity-provided item is reused; an empty applicationID is
                                // filled with the last '!' segment of the stored ApplicationID, so
                                // "a!b" gives "b".
                                afItem = KaratCompactClient.Instance.ConnectedFirmsInMain[fInfo.Description].AliveRequest;
                                if (string.IsNullOrEmpty(afItem.applicationID))
                                {
                                    string appsID = "";
                                    var lastApplicationId = fInfo.ApplicationID;
                                    if (lastApplicationId.IndexOf('!') > -1)
                                    {
                                        appsID = lastApplicationId.Split('!', StringSplitOptions.RemoveEmptyEntries).Last();
                                    }
                                    else
                                    {
                                        appsID = lastApplicationId;
                                    }
                                    afItem.applicationID = appsID;
                                }
                            }
                            else
                            {
                                // With no activity-provided entry, an item is synthesised with a
                                // started window, a visible web view and the whole stored
                                // ApplicationID, then stored with a matching notification request
                                // and saved.
                                FirmRequest newAppForFirm = new FirmRequest();
                                dLogger.WriteMessageTime("ERROR:Firm [{0}] not found in KaratCompactClient.Instance.ConnectedFirmsInMain", LogType.ERROR, fInfo.Description);
                                var windowState = ActivityState.Started.ToString();
                                var webViewState = "Visible";
                                afItem = new AliveRequestItemFirm
                                {
                                    applicationID = fInfo.ApplicationID,
                                    firmName = fInfo.FirmID,
                                    firmIndex = fInfo.Index,
                                    rowType = "firm",
                                    webviewstate = webViewState,
                                    windowstate = windowState
                                };
                                newAppForFirm.AliveRequest = afItem;
                                string pDecoded = NotificationRequestItemFirm.CryptingPassByServerVersion(fInfo.UserPass, dSymmetric, fInfo.ASNETServerVersion);
                                NotificationRequestItemFirm nrif = new NotificationRequestItemFirm
                                {
                                    doNotify = fInfo.DoNotify.ToString().ToLowerInvariant(),
                                    firmIndex = fInfo.Index,
                                    firmName = fInfo.FirmID,
                                    password = string.IsNullOrEmpty(pDecoded) || pDecoded == "crypted:" ? fInfo.UserPass : pDecoded,
                                    rowType = "firm",
                                    userId = fInfo.UserName
                                };
                                newAppForFirm.NotificationRequest = nrif;
                                KaratCompactClient.Instance.ConnectedFirmsInMain[fInfo.Description] = newAppForFirm;
                                KaratCompactClient.Instance.SaveCurrentState();
                            }
                            alrItemsTemp.Add(afItem);
                        }
                    }
                }

                // A count of one means only the header was added, so no request is sent.
                if (alrItemsTemp.Count == 1)
                {
                    return false;
                }

                var jsonAliveRequest = JsonConvert.SerializeObject(alrItemsTemp);
                dLogger.WriteMessageTime("ALIVE:Firm [{0}] request is [{1}]", LogType.DEBUG, frm.Description, jsonAliveRequest);

                var resp = "";
                if (frm.IsHttps)
                {
                    resp = await GetResponseFromHttps(aliveUrl, jsonAliveRequest, dLogger, true);
                }
                else
                {
                    resp = await GetResponseFromHttp(aliveUrl, jsonAliveRequest, dLogger, true);
                }
                if (string.IsNullOrEmpty(resp))
                {
                    return false;
                }
                #region process http response - connect response

                // Parsing runs on a background-priority task while this method blocks on its
                // Result; a parsing exception is logged and turns into false.
                return Task.Factory.StartNew(() =>
                {
                    Android.OS.Process.SetThreadPriority(Android.OS.ThreadPriority.Background);

                    try
                    {
                        return processAliveResponseFromStr(resp, frm.Description);
                    }
                    catch (Exception ex)
                    {
                        new DroidLogger().WriteMessageTime("Alarm.OnReceive Exception:" + ex.ToString(), LogType.ERROR);
                        return false;
                    }
                }).Result;
                #endregion
            }
            catch (Exception ex)
            {
                dLogger.WriteMessageTime("ERROR:Alive - Error fetching data. Server returned status code: {0}",
                    LogType.ERROR,
                    ex.Message);

                return false;
            }
        }

        /// <summary>
        /// Registers every valid connection sharing frm's NotificUrl, compared case-insensitively.
        /// The header carries hardware ID, hex token, phone number, the reason as an int, checkedId
        /// 0 and the DoNotify count. Success requires a reply whose status is "ok".
        /// </summary>
        private async Task<bool> updateNotifications(FirmConnectionItem frm, List<FirmConnectionItem> localCollectionConnections, NotificationRegisterReason r)
        {
            if (string.IsNullOrEmpty(frm.Description))
            {
                return false;
            }

            string notUrl = frm.NotificUrl;

            if (localCollectionConnections == null)
            {
                dLogger.WriteMessageTime("ERROR:There are not firms in firm list", LogType.ERROR);
                return false;
            }

            IEnumerable<FirmConnectionItem> firmsForNotific = localCollectionConnections.Where(fi =>
                string.Equals(fi.NotificUrl, notUrl, StringComparison.OrdinalIgnoreCase));
            if (firmsForNotific == null || !firmsForNotific.Any())
            {
                dLogger.WriteMessageTime("ERROR:There are not firms for notific. url [{0}]", LogType.ERROR, notUrl);
                return false;
            }
            try
            {
                reInitializeSingleton();

                dLogger.WriteMessageTime("Notification - url is [{0}] for firm [{1}].", LogType.DEBUG, notUrl, frm.Description);

                var notrItemsForAll = new List<NotificationRequestItem>();

                int currIDVer = 0;

                string hashToken = string.IsNullOrEmpty(Tokenmsg) ? "" : EncryptionExtensions.ToHex(Encoding.UTF8.GetBytes(Tokenmsg));
                
                NotificationRequestHeader headerNR = new NotificationRequestHeader
                {
                    rowType = "header",
                    hwId = KaratCompactClient.Instance.HardwareID,
                    checkedId = currIDVer,
                    regtoken = hashToken,
                    name = KaratCompactClient.Instance.PhoneNumber1,
                    reason = (int)r,
                    Platform = "Android",
                    NotificationServersCount = KaratCompactClient.Instance.FirmConnectionsList != null && KaratCompactClient.Instance.FirmConnectionsList.Any(f => f.DoNotify == true) ? KaratCompactClient.Instance.FirmConnectionsList.Where(f => f.DoNotify == true).Count() : 0
                };
                
                notrItemsForAll.Add(headerNR);
                dLogger.WriteMessageTime("Notification request header is [{0}] for firm [{1}].", LogType.DEBUG, headerNR, frm.Description);

                if (firmsForNotific != null && firmsForNotific.Any())
                {
                    foreach (var fInfo in firmsForNotific)
                    {
                        string error = "";
                        if (!fInfo.IsValid(out error))
                        {
                            dLogger.WriteMessageTime("ERROR:Invlaid firm connection :\r\n" + error, LogType.ERROR);
                            continue;
                        }

                        NotificationRequestItemFirm nrif = null;
                        FirmRequest tmpRQ = new FirmRequest();
                        if (KaratCompactClient.Instance.ConnectedFirmsInMain != null)
                        {
                            // TryGetValue sets tmpRQ to null when the description is absent, so
                            // the placeholder created above never survives a miss.
                            KaratCompactClient.Instance.ConnectedFirmsInMain.TryGetValue(fInfo.Description, out tmpRQ);
                        }

                        if (tmpRQ != null)
                        {
                            nrif = tmpRQ.NotificationRequest;
                        }

                        // Without an activity-provided request, one is built from stored
                        // credentials, using the same "crypted:" fallback as
                        // fillFirmCurrentConnection.
                        if (nrif == null)
                        {
                            string pDecoded = NotificationRequestItemFirm.CryptingPassByServerVersion(fInfo.UserPass, dSymmetric, fInfo.ASNETServerVersion);
                            nrif = new NotificationRequestItemFirm
                            {
                                rowType = "firm",
                                password = string.IsNullOrEmpty(pDecoded) || pDecoded == "crypted:" ? fInfo.UserPass : pDecoded,
                                userId = fInfo.UserName,
                                firmIndex = fInfo.Index,
                                doNotify = fInfo.DoNotify.ToString().ToLowerInvariant()
                            };
                        }

                        // When FirmList resolves FirmName, its FirmID overwrites firmName even on
                        // an activity-provided request.
                        if (fInfo.FirmList != null &&
                            fInfo.FirmName != null && fInfo.FirmList.Count > 0
                            && fInfo.FirmList.ContainsKey(fInfo.FirmName))
                        {
                            nrif.firmName = fInfo.FirmList[fInfo.FirmName].FirmID;
                        }

                        dLogger.WriteMessageTime("Notification request item is [{0}] for firm [{1}].", LogType.DEBUG, nrif, frm.Description);
                        notrItemsForAll.Add(nrif);
                    }
                }

                var jsonNotRequest = JsonConvert.SerializeObject(notrItemsForAll, Formatting.Indented, new JsonSerializerSettings());
                dLogger.WriteMessageTime("Notification - request body length = [{0}]", LogType.DEBUG, jsonNotRequest.Length);

                var resp = "";
                if (frm.IsHttps)
                {
                    resp = await GetResponseFromHttps(notUrl, jsonNotRequest, dLogger, false);
                }
                else
                {
                    resp = await GetResponseFromHttp(notUrl, jsonNotRequest, dLogger, false);
                }
                if (string.IsNullOrEmpty(resp))
                {
                    return false;
                }
                #region process http response - connect response
                return Task.Factory.StartNew(() =>
                {
                    Android.OS.Process.SetThreadPriority(Android.OS.ThreadPriority.Background);

                    try
                    {
                        return processNotifyResponseFromStr(resp, frm.Description);
                    }
                    catch (Exception ex)
                    {
                        new DroidLogger().WriteMessageTime("Alarm.OnReceive Exception:" + ex.ToString(), LogType.ERROR);
                        return false;
                    }
                }).Result;
                #endregion
            }
            catch (Exception ex)
            {
                dLogger.WriteMessageTime("ERROR:Notification - Error fetching data. Server returned status code: {0}",
                    LogType.ERROR,
                    ex.Message);

                return false;
            }
        }

        /// <summary>
        /// Handles an alive reply for one connection. A reply missing the literal text
        /// "\"responseContent\": {" (including that single space) is treated as terminated: the
        /// firm is removed from ConnectedFirmsInMain and false is returned. Any other reply ends in
        /// a "StillAlive^" broadcast and true, even if deserialising it failed.
        /// </summary>
        private bool processAliveResponseFromStr(string content, string firmDescription)
        {
            dLogger.WriteMessageTime("Alive - response body = [{0}]", LogType.DEBUG, content);

            if (string.IsNullOrEmpty(content))
            {
                dLogger.WriteMessageTime("ERROR:Alive - response body is empty", LogType.ERROR);
                return false;
            }
            KaratStillAlive kAlive = null;

            string result = content;
            if (string.IsNullOrEmpty(result))
            {
                dLogger.WriteMessageTime("ERROR:Still alive is empty", LogType.ERROR);
            }

            if (string.IsNullOrEmpty(result) || result.IndexOf("\"responseContent\": {") <= -1)
            {
                dLogger.WriteMessageTime("ERROR:Client application has been terminated on server", LogType.ERROR);
                lock (KaratCompactClient.SyncRoot)
                {
                    if (KaratCompactClient.Instance.ConnectedFirmsInMain.ContainsKey(firmDescription))
                    {
                        KaratCompactClient.Instance.ConnectedFirmsInMain.Remove(firmDescription);
                        KaratCompactClient.Instance.SaveCurrentState();
                    }
                }
                return false;
            }
            {
                if (result != null)
                {
                    try
                    {
                        kAlive = JsonConvert.DeserializeObject<KaratStillAlive>(result);
                    }
                    catch (Exception ex)
                    {
                        string msg = string.Format("There was a error trying to deserialize stillalive message[{0}] to AppService : [{1}]", result, ex.ToString());
                        dLogger.WriteLineTime(msg, LogType.ERROR); dUtils.ShowMessage("", msg);
                    }
                    if (kAlive != null)
                    {
                        try
                        {
                            //some changes with serverID for current connection ?
                            FirmConnectionItem mIndexItem = KaratCompactClient.Instance.FirmConnectionsList.Where(f => string.Equals(f.Description, firmDescription, StringComparison.Ordinal)).FirstOrDefault();
                            // A changed serverID in the reply replaces the stored one and the
                            // configuration is saved.
                            if (mIndexItem != null && !string.Equals(mIndexItem.ServerID, kAlive.serverID, StringComparison.Ordinal))
                            {
                                mIndexItem.ServerID = kAlive.serverID;
                                //save configuration file with last time of successful connection
                                KaratCompactClient.Instance.SaveConfiguration();
                            }
                            bool refreshToken = false;
                            foreach (var aliveFirm in kAlive.aliveFirms)
                            {
                                if (aliveFirm == null)
                                    continue;

                                //app was terminated by alive request json object
                                if (!string.IsNullOrEmpty(aliveFirm.appId) &&
                                    aliveFirm.responseContent.restartMessage == "terminated" && aliveFirm.responseContent.intervalToRestart == 404)
                                {
                                    lock (KaratCompactClient.SyncRoot)
                                    {
                                        var aliveFItem =
                                            KaratCompactClient.Instance.FirmConnectionsList.Where(
                                                f => f.ApplicationID.Split('!').Contains(aliveFirm.appId))
                                                .FirstOrDefault();
                                        if (aliveFItem != null)
                                        {
                                            aliveFItem.DataReady = false;
                                            aliveFItem.DisconnectTime = DateTime.MinValue;
                                            aliveFItem.ApplicationID = "";
                                            KaratCompactClient.Instance.SaveCurrentState();
                                        }
                                    }
                                }

                                //refresh token by good reason
                                if (string.Equals(aliveFirm.refreshToken.ToLowerInvariant(), "true"))
                                {
                                    refreshToken = true;
                                }

                                // Each alive firm sends "interval|message" to the page's
                                // "RestartScheduled" command on the UI thread; for example
                                // interval 15 with message "x" sends "15|x".
                                int intervalToRestart = aliveFirm.responseContent.intervalToRestart;
                                string restartMessage = aliveFirm.responseContent.restartMessage;
                                MainApplication mainApp = (MainApplication)this.Application;
                                string restartInfo = string.Format(@"{0}|{1}", intervalToRestart.ToString(), restartMessage);
                                mainApp.AppMainActivity.RunOnUiThread(() =>
                                {                                    
                                    mainApp.AppMainActivity.CurrentView.JInterface.runCommandOnJs("RestartScheduled", restartInfo, true);
                                });
                            }
                            bool isRefreshing;
                            // A token refresh is started at most once per ServerID for the process
                            // lifetime; the ID is recorded before DeleteTokenService starts.
                            if (refreshToken && !tokenAlreadyRefreshed.TryGetValue(mIndexItem.ServerID, out isRefreshing))
                            {
                                tokenAlreadyRefreshed[mIndexItem.ServerID] = true;
                                dLogger.WriteLineTime("AppService call regenerating token");
                                Intent updateIntent = new Intent(this, typeof(DeleteTokenService));
                                this.StartService(updateIntent);
                                dLogger.WriteLineTime("AppService regenerating token finished");
                            }
                        }
                        catch (Exception ex)
                        {
                            dLogger.WriteLineTime("There was an error trying to process message[{0}] in AppService : [{1}]", LogType.ERROR, result, ex.ToString());
                        }
                    }
                }
                SendBroadcast(string.Format("StillAlive^{0}", result));
            }
            return true;
        }

        /// <summary>
        /// A reply is "status" or "status|serverID", and true only when status equals "ok" ignoring
        /// case. Example: "OK|S7" stores S7 as ServerID if it differs and returns true; "ok|a|b"
        /// has three parts, so the ServerID is not touched but the result is still true.
        /// </summary>
        private bool processNotifyResponseFromStr(string content, string firmDescription)
        {
            dLogger.WriteMessageTime("Notification - response body = [{0}]", LogType.DEBUG, content);

            if (string.IsNullOrEmpty(content))
            {
                dLogger.WriteMessageTime("ERROR:Notification - response body is empty", LogType.ERROR);
                return false;
            }
            string resultContent = "";
            var parts = content.Split('|', StringSplitOptions.None);
            if (parts.Length == 2)
            {
                FirmConnectionItem mIndexItem = KaratCompactClient.Instance.FirmConnectionsList.Where(f => string.Equals(f.Description, firmDescription, StringComparison.Ordinal)).FirstOrDefault();
                if (mIndexItem != null && !string.Equals(mIndexItem.ServerID, parts[1], StringComparison.Ordinal))
                {
                    mIndexItem.ServerID = parts[1];
                    //save configuration file with last time of successful connection
                    KaratCompactClient.Instance.SaveConfiguration();
                }

                resultContent = parts[0];
            }
            else
            {
                resultContent = parts[0];
            }
            return string.Equals(resultContent, "ok", StringComparison.OrdinalIgnoreCase) ? true : false;
        }

        /// <summary>
        /// Permits all StrictMode operations on the calling thread, then runs a blocking HTTPS POST
        /// on a task with a 10000 ms connect and 20000 ms read timeout and "Connection: close".
        /// Enabling output makes the connection send a POST. Any exception is logged and gives "".
        /// </summary>
        public async Task<string> GetResponseFromHttps(string sUrl, string jsonNotRequest, DroidLogger dLogger, bool fromAlive, bool ignoreSSLError = true)
        {
            StrictMode.SetThreadPolicy(new StrictMode.ThreadPolicy.Builder().PermitAll().Build());
            return await Task.Factory.StartNew<string>(() =>
            {
                string resp = "";

                HttpsURLConnection connection = null;
                BufferedWriter writer = null;
                BufferedReader br = null;
                URL url = null;
                try
                {
                    url = new URL(sUrl);
                    connection = (HttpsURLConnection)url.OpenConnection();

                    connection.ConnectTimeout = 10000;
                    connection.ReadTimeout = 20000;
                    connection.DoInput = true;
                    connection.DoOutput = true;
                    connection.SetRequestProperty("Connection", "close");
                    connection.SetRequestProperty("User-Agent", "Karat App/" + wrapperVer);
                    connection.Connect();

                    System.IO.Stream writtingStream = new System.IO.BufferedStream(connection.OutputStream);
                    writer = new Java.IO.BufferedWriter(new Java.IO.OutputStreamWriter(writtingStream, "UTF-8"));
                    // The body is written as UTF-8 and the buffered stream closed before reading,
                    // which completes the request body.
                    writer.Write(jsonNotRequest);
                    writer.Flush();
                    writtingStream.Close();

                    br = new Java.IO.BufferedReader(new Java.IO.InputStreamReader(connection.InputStream));

                    string line = "";
                    StringBuilder toReturn = new StringBuilder();
                    // ReadLine drops line terminators, so a multi-line reply comes back joined
                    // into a single line.
                    while ((line = br.ReadLine()) != null)
                    {
                        toReturn.Append(line);
                    }
                    resp = toReturn.ToString();

                }
                catch (Java.Net.MalformedURLException mURLExc)
                {
                    dLogger.WriteMessageTime("ERROR MalformedURLException:  -  {0}", LogType.ERROR, mURLExc.ToString());
                    return "";
                }
                catch (Java.Net.ProtocolException pExc)
                {
                    dLogger.WriteMessageTime("ERROR ProtocolException:  -  {0}", LogType.ERROR, pExc.ToString());
                    return "";
                }
                catch (Java.IO.IOException ioExc)
                {
                    if (ioExc != null) dLogger.WriteMessageTime("ERROR Java.IO.IOException:  -  {0}", LogType.ERROR, ioExc.ToString());
                    return "";
                }
                catch (Exception exc)
                {
                    dLogger.WriteMessageTime("ERROR GetResponseFromHttp:  -  {0}", LogType.ERROR, exc.ToString());
                    return "";
                }
                finally
                {
                    if (br != null)
                    {
                        br.Close();
                        br.Dispose();
                        br = null;
                    }
                    if (writer != null)
                    {
                        writer.Close();
                        writer.Dispose();
                        writer = null;
                    }
                    if (connection != null)
                    {
                        connection.Disconnect();
                        connection.Dispose();
                        connection = null;
                    }
                    if (url != null)
                    {
                        url.Dispose();
                        url = null;
                    }

                }
                return resp;
            });
        }

        /// <summary>
        /// Plain-HTTP version with "Connection: Keep-Alive" and an awaited connect; it returns ""
        /// when the output or input stream cannot be written or read, and every error is logged
        /// tagged "Alive" or "Notification" according to fromAlive.
        /// </summary>
        public async Task<string> GetResponseFromHttp(string sUrl, string jsonNotRequest, DroidLogger dLogger, bool fromAlive)
        {
            URL url = null;
            HttpURLConnection connection = null;
            BufferedWriter writer = null;
            BufferedReader br = null;
            try
            {
                url = new URL(sUrl);
                connection = (HttpURLConnection)url.OpenConnection();
                connection.SetRequestProperty("User-Agent", "Karat App/" + wrapperVer);
                connection.ConnectTimeout = 10000;
                connection.ReadTimeout = 20000;
                connection.DoInput = true;
                connection.DoOutput = true;
                //like android app html view 
                connection.SetRequestProperty("Connection", "Keep-Alive");
                await connection.ConnectAsync();

                if (connection.OutputStream != null && connection.OutputStream.CanWrite)
                {
                    System.IO.Stream writtingStream = new System.IO.BufferedStream(connection.OutputStream);
                    writer = new Java.IO.BufferedWriter(new Java.IO.OutputStreamWriter(writtingStream, "UTF-8"));

                    writer.Write(jsonNotRequest);
                    writer.Flush();
                    writer.Close();
                    writtingStream.Close();

                    if (connection.InputStream != null && connection.InputStream.CanRead)
                    {
                        br = new Java.IO.BufferedReader(new Java.IO.InputStreamReader(connection.InputStream));

                        string line = "";
                        StringBuilder toReturn = new StringBuilder();
                        while ((line = br.ReadLine()) != null)
                        {
                            toReturn.Append(line);
                        }
                        br.Close();
                        return toReturn.ToString();
                    }
                    return "";
                }
                return "";
            }
            catch (Java.Net.MalformedURLException mURLExc)
            {
                dLogger.WriteMessageTime("ERROR MalformedURLException:[{0}] url [{1}]-  {2}", LogType.ERROR, fromAlive ? "Alive" : "Notification", sUrl, mURLExc.ToString());
                return "";
            }
            catch (Java.Net.ProtocolException pExc)
            {
                dLogger.WriteMessageTime("ERROR ProtocolException:[{0}] url [{1}]-  {2}", LogType.ERROR, fromAlive ? "Alive" : "Notification", sUrl, pExc.ToString());
                return "";
            }
            catch (Java.IO.IOException ioExc)
            {
                dLogger.WriteMessageTime("Java.IO.IOException[{0}] url [{1}]-  {2}", LogType.ERROR, fromAlive ? "Alive" : "Notification", sUrl, ioExc.ToString());
                return "";
            }
            catch (Exception exc)
            {
                dLogger.WriteMessageTime("ERROR GetResponseFromHttp:[{0}] url [{1}]-  {2}", LogType.ERROR, fromAlive ? "Alive" : "Notification", sUrl, exc.ToString());
                return "";
            }
            finally
            {
                if (br != null)
                {
                    br.Close();
                    br.Dispose();
                    br = null;
                }
                if (writer != null)
                {
                    writer.Close();
                    writer.Dispose();
                    writer = null;
                }
                if (connection != null)
                {
                    connection.Disconnect();
                    connection.Dispose();
                    connection = null;
                }
                if (url != null)
                {
                    url.Dispose();
                    url = null;
                }
            }
        }

        //service send broadcast to activity with information about still alive response
        private void SendBroadcast(string msg)
        {
            // Local broadcast with action "FromServiceMessage"; only receivers registered with
            // LocalBroadcastManager in this process get it.
            Intent intent = new Intent("FromServiceMessage");
            intent.PutExtra(PARAM_OUT_MSG, msg);
            LocalBroadcastManager.GetInstance(this).SendBroadcast(intent);
        }

        /// <summary>
        /// True when any running task's base activity class name equals the given class's canonical
        /// name, compared ignoring case.
        /// </summary>
        private bool isActivityRunning(Java.Lang.Class activityClass)
        {

            ActivityManager activityManager = (ActivityManager)this.ApplicationContext.GetSystemService(Context.ActivityService);
            ActivityManager.MemoryInfo mi = new ActivityManager.MemoryInfo();
            activityManager.GetMemoryInfo(mi);

            foreach (ActivityManager.RunningTaskInfo task in activityManager.GetRunningTasks(Int32.MaxValue))
            {
                if (string.Equals(activityClass.CanonicalName, task.BaseActivity.ClassName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
    }
}
