/*
 * Gates the app behind a PIN or biometrics. On attach, it creates the shared client if none exists
 * and applies the stored locale. On create, it sends a user without a stored PIN to PinCreate, or
 * starts the biometric prompt when that is preferred. A typed PIN is checked by decoding the
 * stored PIN with DroidSymmetric and comparing the texts. Success opens the connection list and
 * finishes this activity.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;

namespace ZendaLia.Droid
{
    [Activity(Label = "@string/loginTitle", Icon = "@drawable/IconKarat", ConfigurationChanges = (ConfigChanges.Orientation | ConfigChanges.ScreenSize))]
    public class LoginActivity : AppCompatActivity
    {
        private const int PIN_REQUEST = 2;
        private DroidSymmetric dSymmetric;
        private EditText pin;
        private TextView error;

        protected override void AttachBaseContext(Context @base)
        {
            // The same DroidSymmetric instance is passed to the client when it is created here and
            // is used by CheckPin to decode the stored PIN.
            dSymmetric = new DroidSymmetric(Symmetric.Provider.DES);
            // Initialisation must come before base.AttachBaseContext, because the wrapped context
            // needs the client's stored locale.
            if (KaratCompactClient.Instance == null)
            {
                KaratCompactClient.KaratCompactClientInitial(new DroidCompactHardware(@base), new DroidFilePortable(), new DroidUtils(@base),
                        new DroidLogger(), dSymmetric);
            }

            base.AttachBaseContext(DroidContextWrapper.Wrap(@base, KaratCompactClient.Instance.StrLocale));
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.login);

            pin = FindViewById<EditText>(Resource.Id.loginPin);
            error = FindViewById<TextView>(Resource.Id.loginError);
            FindViewById<Button>(Resource.Id.btnLogin).Click += (s, e) => CheckPin();
            FindViewById<Button>(Resource.Id.btnFingerprint).Click += (s, e) => new BiometricHelper().RegisterOrAuthenticate(this);

            if (string.IsNullOrEmpty(KaratCompactClient.Instance.UserPin))
            {
                Intent pinIntent = new Intent(this, typeof(PinCreate));
                pinIntent.PutExtra("parent", "LoginActivity");
                StartActivityForResult(pinIntent, PIN_REQUEST);
            }
            else if (KaratCompactClient.Instance.PreferFingerPrintAuthentication)
            {
                new BiometricHelper().RegisterOrAuthenticate(this);
            }
        }

        private void CheckPin()
        {
            bool valid;
            try
            {
                // An empty entry is rejected before decoding, and any decoding failure counts as a
                // wrong PIN instead of crashing the screen.
                valid = !string.IsNullOrEmpty(pin.Text) && dSymmetric.Decode(KaratCompactClient.Instance.UserPin) == pin.Text;
            }
            catch (Exception)
            {
                valid = false;
            }
            // The field is cleared on both outcomes, so a wrong PIN has to be typed again from
            // scratch.
            pin.Text = "";
            if (valid)
                AuthenticationSuccessful();
            else
                ShowError(Resources.GetString(Resource.String.wrong_pin), "");
        }

        public void ShowError(string message, string second)
        {
            error.Text = string.IsNullOrEmpty(second) ? message : message + " " + second;
            error.Visibility = ViewStates.Visible;
        }

        public void AuthenticationSuccessful()
        {
            StartActivity(new Intent(this, typeof(UserConnectionList)));
            Finish();
        }

        public void AfterBiometricCancel()
        {
            error.Visibility = ViewStates.Gone;
            pin.RequestFocus();
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            if (requestCode != PIN_REQUEST)
                return;
            // PinCreate is only started when no PIN exists, so leaving it without a verified PIN
            // closes the login instead of showing an unprotected app.
            if (StorePin(resultCode, data))
                AuthenticationSuccessful();
            else
                Finish();
        }

        /// <summary>
        /// Stores the crypted PIN that PinCreate returned; false when it returned none.
        /// </summary>
        internal static bool StorePin(Result resultCode, Intent data)
        {
            // PinCreate must return Ok with the extra verified set to "true". The userpin extra is
            // stored as received, in the encoded form that CheckPin later decodes.
            if (resultCode != Result.Ok || data == null || data.GetStringExtra("verified") != "true")
                return false;
            lock (KaratCompactClient.SyncRoot)
            {
                KaratCompactClient.Instance.UserPin = data.GetStringExtra("userpin");
                KaratCompactClient.Instance.SaveConfiguration();
            }
            return true;
        }
    }
}
