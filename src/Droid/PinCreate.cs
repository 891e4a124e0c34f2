/*
 * Lets the user enter a value twice and returns it to the activity that started this one. The
 * "parent" extra chooses the mode: "userPasswordInvalid" asks for the current and the new password
 * as text, and any other value asks for a new numeric PIN of up to nine digits. A TextWatcher on
 * the second field compares both entries and enables the save button only when they match. Save or
 * the toolbar Up button then finishes with Ok or Canceled. The returned intent carries the value
 * passed through dSymmetric.Crypto.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using AndroidX.AppCompat.App;
using Android.Graphics;
using Android.Widget;
using Android.Text.Method;
using Android.Views;
using Android.Views.InputMethods;
using Android.Text;
using AndroidX.AppCompat.Widget;

namespace ZendaLia.Droid
{
    /// <summary>
    /// Rotation and screen-size changes are handled in place, so the activity and the text already
    /// typed are not recreated.
    /// </summary>
    [Activity(Label = "@string/webSettingsTitle", Icon = "@drawable/IconKarat", ConfigurationChanges = (ConfigChanges.Orientation | ConfigChanges.ScreenSize))]
    public class PinCreate : AppCompatActivity
    {
        private DroidUtils dUtils;
        private DroidSymmetric dSymmetric;
        /// <summary>
        /// Holds the "parent" extra, which picks the labels, input types, validation texts and the
        /// result that is returned.
        /// </summary>
        public string ParentActivity;
        private EditText pwd1;
        private EditText pwd2;
        private TextView error;
        private TextView tvPwd1;
        private TextView tvPwd2;
        private Button sPin;

        /// <summary>
        /// Runs before OnCreate, so dSymmetric is ready for the result handlers. The client
        /// singleton is created here if needed, because its StrLocale is read right away to wrap
        /// the context with the user's locale.
        /// </summary>
        protected override void AttachBaseContext(Context @base)
        {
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
            // Replaces the helper built in AttachBaseContext with one bound to the activity
            // itself.
            dUtils = new DroidUtils(this);

            SetContentView(Resource.Layout.setPin);

            ParentActivity = Intent.GetStringExtra("parent");
            string firm = Intent.GetStringExtra("firm");
            string user = Intent.GetStringExtra("user");
            AndroidX.AppCompat.Widget.Toolbar toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            if (ParentActivity == "userPasswordInvalid")
            {
                toolbar.Title = Resources.GetString(Resource.String.password_for) + " " + firm + "\\" + user;
            }
            else
            {
                toolbar.SetTitle(Resource.String.newPIN);
            }

            toolbar.SetTitleTextColor(Color.ParseColor("#ecf5fe"));


            SetSupportActionBar(toolbar);

            if (SupportActionBar != null)
            {
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);
                SupportActionBar.SetDisplayShowHomeEnabled(true);
            }

            pwd1 = FindViewById<EditText>(Resource.Id.passwordOne);
            pwd2 = FindViewById<EditText>(Resource.Id.passwordTwo);
            tvPwd1 = FindViewById<TextView>(Resource.Id.txtPasswordOne);
            tvPwd2 = FindViewById<TextView>(Resource.Id.txtPasswordTwo);
            sPin = FindViewById<Button>(Resource.Id.sPin);
            if (ParentActivity == "userPasswordInvalid")
            {
                tvPwd1.Text = Resources.GetString(Resource.String.actual_password);
                tvPwd2.Text = Resources.GetString(Resource.String.new_password);
                // Password mode uses text input. PIN mode below allows digits only, limited to 9
                // characters by the length filters.
                pwd1.InputType = Android.Text.InputTypes.ClassText | InputTypes.TextVariationPassword;
                pwd2.InputType = Android.Text.InputTypes.ClassText | InputTypes.TextVariationPassword;
                sPin.Text = Resources.GetString(Resource.String.savePassword);
            }
            else
            {
                tvPwd1.Text = Resources.GetString(Resource.String.new_pin);
                tvPwd2.Text = Resources.GetString(Resource.String.repeat_pin);
                pwd1.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberVariationPassword;
                pwd1.SetFilters(new IInputFilter[] { new InputFilterLengthFilter(9) });
                pwd2.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberVariationPassword;
                pwd2.SetFilters(new IInputFilter[] { new InputFilterLengthFilter(9) });
                sPin.Text = Resources.GetString(Resource.String.savePin);
            }
            // Only the second field gets this masking; the first relies on its password input
            // type.
            pwd2.TransformationMethod = PasswordTransformationMethod.Instance;
            error = FindViewById<TextView>(Resource.Id.error);
            sPin.Click += SPin_Click;
            // Save starts disabled, and only the TextWatcher enables it once both entries match.
            setButtonsEnabled(false);
            // The watcher gets the second field as the watched one and the first as the one to
            // compare, so validation reruns only when the second field changes.
            pwd2.AddTextChangedListener(new TextWatcher(pwd2, pwd1, error, sPin, ParentActivity));
            pwd1.RequestFocus();
            Window.SetSoftInputMode(SoftInput.StateVisible);

        }

        /// <summary>
        /// Tints the button blue when enabled and grey when disabled, so its look follows its
        /// Enabled state.
        /// </summary>
        private void setButtonsEnabled(bool isEnabled)
        {
            if (isEnabled)
            {
                sPin.Background.SetColorFilter(Color.ParseColor("#0079c4"), PorterDuff.Mode.SrcAtop);
                sPin.Enabled = true;
            }
            else
            {
                sPin.Background.SetColorFilter(Color.ParseColor("#cfd2d4"), PorterDuff.Mode.SrcAtop);
                sPin.Enabled = false;
            }
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Hides the keyboard, then gives each known parent Result.Canceled with an intent
            // naming it. The UserConnectionList case still adds the crypto of the second field as
            // "userpin". For an unknown parent no result is set and the activity stays open.
            if (item.ItemId == global::Android.Resource.Id.Home) //ID out back button
            {
                InputMethodManager manager = (InputMethodManager)GetSystemService(Context.InputMethodService);
                manager.HideSoftInputFromWindow(pwd1.WindowToken, HideSoftInputFlags.None);
                switch (ParentActivity)
                {
                    case "SplashActivity":
                        Intent intentData = new Intent(this, typeof(SplashActivity));
                        SetResult(Result.Canceled, intentData);
                        this.Finish();
                        break;

                    case "LoginActivity":
                        Intent intentData1 = new Intent(this, typeof(LoginActivity));
                        SetResult(Result.Canceled, intentData1);
                        this.Finish();
                        break;
                    case "UserConnectionList":
                        Intent intentData2 = new Intent(this, typeof(UserConnectionList));
                        intentData2.PutExtra("userpin", dSymmetric.Crypto(pwd2.Text));
                        SetResult(Result.Canceled, intentData2);
                        this.Finish();
                        break;
                    case "userPasswordInvalid":
                        Intent intentData3 = new Intent(this, typeof(MainActivity));
                        SetResult(Result.Canceled, intentData3);
                        this.Finish();
                        break;
                }
            }
            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Only reachable once the watcher has enabled the button, which means both fields matched.
        /// </summary>
        private void SPin_Click(object sender, EventArgs e)
        {
            InputMethodManager manager = (InputMethodManager)GetSystemService(Context.InputMethodService);
            manager.HideSoftInputFromWindow(pwd1.WindowToken, HideSoftInputFlags.None);

            // Every case returns Result.Ok with "verified" set to "true". PIN modes put the value
            // under "userpin" and password mode puts it under "userpass". The second field is used
            // because it equals the first at this point.
            switch (ParentActivity)
            {
                case "SplashActivity":
                    Intent intentData = new Intent(this, typeof(SplashActivity));
                    intentData.PutExtra("verified", "true");
                    intentData.PutExtra("userpin", dSymmetric.Crypto(pwd2.Text));
                    SetResult(Result.Ok, intentData);
                    this.Finish();
                    break;

                case "LoginActivity":
                    Intent intentData1 = new Intent(this, typeof(LoginActivity));
                    intentData1.PutExtra("verified", "true");
                    intentData1.PutExtra("userpin", dSymmetric.Crypto(pwd2.Text));
                    SetResult(Result.Ok, intentData1);
                    this.Finish();
                    break;
                case "UserConnectionList":
                    Intent intentData2 = new Intent(this, typeof(UserConnectionList));
                    intentData2.PutExtra("verified", "true");
                    intentData2.PutExtra("userpin", dSymmetric.Crypto(pwd2.Text));
                    SetResult(Result.Ok, intentData2);
                    this.Finish();
                    break;
                case "userPasswordInvalid":
                    Intent intentData3 = new Intent(this, typeof(MainActivity));
                    intentData3.PutExtra("verified", "true");
                    intentData3.PutExtra("userpass", dSymmetric.Crypto(pwd2.Text));
                    SetResult(Result.Ok, intentData3);
                    this.Finish();
                    break;
                // An unrecognised parent leaves the activity open with no result.
                default:
                    break;
            }

        }

        /// <summary>
        /// Empty override: the back key does nothing, so the screen is left only through save or
        /// the toolbar Up button.
        /// </summary>
        public override void OnBackPressed()
        {

        }
    }
}
