// Stand-in for the Android platform: system services (power, display, activities, accounts, telephony, jobs, log).
using System.Collections.Generic;
using System.Linq;
using Android.Content;

namespace Android.OS
{
    public enum WakeLockFlags { Partial = 1, ScreenDim = 6, ScreenBright = 10, Full = 26, AcquireCausesWakeup = 0x10000000, OnAfterRelease = 0x20000000 }

    public partial class PowerManager : Java.Lang.Object
    {
        /// <summary>
        /// The level and flags are ignored here, so acquiring a lock never turns the screen on or
        /// keeps it bright as Android does for the screen levels.
        /// </summary>
        public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag) => new WakeLock(tag);

        public sealed partial class WakeLock : Java.Lang.Object
        {
            readonly string tag;
            int count;
            internal WakeLock(string tag) { this.tag = tag; }
            public bool IsHeld { get { lock (this) return count > 0; } }

            public void Acquire()
            {
                lock (this) count++;
                System.Threading.Interlocked.Increment(ref StandIn.Device.Current.WakeLocksHeld);
            }

            public void Release()
            {
                lock (this)
                {
                    if (count == 0) throw new Java.Lang.RuntimeException("WakeLock under-locked " + tag);
                    count--;
                }
                System.Threading.Interlocked.Decrement(ref StandIn.Device.Current.WakeLocksHeld);
            }
        }
    }

    public partial class PersistableBundle : Java.Lang.Object { }
}

namespace Android.Views
{
    public enum DisplayState { Unknown = 0, Off = 1, On = 2, Doze = 3, DozeSuspend = 4 }

    public partial class Display
    {
        /// <summary>
        /// Only On or Off is reported here, never Doze or DozeSuspend, which Android reports while
        /// the device dozes.
        /// </summary>
        public DisplayState State => StandIn.Device.Current.ScreenOn ? DisplayState.On : DisplayState.Off;
    }
}

namespace Android.Hardware.Display
{
    public partial class DisplayManager : Java.Lang.Object
    {
        public Android.Views.Display[] GetDisplays() => new[] { new Android.Views.Display() };
    }
}

namespace Android.App
{
    public partial class ActivityManager : Java.Lang.Object
    {
        // The device has one task: its activity stack, bottom first.
        static List<Activity> Stack() { lock (StandIn.Device.Current.Activities) return StandIn.Device.Current.Activities.Where(a => !a.IsFinishing).ToList(); }

        static ComponentName Component(Activity a) => new ComponentName(StandIn.Device.Current.PackageName, Java.Lang.Class.FromType(a.GetType()).CanonicalName);

        public IList<RunningTaskInfo> GetRunningTasks(int maxNum)
        {
            var s = Stack();
            return s.Count == 0 || maxNum < 1 ? new List<RunningTaskInfo>()
                : new List<RunningTaskInfo> { new RunningTaskInfo { BaseActivity = Component(s[0]) } };
        }

        public IList<AppTask> AppTasks => Stack().Count == 0 ? new List<AppTask>() : new List<AppTask> { new AppTask() };

        /// <summary>
        /// The argument is left unfilled here, while Android writes the available and total memory
        /// and the low-memory state into it.
        /// </summary>
        public void GetMemoryInfo(MemoryInfo outInfo) { }

        public partial class MemoryInfo : Java.Lang.Object { }

        public partial class RunningTaskInfo : Java.Lang.Object
        {
            public ComponentName BaseActivity { get; internal set; }
        }

        public partial class AppTask : Java.Lang.Object
        {
            /// <summary>
            /// This does nothing here, while Android hides or shows the task in the recents screen.
            /// </summary>
            public void SetExcludeFromRecents(bool exclude) { }
        }
    }
}

namespace Android.App.Job
{
    public enum NetworkType { None = 0, Any = 1, Unmetered = 2, NotRoaming = 3, Cellular = 4 }

    public sealed partial class JobParameters : Java.Lang.Object
    {
        public int JobId { get; }
        public Android.OS.PersistableBundle Extras { get; }
    }

    public partial class JobInfo : Java.Lang.Object
    {
        public sealed partial class Builder : Java.Lang.Object
        {
            public Builder(int jobId, ComponentName jobService) { }
            public Builder SetMinimumLatency(long minLatencyMillis) => this;
            public Builder SetOverrideDeadline(long maxExecutionDelayMillis) => this;
            public Builder SetRequiredNetworkType(NetworkType networkType) => this;
        }
    }
}

namespace Android.Accounts
{
    public partial class Account : Java.Lang.Object
    {
        public Account(string name, string type) { Name = name; Type = type; }
        public string Name { get; }
        public string Type { get; }
    }

    public partial class AccountManager : Java.Lang.Object
    {
        public static AccountManager Get(Context context) => new AccountManager();
        public Account[] GetAccounts() { lock (StandIn.Device.Current.Accounts) return StandIn.Device.Current.Accounts.ToArray(); }
    }
}

namespace Android.Telephony
{
    public enum NetworkType { Unknown = 0, Gprs = 1, Edge = 2, Umts = 3, Hspa = 10, Lte = 13, Hspap = 15, Nr = 20 }

    public partial class TelephonyManager : Java.Lang.Object
    {
        public NetworkType NetworkType => StandIn.Device.Current.MobileNetwork;
    }
}

namespace Android.Util
{
    public enum LogPriority { Verbose = 2, Debug = 3, Info = 4, Warn = 5, Error = 6, Assert = 7 }

    public sealed partial class Log : Java.Lang.Object
    {
        public static int Debug(string tag, string msg) => WriteLine(LogPriority.Debug, tag, msg);
        public static int Info(string tag, string msg) => WriteLine(LogPriority.Info, tag, msg);
        public static int Error(string tag, string msg) => WriteLine(LogPriority.Error, tag, msg);

        // One logcat line, "D/tag: message", appended to the device's logcat.
        public static int WriteLine(LogPriority priority, string tag, string msg)
        {
            string line = "VDIWEA"[(int)priority - 2] + "/" + tag + ": " + msg;
            StandIn.Device.Current.AddLog(line);
            return line.Length;
        }
    }
}

