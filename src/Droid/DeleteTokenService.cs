/*
 * Runs a Firebase token reset each time an intent reaches this IntentService: it makes sure a
 * FirebaseApp exists, deletes the current instance ID, clears the stored registration token and
 * asks for a new FCM token for the sender ID taken from resources. A non-empty new token goes to
 * AppService through WakefulIntentService. The stored token lives in the default shared
 * preferences under "registration_id", and it is written and read only through the two private
 * helpers. Every outcome is logged, and MyLoadTask.EventHandler is set at the end whether the work
 * failed or not.
 */
using Android.App;
using Android.Content;
using Android.Preferences;
using Firebase.Iid;
using Android.Content.PM;
using System.Linq;
using System;
using Android.Runtime;
using Firebase;

namespace ZendaLia.Droid
{
    [Service(Enabled =true)]
    public class DeleteTokenService : IntentService
    {
        /// <summary>
        /// Static, so one logger is shared by every intent this service handles. It is created on
        /// first use with file output turned on.
        /// </summary>
        static DroidLogger dLogger;
        protected override void OnHandleIntent(Intent intent)
        {
            if (dLogger == null)
            {
                dLogger = new DroidLogger();
                dLogger.WriteFile = true;
            }
            try
            {
                // The app is built from these options only when no FirebaseApp exists for this
                // context yet. Later intents reuse the existing app.
                if (!FirebaseApp.GetApps(this).Any())
                {
                    var builder = new FirebaseOptions.Builder();

                    builder.SetApplicationId("YOUR_FIREBASE_APPLICATION_ID");
                    builder.SetApiKey("YOUR_FIREBASE_API_KEY");
                    builder.SetDatabaseUrl("https://YOUR_FIREBASE_DATABASE.firebaseio.com");
                    builder.SetGcmSenderId("YOUR_GCM_SENDER_ID");

                    var options = builder.Build();

                    FirebaseApp.InitializeApp(this, options);
                }
                var senderId = Resources.GetString(Resource.String.gcm_defaultSenderId);
                intent.GetStringExtra("newNotifyConnectionDescription");
                var existingToken = getTokenFromPrefs();
                // The log records only whether a token was stored, never its value. The same holds
                // for the later token logs.
                dLogger.WriteLineTime($"DeleteTokenService Token before deletion: {(string.IsNullOrEmpty(existingToken) ? "<empty>" : "<present>")}", LogType.DEBUG);
                var firebaseInstance = FirebaseInstanceId.Instance;
                dLogger.WriteLineTime($"DeleteTokenService FirebaseInstance FirebaseInstanceId is [{firebaseInstance}]", LogType.DEBUG);
                firebaseInstance.DeleteInstanceId();
                dLogger.WriteLineTime($"DeleteTokenService FirebaseInstanceId.Instance deleted", LogType.DEBUG);
                // Apply updates the in-memory preferences at once, so the read just below already
                // sees the empty string even though the disk write may come later.
                saveTokenToPrefs("");
                string deletedToken = getTokenFromPrefs();
                dLogger.WriteLineTime($"Token deleted. Proof: {(string.IsNullOrEmpty(deletedToken) ? "<empty>" : "<present>")}",LogType.DEBUG);
                // The new token is not saved to preferences here. It is only handed to AppService,
                // and only when it is non-empty. A null or empty result is just logged.
                var newRegToken = FirebaseInstanceId.Instance.GetToken(senderId, "FCM");
                if (!string.IsNullOrEmpty(newRegToken))
                {
                    Intent i = new Intent(this, typeof(AppService));
                    i.PutExtra(AppService.PARAM_IN_TOKEN, newRegToken);
                    WakefulIntentService.sendWakefulWork(this, i);
                }

                dLogger.WriteLineTime($"Getting new token = [{(string.IsNullOrEmpty(newRegToken) ? "<empty>" : "<present>")}]", LogType.DEBUG);
            }
            catch (Exception ex)
            {
                
                dLogger.WriteLineTime($"DeleteTokenService ERROR: [{ex.ToString()}]", LogType.ERROR);
            }
            finally
            {
                // This sits in finally so the signal is sent on success and after a logged
                // exception alike.
                if (MyLoadTask.EventHandler != null)
                    MyLoadTask.EventHandler.Set();
            }
        }

        /// <summary>
        /// Apply returns without waiting for the disk write.
        /// </summary>
        private void saveTokenToPrefs(string _token)
        {
            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(this);
            ISharedPreferencesEditor editor = prefs.Edit();

            editor.PutString("registration_id", _token);
            editor.Apply();
        }
        private string getTokenFromPrefs()
        {
            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(this);
            // Returns null if nothing was ever stored, and an empty string after a reset. Both are
            // logged as "<empty>".
            return prefs.GetString("registration_id", null);
        }
        
    }
}
