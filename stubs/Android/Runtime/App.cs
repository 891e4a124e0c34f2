// Stand-in for the Android platform: Android.App components (application, activities, services) and the manifest attributes.
using System;
using System.Collections.Generic;
using System.Threading;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;

namespace Android.App
{
    public enum Result { Canceled = 0, FirstUser = 1, Ok = -1 }
    public enum StartCommandResult { StickyCompatibility = 0, Sticky = 1, NotSticky = 2, RedeliverIntent = 3 }
    [Flags] public enum StartCommandFlags { Redelivery = 1, Retry = 2 }

    public partial class Application
    {
        internal readonly List<IActivityLifecycleCallbacks> callbacks = new List<IActivityLifecycleCallbacks>();
        public Application() { }
        public Application(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public static Context Context => StandIn.Device.Current?.Application;
        public virtual void OnCreate() { }
        public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) { lock (callbacks) callbacks.Add(callback); }

        public partial interface IActivityLifecycleCallbacks
        {
            void OnActivityCreated(Activity activity, Bundle savedInstanceState);
            void OnActivityDestroyed(Activity activity);
            void OnActivityPaused(Activity activity);
            void OnActivityResumed(Activity activity);
            void OnActivitySaveInstanceState(Activity activity, Bundle outState);
            void OnActivityStarted(Activity activity);
            void OnActivityStopped(Activity activity);
        }
    }

    public partial class Activity
    {
        // lifecycle stage: 0 gone, 1 created/stopped, 2 started, 3 resumed
        internal int stage, request = -1;
        internal bool finishing, destroyed, noHistory;
        internal Activity resultTo;
        internal Result resultCode = Result.Canceled;
        internal Intent resultData;
        internal readonly List<(int request, Result code, Intent data)> results = new List<(int, Result, Intent)>();
        static StandIn.Device D => StandIn.Device.Current;

        public Activity() { }
        public Activity(IntPtr javaReference, JniHandleOwnership transfer) { }

        public virtual Intent Intent { get; set; }
        public Application Application => D.Application;
        public bool IsFinishing => finishing;
        public bool IsDestroyed => destroyed;

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data) { }
        public virtual void OnConfigurationChanged(Android.Content.Res.Configuration newConfig) { }
        [Obsolete] public virtual void OnBackPressed() => Finish();

        internal void Create(Bundle b) => OnCreate(b);
        internal void NewIntent(Intent i) => OnNewIntent(i);
        internal void DeliverResult(int r, Result c, Intent d) => OnActivityResult(r, c, d);

        // Steps the lifecycle up or down to the stage, telling the application's callbacks.
        internal void Drive(int to)
        {
            var d = D;
            while (stage < to && !destroyed)
            {
                // A stopped activity that comes back to stage 2 gets only OnStart in this stub;
                // Android calls onRestart before onStart in that case.
                if (stage == 1)
                {
                    stage = 2; d.Call(OnStart); d.Lifecycle(c => c.OnActivityStarted(this));
                }
                else { stage = 3; d.Call(OnResume); d.Lifecycle(c => c.OnActivityResumed(this)); }
            }
            while (stage > to)
            {
                if (stage == 3) { stage = 2; d.Call(OnPause); d.Lifecycle(c => c.OnActivityPaused(this)); }
                else if (stage == 2)
                {
                    stage = 1;
                    d.Call(OnStop); d.Lifecycle(c => c.OnActivityStopped(this));
                }
                else
                {
                    stage = 0; finishing = true; destroyed = true;
                    d.Call(OnDestroy); d.Lifecycle(c => c.OnActivityDestroyed(this));
                    lock (d.Activities) d.Activities.Remove(this);
                }
            }
        }

        public override void StartActivity(Intent intent) => D.StartActivity(this, intent, -1);
        public virtual void StartActivityForResult(Intent intent, int requestCode) => D.StartActivity(this, intent, requestCode);
        public void SetResult([GeneratedEnum] Result resultCode) => SetResult(resultCode, null);
        public void SetResult([GeneratedEnum] Result resultCode, Intent data) { this.resultCode = resultCode; resultData = data; }

        public virtual void Finish()
        {
            if (finishing) return;
            finishing = true;
            var d = D;
            if (d.IsMainThread) d.Finished(this); else d.Post(() => d.Finished(this));
            d.Post(d.Settle);
        }

        public virtual void Recreate() { if (!destroyed) D.Post(() => D.Recreate(this)); }

        public void RunOnUiThread(Action action) { if (D.IsMainThread) action(); else D.Post(action); }
    }

    public abstract partial class Service
    {
        internal bool started;
        internal int startId;
        protected Service() { }
        protected Service(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public Application Application => StandIn.Device.Current.Application;
        public virtual void OnCreate() { }
        public virtual StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public abstract IBinder OnBind(Intent intent);
        public virtual bool OnUnbind(Intent intent) => false;
        public virtual void OnDestroy() { }
        public virtual void OnTaskRemoved(Intent rootIntent) { }
    }

    // OnHandleIntent runs on one worker thread, intent after intent; the service stops when the queue is empty.
    public abstract partial class IntentService
    {
        readonly Queue<Intent> work = new Queue<Intent>();
        bool working;
        protected IntentService() { }
        /// <summary>
        /// The name is ignored in this stub. Android's IntentService names its worker thread after
        /// it, while the thread here takes the class name.
        /// </summary>
        protected IntentService(string name) { }
        protected IntentService(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        protected abstract void OnHandleIntent(Intent intent);
        public override IBinder OnBind(Intent intent) => null;

        /// <summary>
        /// The flags and startId are ignored in this stub, and the result is always NotSticky.
        /// Android stops the service with each intent's start id, and it returns RedeliverIntent
        /// once intent redelivery is turned on.
        /// </summary>
        public override StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId)
        {
            var d = StandIn.Device.Current;
            lock (work)
            {
                work.Enqueue(intent);
                if (working) return StartCommandResult.NotSticky;
                working = true;
            }
            d.Busy(1);
            new Thread(() =>
            {
                while (true)
                {
                    Intent next;
                    lock (work)
                    {
                        if (work.Count == 0)
                        {
                            working = false;
                            d.Post(() => { lock (work) if (!working) d.Stop(this); });
                            d.Busy(-1);
                            return;
                        }
                        next = work.Dequeue();
                    }
                    try { OnHandleIntent(next); } catch (Exception e) { d.Crash(e); }
                }
            }) { IsBackground = true, Name = GetType().Name }.Start();
            return StartCommandResult.NotSticky;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class ApplicationAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class ActivityAttribute : Attribute
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string Icon { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public bool Exported { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class BroadcastReceiverAttribute : Attribute
    {
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string DataHost { get; set; }
        public string DataPathPattern { get; set; }
        public string DataMimeType { get; set; }
        public int Priority { get; set; }
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }
    [Flags] public enum ConfigChanges { Mcc = 1, Mnc = 2, Locale = 4, Touchscreen = 8, Keyboard = 16, KeyboardHidden = 32, Navigation = 64, Orientation = 128, ScreenLayout = 256, UiMode = 512, ScreenSize = 1024, SmallestScreenSize = 2048, Density = 4096, LayoutDirection = 8192, FontScale = 1073741824 }
}

namespace Plugin.CurrentActivity
{
    public partial interface ICurrentActivity { Android.App.Activity Activity { get; } }

    public static partial class CrossCurrentActivity
    {
        public static ICurrentActivity Current { get; } = new Impl();
        sealed class Impl : ICurrentActivity { public Android.App.Activity Activity => StandIn.Device.Current?.TopActivity; }
    }
}
