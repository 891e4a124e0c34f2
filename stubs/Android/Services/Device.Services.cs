// Stand-in for the Android platform: the phone's system-service state (notifications, accounts, certificates, sensors).
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Android.App;

namespace StandIn
{
    public sealed partial class Device
    {
        // Posted notifications in the shade (lock the list to read it from another thread).
        public readonly List<Notification> Notifications = new List<Notification>();
        internal readonly Dictionary<string, NotificationChannel> Channels = new Dictionary<string, NotificationChannel>();
        internal readonly List<PendingIntent> PendingIntents = new List<PendingIntent>();

        public readonly List<Android.Accounts.Account> Accounts = new List<Android.Accounts.Account>();
        // Client certificates the user installed in the system KeyChain: alias -> certificate with private key.
        public readonly Dictionary<string, X509Certificate2> InstalledCertificates = new Dictionary<string, X509Certificate2>();
        internal readonly Dictionary<string, (Java.Security.IKey Key, Java.Security.Cert.Certificate[] Chain)> AndroidKeyStore = new Dictionary<string, (Java.Security.IKey, Java.Security.Cert.Certificate[])>();
        // Other apps installed next to this one (package, activity, actions they handle).
        public readonly List<Android.Content.PM.ResolveInfo> OtherApps = new List<Android.Content.PM.ResolveInfo>
        {
            new Android.Content.PM.ResolveInfo("com.android.email", "com.android.email.activity.ComposeActivityEmail", "android.intent.action.SENDTO", "android.intent.action.SEND"),
            new Android.Content.PM.ResolveInfo("com.android.documentsui", "com.android.documentsui.ViewerActivity", "android.intent.action.VIEW", "android.intent.action.EDIT", "android.intent.action.SEND"),
        };
        public readonly Dictionary<string, Android.Content.PM.ComponentEnabledState> ComponentStates = new Dictionary<string, Android.Content.PM.ComponentEnabledState>();
        internal readonly List<Firebase.FirebaseApp> FirebaseApps = new List<Firebase.FirebaseApp>();

        public bool ScreenOn = true, FingerprintHardware = true, FingerprintEnrolled = true, BadgeSupported = true;
        public Android.Telephony.NetworkType MobileNetwork = Android.Telephony.NetworkType.Lte;
        public int WakeLocksHeld, Badge, SoundsPlayed;
        // The biometric prompt on screen and the open barcode camera, or null.
        public Android.Hardware.Biometrics.BiometricPrompt Biometric;
        public ZXing.Mobile.MobileBarcodeScanner Scanner;

        Notification TakeNotification(int n)
        {
            lock (Notifications) return n >= 0 && n < Notifications.Count ? Notifications[n] : null;
        }

        // The user taps notification n (index in Notifications): its content intent is sent; auto-cancel removes it.
        public bool OpenNotification(int n)
        {
            var x = TakeNotification(n);
            if (x == null) return false;
            if ((x.Flags & NotificationFlags.AutoCancel) != 0) lock (Notifications) Notifications.Remove(x);
            x.ContentIntent?.Send();
            return true;
        }

        // The user swipes notification n away: it is removed and its delete intent is sent.
        public bool DismissNotification(int n)
        {
            var x = TakeNotification(n);
            if (x == null) return false;
            lock (Notifications) Notifications.Remove(x);
            x.DeleteIntent?.Send();
            return true;
        }

        // Firebase delivers a data message to the app's messaging service (MESSAGING_EVENT), off the main thread.
        public bool Push(IDictionary<string, string> data)
        {
            var t = Resolve(new Android.Content.Intent("com.google.firebase.MESSAGING_EVENT"), typeof(Firebase.Messaging.FirebaseMessagingService));
            if (t == null) return false;
            Post(() => { var s = (Firebase.Messaging.FirebaseMessagingService)GetService(t); RunWorker(() => s.OnMessageReceived(new Firebase.Messaging.RemoteMessage(data))); });
            return true;
        }

        // The user answers the biometric prompt: "ok" (recognised), "fail" (not recognised) or "cancel".
        public bool AnswerBiometric(string answer) => Biometric != null && Biometric.Answer(answer);

        // The barcode camera sees a code with this text.
        public bool Camera(string text)
        {
            var s = Scanner;
            if (s == null) return false;
            s.Finish(new ZXing.Result(text, System.Text.Encoding.UTF8.GetBytes(text), null, ZXing.BarcodeFormat.QR_CODE));
            return true;
        }
    }
}
