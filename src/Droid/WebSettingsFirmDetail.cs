/*
 * Edits one entry of the shared connection list on a form, tests the typed values against the
 * server's test request on a worker, and only when the server answers with a firm list copies them
 * into the entry and saves the configuration. The list entry is chosen in OnCreate from the
 * "FirmIndex" extra, where "new" means the last entry. After a save, the app service is started
 * for notifications. Leaving through back or up removes a "new" entry that never passed the test.
 * Every read or write of the shared list happens under KaratCompactClient.SyncRoot.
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
    /// <summary>
    /// Orientation and screen-size changes are handled without recreating the activity, so the
    /// fields, the chosen entry and a running test keep their state across a rotation.
    /// </summary>
    [Activity(Label = "@string/connectionDetailTitle", Icon = "@drawable/IconKarat", ConfigurationChanges = (ConfigChanges.Orientation | ConfigChanges.ScreenSize))]
    public class WebSettingsFirmDetail : AppCompatActivity
    {
        private DroidUtils dUtils;
        private FirmConnectionItem fci;
        private bool isNew;
        private EditText description, host, port, hostB, portB, user, pass, firmName;
        private CheckBox https, notify;

        public bool IsSettingsDone { get; private set; }

        protected override void AttachBaseContext(Context @base)
        {
            dUtils = new DroidUtils(@base);
            // AttachBaseContext runs before OnCreate, so the client singleton may not exist yet;
            // it is built here because the next step reads its StrLocale to wrap the context.
            if (KaratCompactClient.Instance == null)
            {
                KaratCompactClient.KaratCompactClientInitial(new DroidCompactHardware(@base), new DroidFilePortable(), dUtils,
                        new DroidLogger(), new DroidSymmetric(Symmetric.Provider.DES));
            }

            base.AttachBaseContext(DroidContextWrapper.Wrap(@base, KaratCompactClient.Instance.StrLocale));
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Replaces the helper built from the bare base context with one bound to the activity
            // itself.
            dUtils = new DroidUtils(this);
            SetContentView(Resource.Layout.firmdetail);

            AndroidX.AppCompat.Widget.Toolbar toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.detailToolbar);
            toolbar.SetTitle(Resource.String.connectionDetailTitle);
            toolbar.SetTitleTextColor(Color.ParseColor("#ecf5fe"));
            SetSupportActionBar(toolbar);
            if (SupportActionBar != null)
            {
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);
                SupportActionBar.SetDisplayShowHomeEnabled(true);
            }

            // "new": the list screen has appended a blank connection to be edited here
            string index = Intent.GetStringExtra("FirmIndex");
            isNew = index == "new";
            // Choosing the entry must be atomic with other users of the shared list, so the null
            // check, the append and the index lookup share one lock.
            lock (KaratCompactClient.SyncRoot)
            {
                if (KaratCompactClient.Instance.FirmConnectionsList == null)
                    KaratCompactClient.Instance.FirmConnectionsList = new List<FirmConnectionItem>();
                List<FirmConnectionItem> list = KaratCompactClient.Instance.FirmConnectionsList;
                int position;
                // A "new" request on an empty list adds the blank entry itself, so "new" always
                // finds an entry. For a numeric index such as "2" on a three-item list, list[2] is
                // used; "5" or "abc" leaves fci null.
                if (isNew && list.Count == 0)
                    list.Add(new FirmConnectionItem());
                if (isNew)
                    fci = list[list.Count - 1];
                else if (int.TryParse(index, out position) && position >= 0 && position < list.Count)
                    fci = list[position];
            }
            // With no entry to edit, the activity closes before any view is bound, so the click
            // handler never runs against a null fci.
            if (fci == null)
            {
                Finish();
                return;
            }

            description = FindViewById<EditText>(Resource.Id.etDescription);
            host = FindViewById<EditText>(Resource.Id.etHost);
            port = FindViewById<EditText>(Resource.Id.etPort);
            hostB = FindViewById<EditText>(Resource.Id.etHostB);
            portB = FindViewById<EditText>(Resource.Id.etPortB);
            user = FindViewById<EditText>(Resource.Id.etUser);
            pass = FindViewById<EditText>(Resource.Id.etPass);
            firmName = FindViewById<EditText>(Resource.Id.etFirmName);
            https = FindViewById<CheckBox>(Resource.Id.chkHttps);
            notify = FindViewById<CheckBox>(Resource.Id.chkNotify);

            description.Text = fci.Description ?? "";
            host.Text = fci.HostAddress ?? "";
            // A port of 0 or below is shown as an empty box rather than "0".
            port.Text = fci.HostPort > 0 ? fci.HostPort.ToString() : "";
            hostB.Text = fci.HostAddressBackup ?? "";
            portB.Text = fci.HostPortBackup > 0 ? fci.HostPortBackup.ToString() : "";
            user.Text = fci.UserName ?? "";
            pass.Text = fci.UserPass ?? "";
            firmName.Text = fci.FirmName ?? "";
            https.Checked = fci.IsHttps;
            notify.Checked = fci.DoNotify;
            FindViewById<Button>(Resource.Id.btnTestSave).Click += BtnTestSave_Click;
        }

        void BtnTestSave_Click(object sender, EventArgs e)
        {
            // Only the description is checked here; the host and port are judged by whether the
            // test succeeds.
            if (string.IsNullOrWhiteSpace(description.Text))
            {
                WebSettings.ShowMessage(this, Resources.GetText(Resource.String.error_empty_description));
                return;
            }
            // the connection keeps its values until the test has passed
            int p;
            // The test runs on a detached copy, and fci is only overwritten in SaveConnection
            // after success. The password is not trimmed, so its spaces are kept. A port that is
            // not a number becomes 0, which leaves the port out of the test URL. ApplicationName
            // is not copied, so the test URL carries no application segment.
            FirmConnectionItem edited = new FirmConnectionItem
            {
                Description = description.Text.Trim(),
                HostAddress = host.Text.Trim(),
                HostPort = int.TryParse(port.Text, out p) ? p : 0,
                HostAddressBackup = hostB.Text.Trim(),
                HostPortBackup = int.TryParse(portB.Text, out p) ? p : 0,
                UserName = user.Text.Trim(),
                UserPass = pass.Text,
                FirmName = firmName.Text.Trim(),
                IsHttps = https.Checked,
                DoNotify = notify.Checked
            };
            // The failure text is built before the worker starts and is captured by the lambda.
            string errorText = string.Format(Resources.GetText(Resource.String.reg_not_valid_connection), edited.Description);

            // The lambda does the network test. Any message it shows is posted back through
            // RunOnUiThread.
            new MyLoadTask(this, Resources.GetText(Resource.String.progress_loading), () =>
            {
                string response = TestUrl(edited, FirmConnectionItemExtentions.GetUrlFromParts(edited));
                // The backup address is only tried when the primary answer is not a firm list and
                // a backup host was typed.
                if (!IsFirmsResponse(response) && !string.IsNullOrEmpty(edited.HostAddressBackup))
                    response = TestUrl(edited, FirmConnectionItemExtentions.GetUrlFromPartsB(edited));
                if (IsFirmsResponse(response))
                {
                    SaveConnection(edited, response);
                    IsSettingsDone = true;
                }
                else
                {
                    // On failure, fci keeps its old values and IsSettingsDone stays false.
                    RunOnUiThread(() => WebSettings.ShowMessage(this, errorText));
                }
                if (MyLoadTask.EventHandler != null)
                    MyLoadTask.EventHandler.Set();
            }, new ManualResetEvent(false)).Execute();
        }

        /// <summary>
        /// An empty URL gives an empty answer, which IsFirmsResponse rejects. Otherwise "/test" is
        /// appended and the flag picks the HTTPS or HTTP helper.
        /// </summary>
        string TestUrl(FirmConnectionItem item, string url)
        {
            if (string.IsNullOrEmpty(url))
                return "";
            if (item.IsHttps)
                return dUtils.GetResponseFromHttps(url + "/test", "", new DroidLogger(), true, 10000, 20000);
            return dUtils.GetResponseFromHttp(url + "/test", "", new DroidLogger(), 10000, 20000);
        }

        static bool IsFirmsResponse(string response)
        {
            // Accepts only a non-empty answer that begins with "Firms:" and has no "ERROR:"
            // anywhere. For example, "Firms:12^Main" passes, while "ERROR: denied" and
            // "Firms:ERROR:x" fail.
            return !string.IsNullOrEmpty(response) && response.IndexOf("ERROR:") <= -1 && response.StartsWith("Firms:", StringComparison.Ordinal);
        }

        // "Firms:" is followed by the firms separated by ';', each "<FirmID>^<FirmName>".
        void SaveConnection(FirmConnectionItem edited, string response)
        {
            Dictionary<string, FirmLicenceItem> firms = new Dictionary<string, FirmLicenceItem>();
            // Substring(6) drops the six characters of "Firms:". For example, "Firms:12^Main;
            // 14^Branch" yields Main with id 12 and Branch with id 14. An entry without '^' such
            // as "Main" uses "Main" as both id and name. A repeated name keeps the last id.
            foreach (string entry in response.Substring(6).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Trim().Split('^');
                string name = parts.Length > 1 ? parts[1] : parts[0];
                FirmLicenceItem known;
                // A logo is carried over from fci's previous firm list by firm name; a firm not
                // seen before gets an empty logo.
                string logo = fci.FirmList != null && fci.FirmList.TryGetValue(name, out known) ? known.FirmLogo : "";
                firms[name] = new FirmLicenceItem { FirmID = parts[0], FirmName = name, FirmLogo = logo };
            }
            // The copy, the firm-name choice and the save happen under the lock that guards the
            // list.
            lock (KaratCompactClient.SyncRoot)
            {
                fci.Description = edited.Description;
                fci.HostAddress = edited.HostAddress;
                fci.HostPort = edited.HostPort;
                fci.HostAddressBackup = edited.HostAddressBackup;
                fci.HostPortBackup = edited.HostPortBackup;
                fci.UserName = edited.UserName;
                fci.UserPass = edited.UserPass;
                fci.FirmName = edited.FirmName;
                fci.IsHttps = edited.IsHttps;
                fci.DoNotify = edited.DoNotify;
                fci.FirmList = firms;
                // When the typed firm name is empty or not among the returned firms, the first key
                // the dictionary enumerates is taken. An empty firm list leaves the typed name as
                // it is.
                if (firms.Count > 0 && (string.IsNullOrEmpty(fci.FirmName) || !firms.ContainsKey(fci.FirmName)))
                {
                    foreach (string name in firms.Keys)
                    {
                        fci.FirmName = name;
                        break;
                    }
                }
                // Index is recomputed from the entry's current position, so it matches the list as
                // saved.
                fci.Index = KaratCompactClient.Instance.FirmConnectionsList.IndexOf(fci);
                KaratCompactClient.Instance.WebConfigNeeded = false;
                KaratCompactClient.Instance.SaveConfiguration();
            }
            // The service intent is sent outside the lock. ServerID is not edited on this screen,
            // so it keeps whatever value the entry already had.
            Intent serviceIntent = new Intent(this, typeof(AppService));
            serviceIntent.PutExtra(AppService.PARAM_IN_ISNEWNOTIFICATION, true);
            serviceIntent.PutExtra(AppService.PARAM_IN_SERVERID, fci.ServerID + "^" + fci.Description);
            WakefulIntentService.sendWakefulWork(this, serviceIntent);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Only the toolbar's up arrow is handled here, and it goes through the same Leave as
            // the back key.
            if (item.ItemId != global::Android.Resource.Id.Home)
                return base.OnOptionsItemSelected(item);
            Leave();
            return true;
        }

        [Obsolete]
        public override void OnBackPressed()
        {
            Leave();
        }

        // a new connection that was never saved leaves the list again
        void Leave()
        {
            // IsSettingsDone is set by the worker after a successful save, so a new entry survives
            // only if its test passed.
            if (isNew && !IsSettingsDone && fci != null)
            {
                lock (KaratCompactClient.SyncRoot)
                {
                    KaratCompactClient.Instance.FirmConnectionsList.Remove(fci);
                }
            }
            Finish();
        }
    }
}
