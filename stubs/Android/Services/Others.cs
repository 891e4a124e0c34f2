// Stand-in for the Android platform's plug-ins: launcher badge, audio player, barcode camera, Firebase.
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Android.Content;

namespace XamarinShortcutBadger
{
    public sealed partial class ShortcutBadger : Java.Lang.Object
    {
        public static bool ApplyCount(Context context, int badgeCount)
        {
            var d = StandIn.Device.Current;
            if (!d.BadgeSupported) return false;
            d.Badge = badgeCount;
            return true;
        }

        public static bool IsBadgeCounterSupported(Context context) => StandIn.Device.Current.BadgeSupported;
    }
}

namespace Plugin.SimpleAudioPlayer
{
    public partial interface ISimpleAudioPlayer : System.IDisposable
    {
        bool Load(Stream audioStream);
        void Play();
    }

    public static partial class CrossSimpleAudioPlayer
    {
        public static ISimpleAudioPlayer Current { get; } = new Player();

        // Counts the sounds played on the device (a sound plays only once one is loaded).
        sealed class Player : ISimpleAudioPlayer
        {
            bool loaded;
            public bool Load(Stream audioStream) => loaded = audioStream != null;
            public void Play() { if (loaded) System.Threading.Interlocked.Increment(ref StandIn.Device.Current.SoundsPlayed); }
            public void Dispose() { }
        }
    }
}

namespace ZXing.Mobile
{
    // Scan opens the device's camera (StandIn.Device.Scanner) until the device sees a code (Device.Camera) or Cancel.
    public partial class MobileBarcodeScanner
    {
        TaskCompletionSource<Result> scan;

        public bool IsTorchOn { get; private set; }

        public Task<Result> Scan()
        {
            scan?.TrySetResult(null);
            scan = new TaskCompletionSource<Result>(TaskCreationOptions.RunContinuationsAsynchronously);
            StandIn.Device.Current.Scanner = this;
            return scan.Task;
        }

        public void Cancel() => Finish(null);

        public void Torch(bool on) { if (StandIn.Device.Current.Scanner == this) IsTorchOn = on; }

        internal void Finish(Result result)
        {
            var d = StandIn.Device.Current;
            if (d.Scanner == this) d.Scanner = null;
            IsTorchOn = false;
            scan?.TrySetResult(result);
        }
    }
}

namespace Firebase
{
    public sealed partial class FirebaseApp : Java.Lang.Object
    {
        public static IList<FirebaseApp> GetApps(Context context) { lock (StandIn.Device.Current.FirebaseApps) return StandIn.Device.Current.FirebaseApps.ToArray(); }

        /// <summary>
        /// Each call adds another app here, while Firebase throws IllegalStateException when the
        /// default app already exists.
        /// </summary>
        public static FirebaseApp InitializeApp(Context context, FirebaseOptions options)
        {
            var a = new FirebaseApp();
            lock (StandIn.Device.Current.FirebaseApps) StandIn.Device.Current.FirebaseApps.Add(a);
            return a;
        }
    }

    public sealed partial class FirebaseOptions : Java.Lang.Object
    {
        public sealed partial class Builder : Java.Lang.Object
        {
            /// <summary>
            /// Each setter here ignores its value and Build returns empty options, unlike Firebase,
            /// whose builder keeps them for the app it initializes.
            /// </summary>
            public Builder SetApplicationId(string applicationId) => this;
            public Builder SetApiKey(string apiKey) => this;
            public Builder SetDatabaseUrl(string databaseUrl) => this;
            public Builder SetGcmSenderId(string gcmSenderId) => this;
            public FirebaseOptions Build() => new FirebaseOptions();
        }
    }
}

namespace Firebase.Messaging
{
    // The app's messaging service: Firebase creates it and hands it each data message sent to the device's token.
    public abstract partial class FirebaseMessagingService : Android.App.Service
    {
        public override Android.OS.IBinder OnBind(Intent intent) => null;
        public virtual void OnMessageReceived(RemoteMessage message) { }
    }

    public sealed partial class RemoteMessage : Java.Lang.Object
    {
        internal RemoteMessage(IDictionary<string, string> data) { Data = data; }
        public IDictionary<string, string> Data { get; }
    }
}

namespace Firebase.Iid
{
    // One random token per device (kept in its data folder) until DeleteInstanceId.
    public partial class FirebaseInstanceId : Java.Lang.Object
    {
        public static FirebaseInstanceId Instance { get; } = new FirebaseInstanceId();

        static string File => Path.Combine(StandIn.Device.Current.DataDir, "fcm_token");

        /// <summary>
        /// Both arguments are ignored here, so every sender and scope gets the same token, while
        /// Firebase issues a token per authorized entity and scope.
        /// </summary>
        public string GetToken(string authorizedEntity, string scope)
        {
            lock (Instance)
            {
                if (!System.IO.File.Exists(File))
                    System.IO.File.WriteAllText(File, System.Guid.NewGuid().ToString("N").Substring(0, 11) + ":APA91b" + System.Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(96)).Replace('+', '-').Replace('/', '_').TrimEnd('='));
                return System.IO.File.ReadAllText(File);
            }
        }

        public void DeleteInstanceId()
        {
            lock (Instance) System.IO.File.Delete(File);
        }
    }
}
