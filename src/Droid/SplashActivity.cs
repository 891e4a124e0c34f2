/*
 * Launcher activity that decides where the app starts. It initialises the shared
 * KaratCompactClient if needed, applies its locale and asks AppService to register notifications
 * for the saved connections. It shows a notice on the first run, then either routes straight on or
 * first asks for a PIN through PinCreate. Once it has sent the user on, it finishes itself the
 * next time it returns to the foreground, so closing everything above it closes the app.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Preferences;
using AndroidX.AppCompat.App;

namespace ZendaLia.Droid
{
    [Activity(Label = "@string/app_name", Icon = "@drawable/IconKarat", MainLauncher = true, ConfigurationChanges = (ConfigChanges.Orientation | ConfigChanges.ScreenSize))]
    public class SplashActivity : AppCompatActivity
    {
        private const int PIN_REQUEST = 1;
        private DroidUtils dUtils;
        private bool routed;
        private bool left;

        protected override void AttachBaseContext(Context @base)
        {
            // The client must exist before base.AttachBaseContext, because its StrLocale picks the
            // locale the context is wrapped with.
            dUtils = new DroidUtils(@base);
            if (KaratCompactClient.Instance == null)
            {
                KaratCompactClient.KaratCompactClientInitial(new DroidCompactHardware(@base), new DroidFilePortable(), dUtils,
                        new DroidLogger(), new DroidSymmetric(Symmetric.Provider.DES));
            }

            base.AttachBaseContext(DroidContextWrapper.Wrap(@base, KaratCompactClient.Instance.StrLocale));
        }

        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.LSplash);
            RegisterNotifications(this);

            // CheckAppStart records the running version, so this notice appears only on the very
            // first launch and not after updates.
            if (CheckAppStart() == AppStart.FIRST_TIME)
            {
                await AlerterDialogHelperStart.ShowAsync(this, Resources.GetText(Resource.String.alerter_title), "", "");
            }

            KaratCompactClient kcc = KaratCompactClient.Instance;
            // A PIN is asked for only when connections exist, the server requires a user PIN and
            // none is stored yet; every other case routes directly.
            if (!IsConfigured() || !kcc.BUseUserPinFromServer || !string.IsNullOrEmpty(kcc.UserPin))
            {
                Route();
                return;
            }
            Intent pinIntent = new Intent(this, typeof(PinCreate));
            pinIntent.PutExtra("parent", "SplashActivity");
            StartActivityForResult(pinIntent, PIN_REQUEST);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            if (requestCode != PIN_REQUEST)
                return;
            // A stored PIN goes straight to the connection list. A cancelled or failed PIN entry
            // ends the splash, and with it the start.
            if (LoginActivity.StorePin(resultCode, data))
            {
                routed = true;
                StartActivity(new Intent(this, typeof(UserConnectionList)));
            }
            else
            {
                Finish();
            }
        }

        // The splash stays the root of the task (AppService looks for it among the running tasks);
        // when everything above it is closed, the app closes.
        protected override void OnPause()
        {
            base.OnPause();
            // left becomes true only after routing, so the pause caused by the routed activity
            // covering the splash arms OnResume to finish.
            left = routed;
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (left)
                Finish();
        }

        public static bool IsConfigured()
        {
            KaratCompactClient kcc = KaratCompactClient.Instance;
            return kcc.FirmConnectionsList != null && kcc.FirmConnectionsList.Count > 0;
        }

        private void Route()
        {
            // Defaults to the connection list; without connections the settings screen comes
            // first, and with a stored PIN the login screen. The fromSplash extra lets WebSettings
            // restart from here once connections exist.
            Type next = typeof(UserConnectionList);
            if (!IsConfigured())
                next = typeof(WebSettings);
            else if (!string.IsNullOrEmpty(KaratCompactClient.Instance.UserPin))
                next = typeof(LoginActivity);
            routed = true;
            Intent intent = new Intent(this, next);
            intent.PutExtra("fromSplash", true);
            StartActivity(intent);
        }

        private AppStart CheckAppStart()
        {
            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(this);
            string current = PackageManager.GetPackageInfo(PackageName, 0).VersionName;
            string last = prefs.GetString("lastAppVersion", null);
            ISharedPreferencesEditor editor = prefs.Edit();
            // The current version is written before comparing, so the next launch sees it. No
            // stored value gives FIRST_TIME, "1.2" then "1.2" gives NORMAL, and "1.2" then "1.3"
            // gives FIRST_TIME_VERSION.
            editor.PutString("lastAppVersion", current);
            editor.Commit();
            if (last == null)
                return AppStart.FIRST_TIME;
            return last == current ? AppStart.NORMAL : AppStart.FIRST_TIME_VERSION;
        }

        private static void RegisterNotifications(Context ctx)
        {
            string servers = "";
            lock (KaratCompactClient.SyncRoot)
            {
                if (KaratCompactClient.Instance.FirmConnectionsList == null || KaratCompactClient.Instance.FirmConnectionsList.Count == 0)
                    return;
                foreach (FirmConnectionItem item in KaratCompactClient.Instance.FirmConnectionsList)
                {
                    // Two connections S1/A and S2/B become "S1^A;S2^B;". The list is read under
                    // SyncRoot, and with no connections no service is started.
                    servers += item.ServerID + "^" + item.Description + ";";
                }
            }
            Intent serviceIntent = new Intent(ctx, typeof(AppService));
            serviceIntent.PutExtra(AppService.PARAM_IN_FIRSTTIMESTART, true);
            serviceIntent.PutExtra(AppService.PARAM_IN_SERVERID, servers);
            WakefulIntentService.sendWakefulWork(ctx, serviceIntent);
        }
    }
}
