/*
 * Main list of the user's server connections. OnResume rebuilds the rows from the shared
 * KaratCompactClient each time the screen returns, and keeps one local broadcast receiver bound to
 * the current adapter so the unread badges can refresh. Tapping a row remembers its position and
 * opens MainActivity for that connection. The admin list and settings buttons sit behind an admin
 * password check, and the change-PIN button runs PinCreate and stores the result through
 * LoginActivity. UserConnectionsAdapter draws each row and sums that connection's unread counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.LocalBroadcastManager.Content;
using AlertDialog = Android.App.AlertDialog;

namespace ZendaLia.Droid
{
    [Activity(Label = "@string/userConnectionsTitle", Icon = "@drawable/IconKarat", ConfigurationChanges = (ConfigChanges.Orientation | ConfigChanges.ScreenSize))]
    public class UserConnectionList : AppCompatActivity
    {
        private const int PIN_REQUEST = 3;
        private ListView listView;
        private TextView emptyText;
        private UserConnectionsAdapter adapter;
        private MessagesCountRefreshReceiver messageReceiver;

        protected override void AttachBaseContext(Context @base)
        {
            // Initialises the shared client if this activity is the first to start in the process,
            // since its locale is needed for the wrapped context.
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
            SetContentView(Resource.Layout.userconnectionlist);

            AndroidX.AppCompat.Widget.Toolbar toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.userToolbar);
            toolbar.SetTitle(Resource.String.userConnectionsTitle);
            toolbar.SetTitleTextColor(Color.ParseColor("#ecf5fe"));
            SetSupportActionBar(toolbar);

            listView = FindViewById<ListView>(Resource.Id.userList);
            emptyText = FindViewById<TextView>(Resource.Id.userEmpty);
            listView.ItemClick += ListView_ItemClick;
            FindViewById<Button>(Resource.Id.btnAdminList).Click += (s, e) => AskAdmin(() =>
            {
                // Set true before the light list starts; WebSettings sets it false on its own
                // entries into that screen.
                WebSettingsLight.FromUserList = true;
                StartActivity(new Intent(this, typeof(WebSettingsLight)));
            });
            FindViewById<Button>(Resource.Id.btnSettings).Click += (s, e) => AskAdmin(() => StartActivity(new Intent(this, typeof(WebSettings))));
            Button changePin = FindViewById<Button>(Resource.Id.btnChangePin);
            // The button is shown when the server requires a user PIN or one is already stored.
            changePin.Visibility = KaratCompactClient.Instance.BUseUserPinFromServer || !string.IsNullOrEmpty(KaratCompactClient.Instance.UserPin) ? ViewStates.Visible : ViewStates.Gone;
            changePin.Click += (s, e) =>
            {
                Intent pinIntent = new Intent(this, typeof(PinCreate));
                pinIntent.PutExtra("parent", "UserConnectionList");
                StartActivityForResult(pinIntent, PIN_REQUEST);
            };
        }

        protected override void OnResume()
        {
            base.OnResume();
            // A null list is treated as empty, which hides the list and shows the empty text.
            List<FirmConnectionItem> data = KaratCompactClient.Instance.FirmConnectionsList ?? new List<FirmConnectionItem>();
            adapter = new UserConnectionsAdapter(this, data);
            listView.Adapter = adapter;
            listView.Visibility = data.Count > 0 ? ViewStates.Visible : ViewStates.Gone;
            emptyText.Visibility = data.Count > 0 ? ViewStates.Gone : ViewStates.Visible;

            // The previous receiver is dropped before the new one is registered, so repeated
            // resumes never leave two receivers on REFRESH_MESSAGES_COUNT. The active receiver
            // always holds the adapter now on screen, and it stays registered while paused, until
            // the next resume or OnDestroy.
            if (messageReceiver != null)
                LocalBroadcastManager.GetInstance(this).UnregisterReceiver(messageReceiver);
            messageReceiver = new MessagesCountRefreshReceiver();
            messageReceiver.ConnectionsAdapter = adapter;
            LocalBroadcastManager.GetInstance(this).RegisterReceiver(messageReceiver, new IntentFilter("REFRESH_MESSAGES_COUNT"));
        }

        protected override void OnDestroy()
        {
            if (messageReceiver != null)
                LocalBroadcastManager.GetInstance(this).UnregisterReceiver(messageReceiver);
            base.OnDestroy();
        }

        void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            lock (KaratCompactClient.SyncRoot)
            {
                // State is saved only when the selected position actually changes, and the read
                // and write happen under SyncRoot like the other accesses to the shared client.
                if (KaratCompactClient.Instance.CurrentShowingPosition != e.Position)
                {
                    KaratCompactClient.Instance.CurrentShowingPosition = e.Position;
                    KaratCompactClient.Instance.SaveCurrentState();
                }
            }
            MainActivity.InitialParentActivity(ParentActivityForMain.UserList);
            Intent intent = new Intent(this, typeof(MainActivity));
            // The position goes as a string extra. ReorderToFront brings an existing MainActivity
            // forward instead of stacking a new one.
            intent.PutExtra("FirmIndex", e.Position.ToString());
            intent.SetFlags(ActivityFlags.ReorderToFront);
            StartActivity(intent);
        }

        // the administration screens ask once for the configuration server's admin password
        void AskAdmin(Action open)
        {
            string adminPass = KaratCompactClient.Instance.DefaultConfigFirmAdminPass;
            // With no admin password configured, or with the client's verified flag already set,
            // the screen opens directly.
            if (string.IsNullOrEmpty(adminPass) || KaratCompactClient.Instance.AdminAlreadyVerifed)
            {
                open();
                return;
            }
            EditText pass = (EditText)LayoutInflater.FromContext(this).Inflate(Resource.Layout.adminpass, null);
            AlertDialog.Builder dlg = new AlertDialog.Builder(this);
            dlg.SetTitle(Resources.GetText(Resource.String.adminPassword));
            dlg.SetView(pass);
            dlg.SetPositiveButton(Resources.GetText(Resource.String.strOk), (s, a) =>
            {
                if (pass.Text == adminPass)
                {
                    // The flag on the client lets later admin screens open without asking again.
                    KaratCompactClient.Instance.AdminAlreadyVerifed = true;
                    open();
                }
                else
                {
                    // A wrong password only shows a toast; the dialog still closes and the screen
                    // is not opened.
                    Toast.MakeText(this, Resources.GetText(Resource.String.wrong_admin_password), ToastLength.Long).Show();
                }
            });
            dlg.SetNegativeButton(Resources.GetText(Resource.String.strCancel), (s, a) => { });
            dlg.Create().Show();
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            if (requestCode == PIN_REQUEST)
                LoginActivity.StorePin(resultCode, data);
        }
    }

    // rows of the user's connection list: name, firm and the unread messages badge
    public class UserConnectionsAdapter : BaseAdapter<FirmConnectionItem>
    {
        readonly IList<FirmConnectionItem> items;
        readonly Context context;

        public UserConnectionsAdapter(Context context, IList<FirmConnectionItem> items)
        {
            this.context = context;
            this.items = items;
        }

        /// <summary>
        /// Positions index straight into the list passed in, and GetItemId returns the position
        /// itself.
        /// </summary>
        public override FirmConnectionItem this[int position] => items[position];

        public override int Count => items.Count;

        public override long GetItemId(int position)
        {
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            FirmConnectionItem item = items[position];
            // A recycled row is reused, and only its texts and badge are overwritten.
            View view = convertView ?? LayoutInflater.FromContext(context).Inflate(Resource.Layout.UserConnectionItem, parent, false);
            view.FindViewById<TextView>(Resource.Id.userItemDescription).Text = item.Description;
            view.FindViewById<TextView>(Resource.Id.userItemFirm).Text = item.FirmName;
            int count;
            lock (KaratCompactClient.SyncRoot)
            {
                // Sums the entries whose key starts with "<Index>_<FirmID>_". For Index 0 and
                // FirmID 12, "0_12_a"=2 and "0_12_b"=3 give 5, while "0_120_x" does not match
                // because of the trailing underscore.
                count = KaratCompactClient.Instance.NotificationsCount.Where(kvp => kvp.Key.StartsWith($"{item.Index}_{item.FirmID}_")).Sum(kvp => kvp.Value);
            }
            TextView badge = view.FindViewById<TextView>(Resource.Id.userItemCount);
            badge.Text = count.ToString();
            // A zero total hides the badge.
            badge.Visibility = count > 0 ? ViewStates.Visible : ViewStates.Gone;
            return view;
        }
    }
}
