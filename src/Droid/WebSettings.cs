/*
 * Administration screen for the app settings and the server connections. It shows the fingerprint,
 * flash and beep switches and the configuration server address from the shared KaratCompactClient,
 * and lists the connections with edit and delete buttons. It saves the switches and downloads the
 * whole configuration from the configuration server. SaveSettings is shared with other screens: it
 * can save the configuration, have AppService register the connections again, toast, and restart
 * from the splash screen.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AlertDialog = Android.App.AlertDialog;

namespace ZendaLia.Droid
{
    [Activity(Label = "@string/webSettingsTitle", Icon = "@drawable/IconKarat", ConfigurationChanges = (ConfigChanges.Orientation | ConfigChanges.ScreenSize))]
    public class WebSettings : AppCompatActivity
    {
        private DroidUtils dUtils;
        private DroidSymmetric dSymmetric;
        private ListView listView;
        private CheckBox chkFingerprint, chkFlash, chkBeep, configHttps;
        private EditText configHost, configPort;

        protected override void AttachBaseContext(Context @base)
        {
            // The helpers are created before the base context is wrapped because the client may be
            // initialised here with them. OnCreate later replaces dUtils with one built on the
            // activity itself.
            dUtils = new DroidUtils(@base);
            dSymmetric = new DroidSymmetric(Symmetric.Provider.DES);
            if (KaratCompactClient.Instance == null)
            {
                KaratCompactClient.KaratCompactClientInitial(new DroidCompactHardware(@base), new DroidFilePortable(), dUtils,
                        new DroidLogger(), dSymmetric);
            }

            base.AttachBaseContext(DroidContextWrapper.Wrap(@base, KaratCompactClient.Instance.StrLocale));
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            dUtils = new DroidUtils(this);
            SetContentView(Resource.Layout.websettings);

            AndroidX.AppCompat.Widget.Toolbar toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.settingsToolbar);
            toolbar.SetTitle(Resource.String.webSettingsTitle);
            toolbar.SetTitleTextColor(Color.ParseColor("#ecf5fe"));
            SetSupportActionBar(toolbar);

            KaratCompactClient kcc = KaratCompactClient.Instance;
            listView = FindViewById<ListView>(Resource.Id.settingsList);
            chkFingerprint = FindViewById<CheckBox>(Resource.Id.chkFingerprint);
            chkFlash = FindViewById<CheckBox>(Resource.Id.chkFlash);
            chkBeep = FindViewById<CheckBox>(Resource.Id.chkBeep);
            configHttps = FindViewById<CheckBox>(Resource.Id.configHttps);
            configHost = FindViewById<EditText>(Resource.Id.configHost);
            configPort = FindViewById<EditText>(Resource.Id.configPort);
            chkFingerprint.Checked = kcc.PreferFingerPrintAuthentication;
            chkFlash.Checked = kcc.IsLightFlashOn;
            chkBeep.Checked = kcc.IsBeepOn;
            // Anything other than exactly "http", including an unset protocol, shows HTTPS as
            // checked.
            configHttps.Checked = kcc.DefaultConfigFirmProtocol != "http";
            configHost.Text = kcc.DefaultConfigFirmUrl ?? "";
            // A port of zero or below leaves the field empty.
            configPort.Text = kcc.DefaultConfigFirmPort > 0 ? kcc.DefaultConfigFirmPort.ToString() : "";

            FindViewById<Button>(Resource.Id.btnManageConnections).Click += (s, e) =>
            {
                WebSettingsLight.FromUserList = false;
                StartActivity(new Intent(this, typeof(WebSettingsLight)));
            };
            FindViewById<Button>(Resource.Id.btnConfigLoad).Click += (s, e) => LoadConfiguration();
            FindViewById<Button>(Resource.Id.btnSaveSettings).Click += (s, e) =>
            {
                // The switches are copied under SyncRoot. Then the configuration is saved and the
                // connections are registered again, with a toast and without a restart.
                lock (KaratCompactClient.SyncRoot)
                {
                    kcc.PreferFingerPrintAuthentication = chkFingerprint.Checked;
                    kcc.IsLightFlashOn = chkFlash.Checked;
                    kcc.IsBeepOn = chkBeep.Checked;
                }
                SaveSettings(this, true, true, true, false);
            };
            FindViewById<Button>(Resource.Id.btnHelp).Click += (s, e) => StartActivity(new Intent(this, typeof(HelpWebActivity)));
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Rebuilt on every resume so additions, edits and removals made in the other screens
            // show up. The row buttons carry their connection index in Tag.
            List<FirmConnectionItem> data = KaratCompactClient.Instance.FirmConnectionsList ?? new List<FirmConnectionItem>();
            listView.Adapter = new FirmConnectionsAdapter(this, data, BtnDelete_Click, BtnEdit_Click);
        }

        // the light list asks before it removes the connection and un-registers its notifications
        void BtnDelete_Click(object sender, EventArgs e)
        {
            Intent intent = new Intent(this, typeof(WebSettingsLight));
            intent.PutExtra(WebSettingsLight.PARAM_REMOVE_CONNECTION, true);
            // The index is passed here as an int extra, while the edit screen receives it as a
            // string.
            intent.PutExtra(WebSettingsLight.PARAM_REMOVE_CONNECTION_INDEX, (int)((View)sender).Tag);
            intent.PutExtra(WebSettingsLight.PARAM_REMOVE_CONNECTION_ISVALID, true);
            WebSettingsLight.FromUserList = false;
            StartActivity(intent);
        }

        void BtnEdit_Click(object sender, EventArgs e)
        {
            Intent intent = new Intent(this, typeof(WebSettingsFirmDetail));
            // Request code 0: this class has no OnActivityResult, so an edit shows up through the
            // list rebuilt in OnResume.
            intent.PutExtra("FirmIndex", ((int)((View)sender).Tag).ToString());
            StartActivityForResult(intent, 0);
        }

        // The configuration server answers <cfg>/settings with the settings line and
        // <cfg>/configuration?hwid=<hardware id> with the configuration encrypted by the hardware id.
        void LoadConfiguration()
        {
            KaratCompactClient kcc = KaratCompactClient.Instance;
            int port;
            lock (KaratCompactClient.SyncRoot)
            {
                // The form is written into the client first, under SyncRoot. A port that does not
                // parse as an integer keeps the previous value.
                kcc.DefaultConfigFirmProtocol = configHttps.Checked ? "https" : "http";
                kcc.DefaultConfigFirmUrl = configHost.Text.Trim();
                if (int.TryParse(configPort.Text, out port))
                    kcc.DefaultConfigFirmPort = port;
            }
            string baseUrl = string.Format("{0}://{1}:{2}/", kcc.DefaultConfigFirmProtocol, kcc.DefaultConfigFirmUrl, kcc.DefaultConfigFirmPort)
                + (string.IsNullOrEmpty(kcc.DefaultConfigFirmAppName) ? "" : kcc.DefaultConfigFirmAppName + "/");
            // The checkbox state and the error text are read here on the UI thread, so the
            // background work touches no views.
            bool https = configHttps.Checked;
            string errorText = Resources.GetText(Resource.String.configLoadError);
            new MyLoadTask(this, Resources.GetText(Resource.String.progress_loading), () =>
            {
                DroidLogger logger = new DroidLogger();
                string settings = https ? dUtils.GetResponseFromHttps(baseUrl + "settings", "", logger, true, 10000, 20000) : dUtils.GetResponseFromHttp(baseUrl + "settings", "", logger, 10000, 20000);
                // A missing hardware id is sent as an empty, escaped value.
                string url = baseUrl + "configuration?hwid=" + Uri.EscapeDataString(kcc.HardwareID ?? "");
                string xml = https ? dUtils.GetResponseFromHttps(url, "", logger, true, 10000, 20000) : dUtils.GetResponseFromHttp(url, "", logger, 10000, 20000);
                bool done = false;
                // Both answers must be non-empty and must not begin with "ERROR:"; otherwise
                // nothing is saved and the error dialog appears.
                if (!string.IsNullOrEmpty(settings) && !settings.StartsWith("ERROR:") && !string.IsNullOrEmpty(xml) && !xml.StartsWith("ERROR:"))
                {
                    try
                    {
                        // The configuration is stored from the downloaded XML with dSymmetric and
                        // the hardware id before the settings line is parsed. An exception from
                        // either step is logged and counts as a failure.
                        kcc.SaveStringXmlAsConfiguration(dSymmetric, xml, kcc.HardwareID);
                        dUtils.ParseServerConfigurationResponce(settings);
                        kcc.WebConfigNeeded = false;
                        done = true;
                    }
                    catch (Exception ex)
                    {
                        logger.WriteMessageTime("ERROR configuration load: {0}", LogType.ERROR, ex.ToString());
                    }
                }
                // Dialogs and the restart must run on the UI thread. On success, only the restart
                // from the splash is requested, and its routing then sees the loaded connections.
                RunOnUiThread(() =>
                {
                    if (done)
                        SaveSettings(this, false, false, false, true);
                    else
                        ShowMessage(this, errorText);
                });
                // The event is set after the UI step is queued, whatever the outcome.
                if (MyLoadTask.EventHandler != null)
                    MyLoadTask.EventHandler.Set();
            }, new ManualResetEvent(false)).Execute();
        }

        /// <summary>
        /// A plain warning dialog whose only button just closes it.
        /// </summary>
        internal static void ShowMessage(Context context, string text)
        {
            AlertDialog.Builder dlg = new AlertDialog.Builder(context);
            dlg.SetTitle(context.Resources.GetText(Resource.String.title_warning));
            dlg.SetMessage(text);
            dlg.SetPositiveButton(context.Resources.GetText(Resource.String.btn_sure_ok), (s, a) => { });
            dlg.Create().Show();
        }

        // reached from the start without connections: once there are some, start again from the splash
        [Obsolete]
        public override void OnBackPressed()
        {
            // SplashActivity.Route sets fromSplash when there were no connections; once some
            // exist, Back restarts from the splash instead of returning to it.
            if (Intent.GetBooleanExtra("fromSplash", false) && SplashActivity.IsConfigured())
                SaveSettings(this, false, false, false, true);
            else
                base.OnBackPressed();
        }

        /// <summary>
        /// Saves the configuration, has AppService register the connections again, toasts, and
        /// restarts the app from the splash screen (routing, PIN), each when its flag is set.
        /// </summary>
        public static void SaveSettings(Context ctx, bool registerNotifications, bool showToast, bool saveConfiguration, bool restart)
        {
            if (saveConfiguration)
            {
                // Saved first, before the service is asked to register and before any restart.
                lock (KaratCompactClient.SyncRoot)
                {
                    KaratCompactClient.Instance.SaveConfiguration();
                }
            }
            // Nothing is registered when there are no connections.
            if (registerNotifications && KaratCompactClient.Instance.FirmConnectionsList != null && KaratCompactClient.Instance.FirmConnectionsList.Count > 0)
            {
                Intent serviceIntent = new Intent(ctx, typeof(AppService));
                serviceIntent.PutExtra(AppService.PARAM_IN_SAVECONFIGS, true);
                WakefulIntentService.sendWakefulWork(ctx, serviceIntent);
            }
            if (showToast)
            {
                Toast.MakeText(ctx, ctx.Resources.GetText(Resource.String.updateParamsDone), ToastLength.Long).Show();
            }
            if (restart)
            {
                Intent intent = new Intent(ctx, typeof(SplashActivity));
                // ClearTop removes the activities above an existing SplashActivity in the task,
                // and NewTask allows the start from a non-activity context.
                intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.NewTask);
                ctx.StartActivity(intent);
            }
        }
    }
}
