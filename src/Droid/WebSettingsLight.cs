/*
 * Shows the saved server connections as a list and lets the user add, edit, open, switch to or
 * delete them. The connection list is the same List object that the KaratCompactClient singleton
 * holds, so the adapter, this activity and the client all see each change. Every read or write of
 * that list is wrapped in a lock on KaratCompactClient.SyncRoot. Opening a disconnected entry
 * probes the main and backup hosts in parallel and then starts MainActivity with whichever address
 * gave a proper reply. Deleting an entry clears its notification counts, updates the launcher
 * badge, renumbers and saves the list, and re-registers the remaining servers with AppService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.LocalBroadcastManager.Content;
using Google.Android.Material.FloatingActionButton;
using XamarinShortcutBadger;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;
using AlertDialog = Android.App.AlertDialog;


namespace ZendaLia.Droid
{
    /// <summary>
    /// Because ConfigurationChanges lists Orientation and ScreenSize, Android does not recreate the
    /// activity on rotation. OnConfigurationChanged receives the change instead and restarts the
    /// activity itself.
    /// </summary>
    [Activity(Label = "@string/connectionsListTitle", Icon = "@drawable/IconKarat", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class WebSettingsLight : AppCompatActivity
    {
        /// <summary>
        /// These are intent extra keys read in OnCreate. Another screen can ask this one to remove
        /// the connection at FirmIndex, and IsConnectionValid chooses between the confirmed delete
        /// path and the silent one.
        /// </summary>
        public static String PARAM_REMOVE_CONNECTION = "RemoveItem";
        public static String PARAM_REMOVE_CONNECTION_INDEX = "FirmIndex";
        public static String PARAM_REMOVE_CONNECTION_ISVALID = "IsConnectionValid";
        /// <summary>
        /// These intent extra keys make OnCreate show the warning dialog with the given text once
        /// the list has been built.
        /// </summary>
        public static String PARAM_SHOW_CONNECTION_ERROR = "ShowAlertConnection";
        public static String PARAM_SHOW_CONNECTION_ERROR_TEXT = "ShowAlertConnectionText";
        /// <summary>
        /// After OnCreate this is the very list object from
        /// KaratCompactClient.Instance.FirmConnectionsList, unless that was null and a fresh list
        /// was made. Adding to or removing from it here changes the client's list as well.
        /// </summary>
        List<FirmConnectionItem> data;
        FirmConnectionsAdapterLight adapter;
        ListView listView;
        FrameLayout mainFrame;
        TextView emptyText;
        DroidUtils dUtils;
        DroidLogger dLoger;
        DroidSymmetric dSymmetric;

        /// <summary>
        /// Static, so it keeps the last seen orientation across activity instances.
        /// OnConfigurationChanged compares against it to decide whether to restart.
        /// </summary>
        static Android.Content.Res.Orientation prevOrient = Android.Content.Res.Orientation.Undefined;
        /// <summary>
        /// Holds the window width in dp and is recomputed on every global layout pass.
        /// </summary>
        int lvWidth;
        /// <summary>
        /// True when at least one connection reported IsConnected while OnCreate ran.
        /// </summary>
        bool connected;
        /// <summary>
        /// Public static flag read by OnBackPressed to choose the screen to return to. It is reset
        /// to false once that choice has been used.
        /// </summary>
        public static bool FromUserList = false;
        /// <summary>
        /// Receiver that is handed the adapter so message-count refresh broadcasts can reach the
        /// list. It is created at most once per activity instance.
        /// </summary>
        private MessagesCountRefreshReceiver mMessageReceiver;
        public WebSettings ParentWbeSettings;

        /// <summary>
        /// Runs before OnCreate. The client singleton must exist at this point because its
        /// StrLocale is needed to wrap the base context, which decides the locale used for this
        /// activity's resources. So the helpers are built from the raw base context, and the client
        /// is initialized here if it is still null.
        /// </summary>
        protected override void AttachBaseContext (Context @base)
        {
            this.dUtils = new DroidUtils (@base);
            this.dLoger = new DroidLogger ();
            // Built here because the client initializer below takes it as an argument. OnCreate
            // reuses this instance and does not rebuild it.
            this.dSymmetric = new DroidSymmetric (Symmetric.Provider.DES);

            if (KaratCompactClient.Instance == null)
            {
                KaratCompactClient.KaratCompactClientInitial (new DroidCompactHardware (@base), new DroidFilePortable (), this.dUtils, this.dLoger, this.dSymmetric);
            }

            base.AttachBaseContext (DroidContextWrapper.Wrap (@base, KaratCompactClient.Instance.StrLocale));
        }

        protected override void OnCreate (Bundle savedInstanceState)
        {
            base.OnCreate (savedInstanceState);
            // Replaces the helper built in AttachBaseContext with one bound to the activity itself
            // rather than the bare base context.
            dUtils = new DroidUtils (this);

            // 20.01.2025 - keep app in recent apps list
            var activityManager = (ActivityManager)this.GetSystemService (Android.Content.Context.ActivityService);
            if (activityManager != null) {
                // Calling SetExcludeFromRecents(false) on the first app task keeps this task
                // listed on the recent apps screen. Any exception is only logged, so setting up
                // the screen continues.
                try {
                    var activityTasks = activityManager.AppTasks;

                    if (activityTasks != null && activityTasks.Count > 0) {
                        activityTasks.ElementAt (0).SetExcludeFromRecents (false); // true - exclude activity from recent apps list during recent app activity
                    }
                }
                catch (Exception ex) {
                    var logger = new DroidLogger ();
                    logger.WriteMessageTime ("method OnCreate-> ActivityManager in WebSettingsLight generate exception:" + ex.ToString (), LogType.ERROR);
                }
                SetContentView (Resource.Layout.connectionslistlayoutlight);
                // The toolbar from the layout becomes the support action bar with the up arrow
                // shown. A tap on that arrow arrives in OnOptionsItemSelected as
                // Android.Resource.Id.Home.
                Toolbar webSettingsToolbar = (Toolbar)FindViewById (Resource.Id.myToolbarLight);
                webSettingsToolbar.SetTitle (Resource.String.connectionsListTitle);
                webSettingsToolbar.SetTitleTextColor (Android.Graphics.Color.ParseColor ("#ecf5fe"));
                this.SetSupportActionBar (webSettingsToolbar);

                if (SupportActionBar != null) {
                    SupportActionBar.SetDisplayHomeAsUpEnabled (true);
                    SupportActionBar.SetDisplayShowHomeEnabled (true);
                }

                DroidCompactHardware hardware = new DroidCompactHardware (this);

                // Repeats the lazy client initialization so that the code below can dereference
                // KaratCompactClient.Instance.
                if (KaratCompactClient.Instance == null) {
                    KaratCompactClient.KaratCompactClientInitial (hardware, new DroidFilePortable (), this.dUtils, this.dLoger, this.dSymmetric);
                }

                var fab = FindViewById<FloatingActionButton> (Resource.Id.fab);
                fab.Click += Fab_Click;
                var inflater = (LayoutInflater)this.GetSystemService (Context.LayoutInflaterService);
                listView = FindViewById<ListView> (Resource.Id.listview);
                mainFrame = FindViewById<FrameLayout> (Resource.Id.mainFrame);
                emptyText = FindViewById<TextView> (Resource.Id.text);
                // GlobalLayout fires after every layout pass of the main frame, so lvWidth is
                // recomputed each time the layout changes.
                mainFrame.ViewTreeObserver.GlobalLayout += ViewTreeObserver_GlobalLayout;

                prevOrient = Resources.Configuration.Orientation;
                connected = false;
                // connected ends up true when any item has IsConnected. With a null or empty list
                // it stays false.
                lock (KaratCompactClient.SyncRoot) {
                    if (KaratCompactClient.Instance.FirmConnectionsList != null && KaratCompactClient.Instance.FirmConnectionsList.Count > 0) {
                        this.connected = KaratCompactClient.Instance.FirmConnectionsList.Where (f => f.IsConnected).Any ();
                    }
                }
                if (KaratCompactClient.Instance != null) {
                    lock (KaratCompactClient.SyncRoot) {
                        // This takes the client's list reference, not a copy. If it is null, a new
                        // empty list is used locally, and it is only handed back to the client
                        // later by Fab_Click or saveSettings.
                        this.data = KaratCompactClient.Instance.FirmConnectionsList;
                        if (this.data == null) {
                            this.data = new List<FirmConnectionItem> ();
                        }
                        // With no connections at all, every stored notification count is cleared,
                        // the state is saved and the launcher badge is set to 0. ShortcutBadger
                        // exceptions are logged and swallowed, and a failure of the logger itself
                        // is ignored too.
                        if (data.Count == 0) {
                            // Taking SyncRoot again here is allowed because C# lock uses Monitor,
                            // which is reentrant for the thread that already holds it.
                            lock (KaratCompactClient.SyncRoot) {
                                KaratCompactClient.Instance.NotificationsCount.Clear ();
                                KaratCompactClient.Instance.SaveCurrentState ();
                            }
                            try {
                                ShortcutBadger.ApplyCount (this, 0);
                            }
                            catch (Exception ex) {
                                try {
                                    DroidLogger logger = new DroidLogger ();
                                    logger.WriteMessageTime (ex.Message, LogType.ERROR);
                                }
                                catch {
                                }
                            }
                        }
                        // The adapter gets the three row-button handlers. Each button's Tag
                        // carries its row position as a boxed int, which the handlers cast back to
                        // find the item.
                        adapter = new FirmConnectionsAdapterLight (this, data, this.BtnConnKillClick, this.BtnConnEditClick, this.BtnConnDeleteClick);
                        listView.Adapter = adapter;

                        // Either the list or the empty-state text is visible, never both,
                        // depending on whether the client holds any connections.
                        if (KaratCompactClient.Instance.FirmConnectionsList == null || KaratCompactClient.Instance.FirmConnectionsList.Count == 0) {
                            listView.Visibility = ViewStates.Gone;
                            emptyText.Visibility = ViewStates.Visible;
                        }
                        else {
                            listView.Visibility = ViewStates.Visible;
                            emptyText.Visibility = ViewStates.Gone;
                        }

                        listView.ItemClick += ListView_ItemClick;
                    }
                }

                // The error text comes from another screen and is shown as-is in the warning
                // dialog. Its Cancel button retries the connection at CurrentShowingPosition.
                if (Intent.GetBooleanExtra (WebSettingsLight.PARAM_SHOW_CONNECTION_ERROR, false)) {
                    String throwError = Intent.GetStringExtra (WebSettingsLight.PARAM_SHOW_CONNECTION_ERROR_TEXT);
                    showAlertConnectionDlg (throwError);
                }

                if (Intent.GetBooleanExtra (WebSettingsLight.PARAM_REMOVE_CONNECTION, false)) {
                    int firmIndexToRemove = Intent.GetIntExtra (PARAM_REMOVE_CONNECTION_INDEX, -1);
                    bool isValidRemove = Intent.GetBooleanExtra (PARAM_REMOVE_CONNECTION_ISVALID, false);

                    // -1 is the default when no index was passed, so nothing is deleted in that
                    // case. A false isValidRemove deletes without asking for confirmation.
                    if (firmIndexToRemove > -1) {
                        deleteConnection (firmIndexToRemove, isValidRemove); // if true - firm succsess connect and has been registered when do delete
                    }
                }

                if (this.mMessageReceiver == null) {  // to refresh messages count from service
                    this.mMessageReceiver = new MessagesCountRefreshReceiver ();
                    // The receiver gets the adapter before registration so the first broadcast can
                    // already reach the list.
                    this.mMessageReceiver.ConnectionsAdapter = this.adapter;

                    try {
                        // Any earlier registration is removed before registering. When none
                        // existed, the exception is only logged.
                        LocalBroadcastManager.GetInstance(this).UnregisterReceiver(this.mMessageReceiver);
                    }
                    catch (Exception exUnReg) {
                        this.dLoger.WriteLineTime (exUnReg.ToString (), LogType.ERROR);
                    }

                    LocalBroadcastManager.GetInstance(this).RegisterReceiver(this.mMessageReceiver, new IntentFilter("REFRESH_MESSAGES_COUNT"));
                }

                // added footer to see bottom buttons
                View footer = new View(this);

                // The height of 230 is in raw pixels, not dp. The footer is added with
                // isSelectable false, so tapping it raises no ItemClick.
                AbsListView.LayoutParams layoutParams = 
                    new AbsListView.LayoutParams(ViewGroup.LayoutParams.MatchParent, 230);
                footer.LayoutParameters = layoutParams;
                this.listView.AddFooterView(footer, null, false);

            }
        }

        /// <summary>
        /// Shows a non-cancelable warning. The dialog is posted to the UI thread because the
        /// background connection check calls this method. OK only dismisses it, while the other
        /// button reruns ListView_ItemClickByIndex at CurrentShowingPosition. For example, tapping
        /// row 2 sets that position to 2 before the check, so the button retries row 2.
        /// </summary>
        void showAlertConnectionDlg (string textToShow)
        {
            RunOnUiThread (() => {
                AlertDialog.Builder dlg_sure = new AlertDialog.Builder (this);
                dlg_sure.SetTitle (Resources.GetText (Resource.String.title_warning));
                dlg_sure.SetMessage (textToShow).SetCancelable (false);
                dlg_sure.SetPositiveButton (Resources.GetText (Resource.String.btn_sure_ok), (senderAlert, args) => {
                    ((AlertDialog)senderAlert).Dismiss ();
                });

                dlg_sure.SetNegativeButton (Resources.GetText (Resource.String.btn_sure_cancel), (senderAlert, args) => {
                    this.ListView_ItemClickByIndex (KaratCompactClient.Instance.CurrentShowingPosition);
                });

                var dlg = dlg_sure.Create ();
                dlg.Show ();
            });
        }

        /// <summary>
        /// Recomputes the window width in dp after layout, rebuilds the helpers, and creates the
        /// client if it does not exist yet.
        /// </summary>
        void ViewTreeObserver_GlobalLayout (object sender, EventArgs e)
        {
            var r = new Rect ();
            var decorView = Window.DecorView;
            // get the current size of the MainFrame
            decorView.GetWindowVisibleDisplayFrame (r);
            // For example, a decor view 1080 px wide at DensityDpi 480 gives 1080 / 3 = 360 dp.
            this.lvWidth = this.convertPixelDP (decorView.Width);

            this.dUtils = new DroidUtils (this);
            this.dLoger = new DroidLogger ();
            DroidCompactHardware hardware = new DroidCompactHardware (this);

            if (KaratCompactClient.Instance == null) {
                KaratCompactClient.KaratCompactClientInitial (hardware, new DroidFilePortable (), this.dUtils, this.dLoger, this.dSymmetric);
            }

            lock (KaratCompactClient.SyncRoot)
            {
                if (KaratCompactClient.Instance.FirmConnectionsList != null && KaratCompactClient.Instance.FirmConnectionsList.Count > 0) {
                    KaratCompactClient.Instance.FirmConnectionsList.Where (f => f.IsConnected).Any ();
                }
            }
        }

        /// <summary>
        /// Only an actual orientation change triggers a restart. A size change with the same
        /// orientation only updates nothing beyond the base handling.
        /// </summary>
        public override void OnConfigurationChanged (Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged (newConfig);

            lock (KaratCompactClient.SyncRoot)
            {
                if (KaratCompactClient.Instance.FirmConnectionsList != null && KaratCompactClient.Instance.FirmConnectionsList.Count > 0) {
                    KaratCompactClient.Instance.FirmConnectionsList.Where (f => f.IsConnected).Any ();
                }
            }

            // The new instance is started with ClearTop, NewTask and NoAnimation so it replaces
            // this one without a transition. Because prevOrient is static and already updated, the
            // new instance records the same orientation.
            if (newConfig.Orientation != prevOrient) {
                prevOrient = newConfig.Orientation;

                Intent setupIntent = new Intent (this, typeof(WebSettingsLight));
                setupIntent.AddFlags (ActivityFlags.ClearTop | ActivityFlags.NewTask | ActivityFlags.NoAnimation);
                StartActivity (setupIntent);
            }
        }

        /// <summary>
        /// Multiplies by the display density and truncates. For example, 16 dp at Density 2.0 gives
        /// 32 px, and 10.5 dp at 1.5 gives 15 px.
        /// </summary>
        public int convertDpToPixel (float dp)
        {
            float scale = Resources.DisplayMetrics.Density;
            return (int)(dp * scale);
        }

        /// <summary>
        /// Divides by DensityDpi / 160 and truncates. For example, at DensityDpi 480 the factor is
        /// 3, so 1081 px gives 360 dp.
        /// </summary>
        public int convertPixelDP (float px)
        {
            var displayMetrics = Resources.DisplayMetrics;
            return (int)(px / ((int)displayMetrics.DensityDpi / 160f));
        }

        /// <summary>
        /// Appends an empty FirmConnectionItem placeholder and makes the list the client's list
        /// before opening the detail screen. The detail screen is told the index is "new" and is
        /// started with request code 0.
        /// </summary>
        void Fab_Click (object sender, EventArgs e)
        {
            lock (KaratCompactClient.SyncRoot) {
                if (this.data == null) {
                    this.data = new List<FirmConnectionItem> ();
                }
                FirmConnectionItem firmConnectionDummy = new FirmConnectionItem ();
                this.data.Add (firmConnectionDummy);
                KaratCompactClient.Instance.FirmConnectionsList = this.data;
            }
            Intent intent = new Intent(this, typeof(WebSettingsFirmDetail));
            intent.PutExtra("FirmIndex", "new");
            this.StartActivityForResult(intent, 0);
        }

        /// <summary>
        /// Opens the detail screen for the tapped row, passing its position as a string.
        /// Out-of-range positions and null entries are ignored.
        /// </summary>
        void BtnConnEditClick(object sender, EventArgs e)
        {
            int position = (int)((View)sender).Tag;
            int count = 0;
            lock (KaratCompactClient.SyncRoot)
            {
                count = this.data
                    .Count;
            }
            if(count > position)
            {
                lock (KaratCompactClient.SyncRoot)
                {
                    if (this.data[position] == null)
                    {
                        return;
                    }
                }

                Intent intent = new Intent(this, typeof(WebSettingsFirmDetail));
                intent.PutExtra("FirmIndex", position.ToString());
                this.StartActivityForResult(intent, 0);
            }
        }

        /// <summary>
        /// Forwards the clicked row position so the same logic can be reused by the retry button of
        /// the warning dialog.
        /// </summary>
        void ListView_ItemClick (object sender, AdapterView.ItemClickEventArgs e)
        {
            int position = e.Position;
            this.ListView_ItemClickByIndex (position);
        }

        /// <summary>
        /// A connected entry opens MainActivity at once. Any other entry is tested first on a
        /// background task, and MainActivity opens only if the main or backup host gives a valid
        /// reply. Positions at or beyond the list count, and null entries, do nothing.
        /// </summary>
        void ListView_ItemClickByIndex (int position)
        {
            int count = 0;
            FirmConnectionItem fci = null;
            lock (KaratCompactClient.SyncRoot)
            {
                count = this.data
                    .Count;
            }
            if(count > position)
            {
                lock (KaratCompactClient.SyncRoot)
                {
                    fci = this.data[position];
                    if (fci == null)
                    {
                        return;
                    }
                }

                if (fci.IsConnected) { // 21.01.2025
                    // open Main connection
                    Intent setupIntentMainT = new Intent(this, typeof(MainActivity));
                    setupIntentMainT.PutExtra ("FirmIndex", position.ToString());
                    // MainActivity is told it was reached from the admin list before it is
                    // started, and the FirmIndex extra carries the row position as a string.
                    MainActivity.InitialParentActivity(ParentActivityForMain.AdminList);

                    lock(KaratCompactClient.SyncRoot) {
                        // State is saved only when the shown position actually changes, so
                        // repeated taps on the same row do not rewrite it.
                        if (KaratCompactClient.Instance.CurrentShowingPosition != position) {
                            KaratCompactClient.Instance.CurrentShowingPosition = position;
                            KaratCompactClient.Instance.SaveCurrentState ();
                        }
                    }
                  
                    setupIntentMainT.SetFlags (ActivityFlags.ReorderToFront);
                    StartActivity(setupIntentMainT);
                } else { // 21.01.2025
                    // The position is recorded before the check starts so that, if the check
                    // fails, the Cancel button of the warning dialog retries this same entry.
                    lock (KaratCompactClient.SyncRoot) {
                        if (KaratCompactClient.Instance.CurrentShowingPosition != position) {
                            KaratCompactClient.Instance.CurrentShowingPosition = position;
                            KaratCompactClient.Instance.SaveCurrentState ();
                        }
                    }

                    // Captured by the async body and set to the base URL of whichever host passed
                    // the test. It stays empty when none passed.
                    string testUrl = "";
                    // MyLoadTask receives the loading text, the async body and a ManualResetEvent.
                    // The body signals MyLoadTask.EventHandler once it has handled the result.
                    MyLoadTask loadTask = new MyLoadTask (this, Resources.GetText (Resource.String.progress_loading), async () => {
                        Task<string> httpsTask = Task.Factory.StartNew (() => {
                            Exception exDummy = null;
                            bool connected = false;

                            // The loop makes at most five rounds, each sleeping 100 ms and then
                            // pinging with 200 as the timeout argument, and it stops at the first
                            // success. For example, a host that first answers in round 3 gets no
                            // further pings.
                            for (int i = 5; !connected && i > 0; i--) {
                                Thread.Sleep (100);
                                connected = dUtils.IsServerPingable (fci.HostAddress, fci.HostPort, 200, out exDummy);   // add check pingable
                            }

                            // An empty string means the main host failed. Only the out exception
                            // from the last ping attempt is checked here.
                            if (!connected || exDummy != null) {
                                return "";
                            }

                            // The test call goes to the main base URL with "/test" appended. HTTPS
                            // or plain HTTP is chosen by fci.IsHttps, with 10000 and 20000 passed
                            // as the timeout arguments.
                            string testUrlD = FirmConnectionItemExtentions.GetUrlFromParts (fci) + "/test";
                            string responseStr = "";
                            string lastVersion = "";

                            if (fci.IsHttps) {
                                responseStr = dUtils.GetResponseFromHttps (testUrlD, lastVersion, new DroidLogger (), true, 10000, 20000);
                            }
                            else {
                                responseStr = dUtils.GetResponseFromHttp (testUrlD, lastVersion, new DroidLogger (), 10000, 20000);
                            }

                            return responseStr;
                        });

                        Task<string> fallBackTask = Task.Factory.StartNew (() => {
                            // With no backup address this task returns an empty string at once,
                            // which the result check treats as a failed reply.
                            if (string.IsNullOrEmpty (fci.HostAddressBackup) || string.IsNullOrEmpty (fci.HostPortBackup.ToString ())) {
                                return "";
                            }

                            Exception exDummy = null;
                            bool connected = false;

                            for (int i = 5; !connected && i > 0; i--) {
                                Thread.Sleep (100);
                                connected = dUtils.IsServerPingable (fci.HostAddressBackup, fci.HostPortBackup, 200, out exDummy);   // add check pingable
                            }

                            if(! connected || exDummy != null) {
                                return "";
                            }

                            string urlRes = FirmConnectionItemExtentions.GetUrlFromPartsB (fci);
                            // null returned here is treated by the caller just like an empty
                            // reply, because string.IsNullOrEmpty covers both.
                            if (fci.HasConnectError) {
                                return null;
                            }

                            string testUrlD = FirmConnectionItemExtentions.GetUrlFromPartsB (fci) + "/test";
                            string responseStr = "";
                            string lastVersion = "";

                            if (fci.IsHttps) {
                                responseStr = dUtils.GetResponseFromHttps (testUrlD, lastVersion, new DroidLogger (), true, 10000, 20000);
                            }
                            else {
                                responseStr = dUtils.GetResponseFromHttp (testUrlD, lastVersion, new DroidLogger (), 10000, 20000);
                            }

                            return responseStr;
                        });

                        string responseF = "";
                        bool isErrorF = false;
                        // Whichever host task finishes first has its reply judged first. The other
                        // task keeps running and is only awaited if the first reply fails.
                        Task<string> finishedTask = await Task.WhenAny (httpsTask, fallBackTask);

                        if (finishedTask == httpsTask) { // httpsTask finish
                            // check result
                            responseF = await httpsTask;
                            // A reply is valid only if it is non-empty, contains no "ERROR:" and
                            // starts with "Firms:". For example, "Firms:..." passes, "Firms:
                            // ERROR: x" fails and "OK" fails.
                            if (!string.IsNullOrEmpty (responseF) && responseF.IndexOf ("ERROR:") <= -1 && responseF.StartsWith ("Firms:", StringComparison.Ordinal)) {
                                // continue https
                                isErrorF = false;
                                testUrl = FirmConnectionItemExtentions.GetUrlFromParts (fci);
                            }
                            else {      // httpsTask same times we ensure fallBackTask finish
                                // WhenAny over a single task completes when that task does and
                                // returns it, so this comparison is always true and simply waits
                                // for the backup result.
                                if (fallBackTask == await Task.WhenAny (fallBackTask)) {
                                    // check result
                                    string responseB = await fallBackTask;
                                    if (!string.IsNullOrEmpty (responseB) && responseB.IndexOf ("ERROR:") <= -1 && responseB.StartsWith ("Firms:", StringComparison.Ordinal)) {
                                        // continue B
                                        isErrorF = false;
                                        testUrl = FirmConnectionItemExtentions.GetUrlFromPartsB(fci);
                                    }
                                    else {   // no working url
                                        isErrorF = true;
                                    }
                                }
                            }
                        }
                        else if (finishedTask == fallBackTask) {    // fallBackTask finish

                            // check result
                            responseF = await fallBackTask;
                            // When the backup host wins the race with a valid reply, its URL is
                            // used even if the main host would have answered later.
                            if (!string.IsNullOrEmpty (responseF) && responseF.IndexOf ("ERROR:") <= -1 && responseF.StartsWith ("Firms:", StringComparison.Ordinal)) {
                                // continue B
                                isErrorF = false;
                                testUrl = FirmConnectionItemExtentions.GetUrlFromPartsB(fci);
                            }
                            else {     // fallback has no working url
                                // wait for https task
                                if (httpsTask == await Task.WhenAny (httpsTask)) {
                                    // check result
                                    string responseH = await httpsTask;
                                    if (!string.IsNullOrEmpty (responseH) && responseH.IndexOf ("ERROR:") <= -1 && responseH.StartsWith ("Firms:", StringComparison.Ordinal)) {
                                        // continue https
                                        isErrorF = false;
                                        testUrl = FirmConnectionItemExtentions.GetUrlFromParts (fci);
                                    }
                                    else {   // no working url
                                        isErrorF = true;
                                    }

                                }
                            }
                        }

                        // With no valid reply from either host, a warning naming fci.Description
                        // is shown. Otherwise MainActivity is started through RunOnUiThread,
                        // whichever thread this continuation runs on.
                        if (isErrorF) {
                            showAlertConnectionDlg (string.Format(Resources.GetText (Resource.String.reg_not_valid_connection), fci.Description));
                        }
                        else if (!isErrorF && !string.IsNullOrEmpty (testUrl)) {
                            RunOnUiThread (() => {

                                Intent setupIntentMainT = new Intent (this, typeof(MainActivity));
                                setupIntentMainT.PutExtra("FirmIndex", position.ToString());
                                MainActivity.InitialParentActivity(ParentActivityForMain.AdminList);
                                setupIntentMainT.SetFlags(ActivityFlags.ReorderToFront);
                                StartActivity(setupIntentMainT);
                            });

                        }

                        // The signal is raised after either outcome so that MyLoadTask can finish
                        // waiting.
                        if (MyLoadTask.EventHandler != null) {
                            MyLoadTask.EventHandler.Set ();
                        }
                    }, new ManualResetEvent (false));
                
                loadTask.Execute();
                }
            }
        }

        /// <summary>
        /// Makes the tapped entry the client's CurrentFirmConnection, sets CurrentShowingPosition
        /// to -3 and saves the state. MainActivity is then brought to the front without a FirmIndex
        /// extra.
        /// </summary>
        void BtnConnKillClick (object sender, EventArgs e)
        {
            int position = (int)((View)sender).Tag;
            int count = 0;
            FirmConnectionItem fci = null;
            lock (KaratCompactClient.SyncRoot) {
                count = this.data
                    .Count;
            }
            if (count > position) {
                Intent setupIntent = new Intent (this, typeof(MainActivity));
                lock (KaratCompactClient.SyncRoot) {
                    fci = this.data [position];

                    if (fci == null) {
                        return;
                    }
                    KaratCompactClient.Instance.CurrentFirmConnection = fci;
                    KaratCompactClient.Instance.CurrentShowingPosition = -3;
                    KaratCompactClient.Instance.SaveCurrentState ();
                }

                MainActivity.InitialParentActivity(ParentActivityForMain.AdminList);

                setupIntent.SetFlags(ActivityFlags.ReorderToFront);

                StartActivity (setupIntent);
            }
        }

        /// <summary>
        /// The row delete button always takes the confirmed path with the dialog.
        /// </summary>
        void BtnConnDeleteClick (object sender, EventArgs e)
        {
            int position = (int)((View)sender).Tag;
            this.deleteConnection (position, true);
        }

        /// <summary>
        /// Removes the entry at position from the shared list, drops its notification counts,
        /// refreshes the badge, saves and renumbers the list, and re-registers the remaining
        /// servers. When isValidConnection is true, this happens only after the user confirms, and
        /// servers that had notifications enabled are also told to stop.
        /// </summary>
        void deleteConnection (int position, bool isValidConnection = true)
        {
            FirmConnectionItem fci = null;
            int count = 0;
            lock (KaratCompactClient.SyncRoot) {
                count = this.data.Count;
            }
            if (count > position) {
                lock (KaratCompactClient.SyncRoot) {
                    fci = this.data [position];
                    if (fci == null) {
                        return;
                    }
                }

                if (isValidConnection) {
                    AlertDialog.Builder dlg_sure = new AlertDialog.Builder (this);
                    // The confirmation text is formatted with the entry's Description and
                    // FirmName.
                    dlg_sure.SetMessage (string.Format(this.Resources.GetText (Resource.String.remove_firm_confirm), this.data [position].Description, this.data [position].FirmName)).SetCancelable (true);
                    dlg_sure.SetPositiveButton (this.Resources.GetText (Resource.String.remove_firm_confirm_ok), (senderAlert, args) => {  // delete exists connection
                        lock (KaratCompactClient.SyncRoot) {
                            // The entry is also removed from RepeatRegistrationFirms so the
                            // removed item is not left there after it leaves the main list.
                            if (KaratCompactClient.Instance.RepeatRegistrationFirms != null && KaratCompactClient.Instance.RepeatRegistrationFirms.Count > 0 && KaratCompactClient.Instance.RepeatRegistrationFirms.Contains (fci)) {
                                KaratCompactClient.Instance.RepeatRegistrationFirms.Remove (fci);
                            }
                            this.data.RemoveAt (position);
                        }
                        // Notification count keys start with the item's Index and FirmID. For
                        // example, Index 2 and FirmID 7 give the prefix "2_7_", which matches
                        // "2_7_x" but not "12_7_x".
                        string notifKey = $"{fci.Index}_{fci.FirmID}_";
                        List<KeyValuePair<string, int>> removeKeys = new List<KeyValuePair<string, int>> ();

                        lock (KaratCompactClient.SyncRoot) {
                            removeKeys = KaratCompactClient.Instance.NotificationsCount.Where (kvp => kvp.Key.StartsWith (notifKey)).ToList ();

                            if (removeKeys.Any ()) {
                                foreach (var pair in removeKeys) {
                                    KaratCompactClient.Instance.NotificationsCount.Remove (pair.Key);
                                }
                                KaratCompactClient.Instance.SaveCurrentState ();
                                // After removal, the badge is set to the client's distinct message
                                // count, and the state is saved beforehand.
                                var cnt = KaratCompactClient.Instance.GetMessagesCountDistinct ();
                                try {
                                    ShortcutBadger.ApplyCount (this, cnt);
                                }
                                catch (Exception ex) {
                                    try {
                                        DroidLogger logger = new DroidLogger ();
                                        logger.WriteMessageTime (ex.Message, LogType.ERROR);
                                    }
                                    catch {
                                    }
                                }
                            }
                        }


                        // Only entries with a ServerID and DoNotify set get a wakeful AppService
                        // request. That request carries "ServerID^Description" with the
                        // new-notification flag, after DoNotify is turned off and the
                        // configuration saved.
                        if (isValidConnection && fci != null && !string.IsNullOrEmpty (fci.ServerID) && fci.DoNotify) {
                            fci.DoNotify = false;
                            KaratCompactClient.Instance.SaveConfiguration ();
                            Intent serviceIntentNotifCheck = new Intent (this, typeof(AppService));
                            serviceIntentNotifCheck.PutExtra (AppService.PARAM_IN_ISNEWNOTIFICATION, true);
                            string param = fci.ServerID + "^" + fci.Description;
                            serviceIntentNotifCheck.PutExtra (AppService.PARAM_IN_SERVERID, param);
                            WakefulIntentService.sendWakefulWork (this, serviceIntentNotifCheck);
                        }

                        // Order matters here. saveSettings writes the list back to the client and
                        // renumbers Index, and only then does registerNotifcationsOnStart read the
                        // client's list, so it sees the list without the removed entry.
                        this.saveSettings ();
                        this.adapter.NotifyDataSetChanged ();
                        this.registerNotifcationsOnStart ();
                    });

                    dlg_sure.SetNegativeButton (this.Resources.GetText (Resource.String.remove_firm_confirm_cancel), (senderAlert, args) => {
                        ((AlertDialog)senderAlert).Dismiss ();
                    });

                    AlertDialog alert = dlg_sure.Create ();
                    alert.Show ();
                } else {
                    // The silent path does the same cleanup without a dialog and without the
                    // AppService request that turns notifications off.
                    string notifKey = $"{fci.Index}_{fci.FirmID}_";
                    List<KeyValuePair<string, int>> removeKeys = new List<KeyValuePair<string, int>> ();
                    lock (KaratCompactClient.SyncRoot) {
                        removeKeys = KaratCompactClient.Instance.NotificationsCount.Where (kvp => kvp.Key.StartsWith (notifKey)).ToList ();

                        if (removeKeys.Any ()) {
                            foreach (var pair in removeKeys) {
                                KaratCompactClient.Instance.NotificationsCount.Remove (pair.Key);
                            }

                            KaratCompactClient.Instance.SaveCurrentState ();
                            var cnt = KaratCompactClient.Instance.GetMessagesCountDistinct ();
                            try {
                                ShortcutBadger.ApplyCount (this, cnt);
                            }
                            catch (Exception ex) {
                                try {
                                    DroidLogger logger = new DroidLogger ();
                                    logger.WriteMessageTime (ex.Message, LogType.ERROR);
                                }
                                catch {
                                }
                            }
                        }

                        if (KaratCompactClient.Instance.RepeatRegistrationFirms != null && KaratCompactClient.Instance.RepeatRegistrationFirms.Count > 0 && KaratCompactClient.Instance.RepeatRegistrationFirms.Contains (fci)) {
                            KaratCompactClient.Instance.RepeatRegistrationFirms.Remove (fci);
                        }
                        this.data.RemoveAt (position);
                        this.adapter.NotifyDataSetChanged ();
                    }
                    this.saveSettings ();
                    this.adapter.NotifyDataSetChanged ();
                    this.registerNotifcationsOnStart ();
                }
            }
        }

        /// <summary>
        /// Sends AppService one first-start request listing every server as "ServerID^Description;"
        /// entries. For example, two servers give "A^One;B^Two;". An empty list sends nothing.
        /// </summary>
        void registerNotifcationsOnStart ()
        {
            var serversString = "";
            List<FirmConnectionItem> firms = KaratCompactClient.Instance.FirmConnectionsList;

            if (firms.Any ()) {
                foreach (var item in firms) {
                    serversString += item.ServerID + "^" + item.Description + ";";
                }

                Intent serviceIntentNotif = new Intent (this, typeof(AppService));
                serviceIntentNotif.PutExtra (AppService.PARAM_IN_FIRSTTIMESTART, true);
                serviceIntentNotif.PutExtra (AppService.PARAM_IN_SERVERID, serversString);
                WakefulIntentService.sendWakefulWork (this, serviceIntentNotif);
            }
        }

        /// <summary>
        /// Hands the list back to the client, clears WebConfigNeeded, updates the default
        /// connection position, renumbers each item's Index to its list position, and saves
        /// configuration and state. It does nothing when data is null.
        /// </summary>
        void saveSettings ()
        {
            if (this.data != null) {
                lock (KaratCompactClient.SyncRoot)
                {
                    KaratCompactClient.Instance.WebConfigNeeded = false;
                    KaratCompactClient.Instance.FirmConnectionsList = this.data;

                    if (this.data.Count > 0) {
                        if (KaratCompactClient.Instance.DefaultFirmConnection != null) {
                            // IndexOf returns -1 when the default connection is no longer in the
                            // list, for example right after it was deleted. With an empty list the
                            // stored position is left unchanged.
                            KaratCompactClient.Instance.DefaultFirmConnectionPosition = this.data.IndexOf (KaratCompactClient.Instance.DefaultFirmConnection);
                        }
                        else {
                            KaratCompactClient.Instance.DefaultFirmConnectionPosition = -1;
                        }
                    }
                }

                lock (KaratCompactClient.SyncRoot) {
                    // After removing the middle item of three, the remaining items get Index 0 and
                    // 1. Later notification key prefixes are built from these new values.
                    foreach (FirmConnectionItem item in this.data) {
                        item.Index = this.data.IndexOf (item);
                    }

                    KaratCompactClient.Instance.SaveConfiguration ();
                    KaratCompactClient.Instance.SaveCurrentState ();
                }
                // WebSettings.SaveSettings is called last, after the client holds the updated
                // list.
                WebSettings.SaveSettings (this, false, false, true, false);
            }
        }

        [Obsolete]
        public override bool OnOptionsItemSelected (IMenuItem item)
        {
            switch (item.ItemId)
            {
                // The up arrow in the toolbar is routed to the same navigation as the back button.
                case Android.Resource.Id.Home:
                    this.OnBackPressed ();
                    break;
            }
            return base.OnOptionsItemSelected (item);
        }

        protected override void OnPause ()
        {
            base.OnPause ();
        }

        [Obsolete]
        public override void OnBackPressed ()
        {
            // The activity is not finished here. It brings forward either UserConnectionList, when
            // FromUserList is set, or WebSettings, reordered to the front. FromUserList is reset
            // after use so that a later back press goes to WebSettings.
            if(FromUserList) {
                Intent newUserActivity = new Intent (this, typeof(UserConnectionList));
                newUserActivity.SetFlags (ActivityFlags.ClearTop | ActivityFlags.NewTask | ActivityFlags.NoAnimation);
                StartActivity (newUserActivity);
                FromUserList = false;
            } else {
                Intent newActivity= new Intent(this, typeof(WebSettings));
                newActivity.SetFlags(ActivityFlags.ReorderToFront);
                StartActivity(newActivity);
            }
        }
    }
}
