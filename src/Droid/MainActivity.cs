/*
 * Hosts the WebViews of opened connections, one per connection Description, and switches between
 * them as intents arrive. OpenFromIntent picks a connection from the intent or from the client's
 * showing position. ShowConnection creates and loads a connection's view only once, and
 * CloseConnection destroys it, clears its flags and logs its application ids off in the
 * background. Each lifecycle step updates State and reports the state and the open pages to
 * AppService through SendActiveFirms. Scanner broadcasts, keyboard-wedge keys and child-activity
 * results are forwarded to the visible page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.LocalBroadcastManager.Content;
using Plugin.SimpleAudioPlayer;

namespace ZendaLia.Droid
{
    /// <summary>
    /// Shows the web page of a connection. Every opened connection keeps its page view while the
    /// activity lives; the intent's "FirmIndex" (list position) or "NotifyFirmIndex" (connection
    /// index) picks the one on screen, and CurrentShowingPosition -3 closes CurrentFirmConnection.
    /// </summary>
    [Activity(Name = "ZendaLia.Droid.MainActivity", Label = "@string/app_name", Icon = "@drawable/IconKarat", ConfigurationChanges = (ConfigChanges.Orientation | ConfigChanges.ScreenSize))]
    public class MainActivity : AppCompatActivity
    {
        public const int FILE_EDIT_RESULT = 101;
        public const int FILE_VIEW_RESULT = 102;
        internal const int PASSWORD_RESULT = 103;
        internal const int SCAN_RESULT = 104;

        /// <summary>
        /// Static, so InitialParentActivity can set it before any instance exists. It outlives
        /// single instances and defaults to Splash.
        /// </summary>
        static ParentActivityForMain parentActivity = ParentActivityForMain.Splash;
        /// <summary>
        /// Created on the first beep and then reused for the life of the process.
        /// </summary>
        static Beep beep;

        /// <summary>
        /// Keyed by Description, so connections with equal Descriptions share one view, and a null
        /// Description is stored under "".
        /// </summary>
        readonly Dictionary<string, WebViewKarat> views = new Dictionary<string, WebViewKarat>();
        /// <summary>
        /// Kept so OnDestroy can unregister every system receiver registered in OnCreate.
        /// </summary>
        readonly List<BroadcastReceiver> scanReceivers = new List<BroadcastReceiver>();
        ServiceToActReceiver serviceReceiver;
        DroidLogger dLogger;

        public ActivityState State { get; private set; }
        public WebViewKarat CurrentView { get; private set; }
        public string CurrentUrl { get; private set; }
        public Context OriginalContext { get; private set; }
        public string StrBlobUrlDownload { get; set; }
        public string LastEditedFilePath { get; set; }
        public string LastEditedFileChecksum { get; set; }

        /// <summary>
        /// The screen that opened the page; back returns to it.
        /// </summary>
        public static void InitialParentActivity(ParentActivityForMain parent)
        {
            parentActivity = parent;
        }

        protected override void AttachBaseContext(Context @base)
        {
            OriginalContext = @base;
            // Same initialisation as LoginActivity, so the client exists whichever activity the
            // process starts in. It must precede base.AttachBaseContext, because the wrapper needs
            // the stored locale.
            if (KaratCompactClient.Instance == null)
            {
                KaratCompactClient.KaratCompactClientInitial(new DroidCompactHardware(@base), new DroidFilePortable(), new DroidUtils(@base),
                        new DroidLogger(), new DroidSymmetric(Symmetric.Provider.DES));
            }
            base.AttachBaseContext(DroidContextWrapper.Wrap(@base, KaratCompactClient.Instance.StrLocale));
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            State = ActivityState.Created;
            dLogger = new DroidLogger();

            serviceReceiver = new ServiceToActReceiver { MActivity = this };
            // AppService's answers come through the local broadcast manager, so this receiver is
            // unregistered separately from the scanner receivers.
            LocalBroadcastManager.GetInstance(this).RegisterReceiver(serviceReceiver, new IntentFilter("FromServiceMessage"));
            RegisterScanReceiver(new ScanReceiverZebra(this), ScanConstZebra.activity_intent_filter_action);
            RegisterScanReceiver(new ScanReceiverHoneywell(this), ScanConstHoney.ACTION_BARCODE_DATA);
            RegisterScanReceiver(new ScanReceiverAlps(this), ScanConstAlps.BARCODEPORT_WRITEDATA_ACTION, ScanConstAlps.BARCODEPORT_RECEIVEDDATA_ACTION);
            RegisterScanReceiver(new ScanReceiverPointMob(this), ScanConstPM.INTENT_EVENT, ScanConstPM.INTENT_USERMSG);
            RegisterScanReceiver(new ScanReceiverSupoin(this), ScanConstSupoin.INTENT_EVENT);
            RegisterScanReceiver(new UsbDeviceDetachedReceiver(this), "android.hardware.usb.action.USB_DEVICE_DETACHED");

            OpenFromIntent(Intent);
        }

        void RegisterScanReceiver(BroadcastReceiver receiver, params string[] actions)
        {
            // The first action seeds the filter and the rest are added to it, so every call must
            // pass at least one action.
            IntentFilter filter = new IntentFilter(actions[0]);
            foreach (string action in actions.Skip(1))
                filter.AddAction(action);
            // From Android 13 on, a runtime receiver declares whether it is exported. The scanner
            // broadcasts come from outside this app, so these receivers are exported.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu)
                RegisterReceiver(receiver, filter, ReceiverFlags.Exported);
            else
                RegisterReceiver(receiver, filter);
            scanReceivers.Add(receiver);
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            // Intent is replaced so that later reads of Intent see the new extras instead of the
            // ones that created the activity.
            Intent = intent;
            OpenFromIntent(intent);
        }

        void OpenFromIntent(Intent intent)
        {
            FirmConnectionItem fci = null;
            bool close = false;
            lock (KaratCompactClient.SyncRoot)
            {
                var kcc = KaratCompactClient.Instance;
                var list = kcc.FirmConnectionsList ?? new List<FirmConnectionItem>();
                int i;
                // The checks run in a fixed order. NotifyFirmIndex is matched against a
                // connection's Index, and FirmIndex is a list position checked against the bounds.
                // After those, showing position -3 closes the current connection, and any other
                // valid position reopens that entry. For example, FirmIndex "1" with three entries
                // shows list[1], while "5" falls through to the showing position.
                if (int.TryParse(intent?.GetStringExtra("NotifyFirmIndex"), out i))
                    fci = list.FirstOrDefault(f => f.Index == i);
                else if (int.TryParse(intent?.GetStringExtra("FirmIndex"), out i) && i >= 0 && i < list.Count)
                    fci = list[i];
                else if (kcc.CurrentShowingPosition == -3)
                {
                    fci = kcc.CurrentFirmConnection;
                    close = true;
                }
                else if (kcc.CurrentShowingPosition >= 0 && kcc.CurrentShowingPosition < list.Count)
                    fci = list[kcc.CurrentShowingPosition];
            }
            // When no connection is found, CloseConnection returns at once and the user is only
            // sent back.
            if (close || fci == null)
            {
                CloseConnection(fci);
                GoBack();
            }
            else
                ShowConnection(fci);
        }

        void ShowConnection(FirmConnectionItem fci)
        {
            string url = fci.GetUrlString();
            WebViewKarat view;
            // A view is created and loaded only on the first show; later shows reuse it without
            // reloading, so the page keeps its state.
            if (!views.TryGetValue(fci.Description ?? "", out view))
            {
                view = new WebViewKarat(this, fci, this);
                MessageBox.DlgCreated = false;
                view.SetWebViewClient(new PageClient { MainActivity = this, FirmConnection = fci });
                views[fci.Description ?? ""] = view;
                // The flags are set before the load starts, and PageClient's OnPageLoaded sets
                // DataReady once the page has finished.
                lock (KaratCompactClient.SyncRoot)
                {
                    fci.IsConnected = true;
                    fci.DataReady = false;
                    fci.FirstStartTime = DateTime.Now;
                }
                view.LoadUrl(url);
                RefreshConnectionLists();
            }
            CurrentView = view;
            CurrentUrl = url;
            // Only the visible view is swapped; hidden views stay alive in the dictionary until
            // they are closed or the activity is destroyed.
            SetContentView(view);
        }

        /// <summary>
        /// Ends the connection's page and its server sessions.
        /// </summary>
        void CloseConnection(FirmConnectionItem fci)
        {
            if (fci == null)
                return;
            WebViewKarat view;
            if (views.TryGetValue(fci.Description ?? "", out view))
            {
                // The view leaves the dictionary, and CurrentView if it was shown there, before it
                // is destroyed, so later calls never reach a destroyed view.
                views.Remove(fci.Description ?? "");
                if (view == CurrentView)
                    CurrentView = null;
                view.Destroy();
            }
            string appIds;
            lock (KaratCompactClient.SyncRoot)
            {
                var kcc = KaratCompactClient.Instance;
                // The ids are copied before ApplicationID is cleared, because the logoff below
                // runs after the lock is released.
                appIds = fci.ApplicationID ?? "";
                fci.ApplicationID = "";
                fci.IsConnected = false;
                fci.DataReady = false;
                fci.DisconnectTime = DateTime.MinValue;
                kcc.ConnectedFirmsInMain?.Remove(fci.Description ?? "");
                // -3 was the close request, and resetting it to -1 keeps the next OpenFromIntent
                // from closing again.
                if (kcc.CurrentShowingPosition == -3)
                    kcc.CurrentShowingPosition = -1;
                kcc.CurrentFirmConnection = null;
                kcc.SaveConfiguration();
                kcc.SaveCurrentState();
            }
            // Each id gets its own request; for example, ids "A!B" call the connection URL with
            // logof/A and then logof/B, and empty pieces are skipped.
            string logofUrl = fci.GetUrlString() + "logof/";
            var dUtils = new DroidUtils(this);
            Task.Run(() =>
            {
                foreach (string appId in appIds.Split(new[] { '!' }, StringSplitOptions.RemoveEmptyEntries))
                    dUtils.GetResponseFromHttpLogOf(logofUrl + appId, dLogger);
            });
            // Runs after the view is removed, so AppService no longer lists this connection.
            SendActiveFirms();
            RefreshConnectionLists();
        }

        // The connection lists redraw their rows (status) on this broadcast.
        void RefreshConnectionLists()
        {
            LocalBroadcastManager.GetInstance(this).SendBroadcast(new Intent("REFRESH_MESSAGES_COUNT"));
        }

        internal void OnPageLoaded(FirmConnectionItem fci)
        {
            lock (KaratCompactClient.SyncRoot)
            {
                fci.DataReady = true;
                fci.DisconnectTime = DateTime.MinValue;
            }
            SendActiveFirms();
        }

        /// <summary>
        /// Tells AppService the window state and the open connections:
        /// "state;Description(appId)^firmId^password^user^index^webviewstate^doNotify|...".
        /// </summary>
        public void SendActiveFirms()
        {
            var firms = new List<string>();
            lock (KaratCompactClient.SyncRoot)
            {
                foreach (WebViewKarat view in views.Values)
                {
                    FirmConnectionItem f = view.FirmItem;
                    // Only the last reported application id is sent; for example, "A!B" sends B,
                    // and with no id the entry reads Description().
                    string appId = (f.ApplicationID ?? "").Split('!').Last();
                    string pass = NotificationRequestItemFirm.CryptingPassByServerVersion(f.UserPass, new DroidSymmetric(Symmetric.Provider.DES), f.ASNETServerVersion);
                    // When the password encoded for the server version is empty or just the
                    // prefix, the stored password is sent unchanged.
                    if (string.IsNullOrEmpty(pass) || pass == "crypted:")
                        pass = f.UserPass;
                    // Fields are joined with '^' and connections with '|'; for example,
                    // "Resumed;Shop(B)^F7^crypted:...^user1^2^Visible^true".
                    firms.Add(string.Join("^", f.Description + "(" + appId + ")", f.FirmID, pass, f.UserName, f.Index.ToString(),
                        view == CurrentView ? "Visible" : "Hidden", f.DoNotify.ToString().ToLowerInvariant()));
                }
            }
            string msg = State.ToString() + ";" + string.Join("|", firms);
            // While the service has a live receiver, the message goes out as a local broadcast.
            // Otherwise AppService is started with it through a wakeful intent.
            if (KaratCompactClient.Instance.ServiceReceiver != null)
            {
                Intent intent = new Intent("ToServiceMessage");
                intent.PutExtra(AppService.PARAM_IN_MSG, msg);
                LocalBroadcastManager.GetInstance(this).SendBroadcast(intent);
            }
            else
            {
                Intent intent = new Intent(this, typeof(AppService));
                intent.PutExtra(AppService.PARAM_IN_MSG, msg);
                WakefulIntentService.sendWakefulWork(this, intent);
            }
        }

        /// <summary>
        /// The service's still-alive answer (JSON, "" when the server did not answer) to every page.
        /// </summary>
        public void SendStillAliveToWebView(string json)
        {
            foreach (WebViewKarat view in views.Values)
                view.JInterface?.runCommandOnJs("StillAlive", string.IsNullOrEmpty(json) ? "" : json, string.IsNullOrEmpty(json));
        }

        public void ShowTestMessage(string msg)
        {
            Toast.MakeText(this, msg, ToastLength.Long).Show();
        }

        /// <summary>
        /// A code from a hardware scanner's broadcast.
        /// </summary>
        public void SetScannResult(string symbology, string barcode)
        {
            if (KaratCompactClient.Instance.IsBeepOn)
            {
                if (beep == null)
                    beep = new Beep(CrossSimpleAudioPlayer.Current);
                beep.BeepAsync();
            }
            // The page receives "symbology|barcode|hwScanner" as one string. Without a visible
            // page, the code is dropped after the beep.
            CurrentView?.JInterface?.runCommandOnJs("hardwareBarReaderResult", string.Format("{0}|{1}|{2}", symbology, barcode, "hwScanner"), true);
        }

        /// <summary>
        /// Leaves a page whose certificate was refused and closes its connection.
        /// </summary>
        public void RedirectToSelectConnection()
        {
            if (CurrentView != null)
                CloseConnection(CurrentView.FirmItem);
            GoBack();
        }

        /// <summary>
        /// Back to the screen that opened the page, by default the connection list (the settings
        /// when there is no connection). The pages stay open unless there is none.
        /// </summary>
        [Obsolete]
        public override void OnBackPressed()
        {
            GoBack();
        }

        void GoBack()
        {
            // The AdminList parent returns to WebSettingsLight. Any other parent returns to the
            // connection list, or to WebSettings when there are no connections.
            Type target = parentActivity == ParentActivityForMain.AdminList ? typeof(WebSettingsLight) : typeof(UserConnectionList);
            if (parentActivity != ParentActivityForMain.AdminList)
            {
                lock (KaratCompactClient.SyncRoot)
                {
                    if (KaratCompactClient.Instance.FirmConnectionsList == null || !KaratCompactClient.Instance.FirmConnectionsList.Any())
                        target = typeof(WebSettings);
                }
            }
            Intent intent = new Intent(this, target);
            // ReorderToFront brings an existing instance of the target forward instead of stacking
            // a new one.
            intent.SetFlags(ActivityFlags.ReorderToFront);
            StartActivity(intent);
            // While pages are open, this activity stays in the back stack so their views survive;
            // it finishes only when none remain.
            if (views.Count == 0)
                Finish();
        }

        /// <summary>
        /// Keys of a keyboard-wedge scanner go to the page as one code once the page has registered
        /// a scanner driver; the driver's timeout ends the code (a trailing Enter is dropped).
        /// </summary>
        public override bool DispatchKeyEvent(KeyEvent e)
        {
            WebViewKarat view = CurrentView;
            // Keys pass through normally until the page has registered a scanner, and Back always
            // passes through.
            if (view == null || view.BarCodeScanners.Count == 0 || e.KeyCode == Keycode.Back)
                return base.DispatchKeyEvent(e);
            // Key-up and other actions are consumed, so the page never sees the wedge keys
            // themselves.
            if (e.Action != KeyEventActions.Down)
                return true;
            lock (view.lockObject)
            {
                // Enter and non-printing keys are swallowed. The first printing key selects the
                // first registered driver if none is selected, and starts that driver's timer
                // before characters are collected.
                if (e.KeyCode != Keycode.Enter && e.UnicodeChar != 0)
                {
                    if (view.SelectedDriver == null)
                        view.SelectedDriver = view.BarCodeScanners.Values.First();
                    if (view.PostfixWaitingTimer == null)
                        view.InicializeBarCodeTimer(view.SelectedDriver);
                    view.CurrentCodeSeq.Add((char)e.UnicodeChar);
                }
            }
            return true;
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Results that arrive while no page is visible are dropped.
            if (CurrentView == null)
                return;
            if (requestCode == SCAN_RESULT && resultCode == Result.Ok)
            {
                CurrentView.JInterface.runCommandOnJs("scanResult", data.GetStringExtra(QrActivity.SCAN_RESULT), true);
            }
            else if (requestCode == PASSWORD_RESULT && resultCode == Result.Ok && data?.GetStringExtra("verified") == "true")
            {
                lock (KaratCompactClient.SyncRoot)
                {
                    // The returned password is decoded before storing, and the page is then
                    // reloaded so it logs in with the new password.
                    CurrentView.FirmItem.UserPass = new DroidSymmetric(Symmetric.Provider.DES).Decode(data.GetStringExtra("userpass"));
                    KaratCompactClient.Instance.SaveConfiguration();
                }
                CurrentView.LoadUrl(CurrentUrl);
            }
            else if (requestCode == FILE_EDIT_RESULT && File.Exists(LastEditedFilePath) && CacheFiles.CalculateMD5(LastEditedFilePath) != LastEditedFileChecksum)
            {
                // The checksum taken before the edit is compared, so the page is told only when
                // the content really changed. Storing the new checksum keeps an unchanged second
                // result from notifying again.
                LastEditedFileChecksum = CacheFiles.CalculateMD5(LastEditedFilePath);
                CurrentView.JInterface.runCommandOnJs("fileEdited", Path.GetFileName(LastEditedFilePath), true);
            }
        }

        protected override void OnStart()
        {
            base.OnStart();
            State = ActivityState.Started;
        }

        protected override void OnResume()
        {
            base.OnResume();
            State = ActivityState.Resumed;
            KaratCompactClient.KaratCompactClientReadStateOnly();
            // Resuming and stopping both report to AppService, so it knows whether a page is
            // currently visible.
            SendActiveFirms();
        }

        protected override void OnPause()
        {
            base.OnPause();
            State = ActivityState.Paused;
        }

        protected override void OnStop()
        {
            base.OnStop();
            State = ActivityState.Stopped;
            SendActiveFirms();
        }

        protected override void OnDestroy()
        {
            // Connections whose data was loaded record their disconnect time before their flags
            // are cleared, and the state is saved once for all of them.
            State = ActivityState.Destroyed;
            LocalBroadcastManager.GetInstance(this).UnregisterReceiver(serviceReceiver);
            foreach (BroadcastReceiver receiver in scanReceivers)
                UnregisterReceiver(receiver);
            lock (KaratCompactClient.SyncRoot)
            {
                foreach (WebViewKarat view in views.Values)
                {
                    FirmConnectionItem f = view.FirmItem;
                    if (f.DataReady)
                        f.DisconnectTime = DateTime.Now;
                    f.IsConnected = false;
                    f.DataReady = false;
                    view.Destroy();
                }
                KaratCompactClient.Instance.SaveCurrentState();
            }
            views.Clear();
            CurrentView = null;
            base.OnDestroy();
        }

        /// <summary>
        /// Reports the finished page load to the activity.
        /// </summary>
        class PageClient : KaratClientApplication
        {
            public override void OnPageFinished(WebView view, string url)
            {
                base.OnPageFinished(view, url);
                // MainActivity here is the PageClient member set in ShowConnection; OnPageLoaded
                // marks the connection ready and reports the open pages to AppService.
                MainActivity.OnPageLoaded(FirmConnection);
            }
        }
    }
}
