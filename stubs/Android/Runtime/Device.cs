// Stand-in for the Android platform: the phone (main thread loop, data folder, task stack, services, broadcasts).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace StandIn
{
    public sealed partial class Device
    {
        public static Device Current { get; private set; }
        public Assembly AppAssembly { get; }
        public Type[] AppTypes { get; }
        public string AppDir { get; }
        public string DataDir { get; }
        public string FilesDir { get; }
        public string CacheDir { get; }
        public string ExternalFilesDir { get; }
        public string PrefsDir { get; }
        public string PackageName { get; }
        public Application Application { get; private set; }
        public readonly List<string> Toasts = new List<string>(), Logcat = new List<string>();
        public readonly List<Intent> OtherAppIntents = new List<Intent>();
        public readonly List<Activity> Activities = new List<Activity>();
        public readonly Dictionary<string, Java.Lang.Object> SystemServices = new Dictionary<string, Java.Lang.Object>();
        public Activity TopActivity { get { lock (Activities) return Activities.LastOrDefault(a => !a.IsFinishing); } }

        readonly Thread main;
        readonly object gate = new object();
        readonly List<(long due, Action act)> queue = new List<(long, Action)>();
        readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        int workers;
        bool running, stopped;

        Device(Assembly app, string dataDir)
        {
            AppAssembly = app;
            try { AppTypes = app.GetTypes(); } catch (ReflectionTypeLoadException e) { AppTypes = e.Types.Where(t => t != null).ToArray(); }
            AppDir = Path.GetDirectoryName(app.Location);
            DataDir = Directory.CreateDirectory(dataDir).FullName;
            FilesDir = Dir("files"); CacheDir = Dir("cache"); ExternalFilesDir = Dir("external/files"); PrefsDir = Dir("shared_prefs");
            var manifest = Path.Combine(AppDir, "Properties", "AndroidManifest.xml");
            var m = File.Exists(manifest) ? Regex.Match(File.ReadAllText(manifest), "package=\"([^\"]+)\"") : Match.Empty;
            PackageName = m.Success ? m.Groups[1].Value : app.GetName().Name.ToLowerInvariant();
            main = new Thread(Loop) { IsBackground = true, Name = "main" };
            main.Start();
        }

        string Dir(string name) => Directory.CreateDirectory(Path.Combine(DataDir, name)).FullName;

        // Creates the phone: the [Application] class, then the launcher activity.
        public static Device Boot(Assembly app, string dataDir)
        {
            // the app parks pool threads in WaitOne while its dialogs are open: start new ones at once, as a phone's runtime does
            ThreadPool.SetMinThreads(64, 64);
            var d = Current = new Device(app, dataDir);
            d.RunOnMain(() =>
            {
                var t = d.AppTypes.FirstOrDefault(x => x.IsDefined(typeof(ApplicationAttribute)) && typeof(Application).IsAssignableFrom(x));
                d.Application = t == null ? new Application() : (Application)New(t);
                d.Application.Attach(new ContextImpl());
                d.Application.OnCreate();
            });
            var launcher = d.AppTypes.FirstOrDefault(x => x.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            if (launcher != null)
                d.StartActivity(null, new Intent(Intent.ActionMain).AddCategory(Intent.CategoryLauncher).SetClass(d.Application, launcher), -1);
            return d;
        }

        public void Stop() { lock (gate) { stopped = true; Monitor.PulseAll(gate); } }

        // ---- main thread ----
        public bool IsMainThread => Thread.CurrentThread == main;
        public void Post(Action action) => PostDelayed(action, 0);

        public void PostDelayed(Action action, long delayMillis)
        {
            lock (gate)
            {
                long due = clock.ElapsedMilliseconds + Math.Max(0, delayMillis);
                int i = queue.Count;
                while (i > 0 && queue[i - 1].due > due) i--;
                queue.Insert(i, (due, action));
                Monitor.PulseAll(gate);
            }
        }

        public void RunOnMain(Action action)
        {
            if (IsMainThread) { action(); return; }
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() => { try { action(); } catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); } finally { done.Set(); } });
                done.Wait();
            }
            error?.Throw();
        }

        // Waits until nothing is queued, running or working in the background (timers due after the wait excepted)
        // and that has held for 50 ms, so that short awaits outside the loop come back first.
        public bool WaitIdle(int ms)
        {
            if (IsMainThread) return false;
            long end = clock.ElapsedMilliseconds + ms, quietSince = -1;
            lock (gate)
                while (true)
                {
                    long now = clock.ElapsedMilliseconds;
                    bool pooled = ThreadPool.PendingWorkItemCount > 0;
                    bool idle = !running && workers == 0 && !pooled && (queue.Count == 0 || queue[0].due > end);
                    if (!idle) quietSince = -1;
                    else if (quietSince < 0) quietSince = now;
                    else if (now - quietSince >= 50 || now >= end) return true;
                    if (now >= end) return idle;
                    Monitor.Wait(gate, (int)Math.Min(end - now, idle ? 50 - (now - quietSince) : pooled ? 10 : int.MaxValue));
                }
        }

        // Background work the idle wait knows of (AsyncTask, IntentService, downloads, page loads ...).
        public void Busy(int delta) { lock (gate) { workers += delta; Monitor.PulseAll(gate); } }

        public void RunWorker(Action work)
        {
            Busy(1);
            new Thread(() => { try { work(); } catch (Exception e) { Crash(e); } finally { Busy(-1); } }) { IsBackground = true }.Start();
        }

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new MainContext(this));
            while (true)
            {
                Action a;
                lock (gate)
                {
                    while (true)
                    {
                        if (stopped) return;
                        long wait = queue.Count == 0 ? -1 : queue[0].due - clock.ElapsedMilliseconds;
                        if (queue.Count > 0 && wait <= 0) break;
                        running = false;
                        Monitor.PulseAll(gate);
                        Monitor.Wait(gate, (int)Math.Min(wait, int.MaxValue));
                    }
                    a = queue[0].act;
                    queue.RemoveAt(0);
                    running = true;
                }
                Call(a);
            }
        }

        sealed class MainContext : SynchronizationContext
        {
            readonly Device d;
            public MainContext(Device d) { this.d = d; }
            public override void Post(SendOrPostCallback cb, object state) => d.Post(() => cb(state));
            public override void Send(SendOrPostCallback cb, object state) => d.RunOnMain(() => cb(state));
            public override SynchronizationContext CreateCopy() => this;
        }

        /// <summary>
        /// An exception thrown here is only logged and the loop goes on with the next message,
        /// unlike Android, where an uncaught exception on the main thread ends the app's process.
        /// </summary>
        internal void Call(Action a) { try { a(); } catch (Exception e) { Crash(e); } }

        public void Crash(Exception e)
        {
            AddLog("E/AndroidRuntime: " + e);
            Console.Error.WriteLine("E/AndroidRuntime: " + e);
        }

        public void AddLog(string line)
        {
            lock (Logcat)
            {
                Logcat.Add(line);
                try { File.AppendAllText(Path.Combine(DataDir, "logcat.txt"), line + "\n"); } catch (IOException) { }
            }
        }

        // ---- components ----
        internal static object New(Type t) => t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
            ? Activator.CreateInstance(t, true) : Activator.CreateInstance(t, IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer);

        static string NameOf(Type t) => t.GetCustomAttributes().Select(a => a.GetType().GetProperty("Name")?.GetValue(a) as string).FirstOrDefault(n => n != null);

        Type Resolve(Intent i, Type kind)
        {
            var c = i.Component?.ClassName;
            if (c != null) return AppTypes.FirstOrDefault(t => kind.IsAssignableFrom(t) && !t.IsAbstract && (t.FullName == c || NameOf(t) == c));
            if (i.Package != null && i.Package != PackageName) return null;
            return Matching(i, kind).FirstOrDefault();
        }

        IEnumerable<Type> Matching(Intent i, Type kind) => AppTypes
            .Where(t => kind.IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttributes<IntentFilterAttribute>().Any(f => Matches(f, i)))
            .OrderByDescending(t => t.GetCustomAttributes<IntentFilterAttribute>().Max(f => f.Priority));

        // Intent filter rules: action, categories, then scheme/host/path pattern/mime type (a type-less intent passes "*/*").
        static bool Matches(IntentFilterAttribute f, Intent i)
        {
            if (i.Action == null || f.Actions == null || !f.Actions.Contains(i.Action)) return false;
            // CategoryDefault is skipped, so a filter that does not declare it still matches.
            // Android instead requires an activity's filter to declare CATEGORY_DEFAULT before an
            // implicit startActivity can reach it.
            if (i.Categories.Any(c => c != Intent.CategoryDefault && !(f.Categories ?? Array.Empty<string>()).Contains(c))) return false;
            if (f.DataScheme == null && f.DataMimeType == null) return i.Data == null && i.Type == null;
            System.Uri.TryCreate(i.Data?.ToString(), UriKind.Absolute, out var u);
            if (f.DataScheme != null && !string.Equals(u?.Scheme, f.DataScheme, StringComparison.OrdinalIgnoreCase)) return false;
            if (f.DataHost != null && f.DataHost != "*" && !string.Equals(u?.Host, f.DataHost, StringComparison.OrdinalIgnoreCase)) return false;
            if (f.DataPathPattern != null && !Regex.IsMatch(System.Uri.UnescapeDataString(u?.AbsolutePath ?? ""), "^(?:" + f.DataPathPattern + ")$", RegexOptions.IgnoreCase)) return false;
            var m = f.DataMimeType;
            return m == null || m == "*/*" || i.Type != null && (m == i.Type || m.EndsWith("/*") && i.Type.StartsWith(m.Substring(0, m.Length - 1)));
        }

        public ComponentName ResolveActivity(Intent i)
        {
            var t = i.Action == Intent.ActionChooser ? null : Resolve(i, typeof(Activity));
            return t != null ? new ComponentName(PackageName, t.FullName) : null;
        }

        // ---- activities: one task stack, bottom first ----
        readonly Dictionary<Intent, (Activity caller, int request)> otherApps = new Dictionary<Intent, (Activity, int)>();

        public void StartActivity(Context from, Intent intent, int request) => Post(() => Launch(from as Activity, intent, request));

        void Launch(Activity caller, Intent intent, int request)
        {
            var t = intent.Action == Intent.ActionChooser ? null : Resolve(intent, typeof(Activity));
            // An intent that resolves to no activity here is recorded in OtherAppIntents and
            // logged, and nothing is thrown. On Android, startActivity throws
            // ActivityNotFoundException when nothing can handle the intent.
            if (t == null)
            {
                lock (OtherAppIntents) OtherAppIntents.Add(intent);
                if (caller != null && request >= 0) otherApps[intent] = (caller, request);
                AddLog("I/ActivityTaskManager: START other app " + intent);
                return;
            }
            var f = intent.Flags;
            var attr = t.GetCustomAttribute<ActivityAttribute>();
            var mode = attr?.LaunchMode ?? LaunchMode.Multiple;
            var top = TopActivity;
            if ((f & ActivityFlags.ClearTask) != 0 && (f & ActivityFlags.NewTask) != 0)
                foreach (var a in Activities) Drop(a);
            var old = Activities.LastOrDefault(a => a.GetType() == t && !a.IsFinishing);
            if (old != null)
            {
                bool reuse = false;
                if ((f & ActivityFlags.ClearTop) != 0 || mode == LaunchMode.SingleTask)
                {
                    foreach (var a in Activities.SkipWhile(a => a != old).Skip(1)) Drop(a);
                    reuse = mode != LaunchMode.Multiple || (f & ActivityFlags.SingleTop) != 0;
                    if (!reuse) Drop(old);
                }
                else if ((f & ActivityFlags.ReorderToFront) != 0)
                {
                    lock (Activities) { Activities.Remove(old); Activities.Add(old); }
                    reuse = true;
                }
                else reuse = old == top && ((f & ActivityFlags.SingleTop) != 0 || mode == LaunchMode.SingleTop);
                if (reuse)
                {
                    foreach (var a in Activities.ToList()) if (a.stage == 3) a.Drive(2);
                    Call(() => old.NewIntent(intent));
                    Settle();
                    return;
                }
            }
            if (top != null && (top.noHistory || (top.Intent?.Flags & ActivityFlags.NoHistory) != 0)) Drop(top);
            foreach (var a in Activities.ToList()) if (a.stage == 3) a.Drive(2);
            var act = (Activity)New(t);
            act.Intent = intent;
            act.noHistory = attr?.NoHistory == true;
            if (request >= 0) { act.resultTo = caller; act.request = request; }
            Create(act, Activities.Count, null);
        }

        void Create(Activity act, int index, Bundle state)
        {
            act.Attach(new ContextImpl());
            lock (Activities) Activities.Insert(Math.Min(index, Activities.Count), act);
            act.stage = 1;
            Call(() => act.Create(state));
            Lifecycle(c => c.OnActivityCreated(act, state));
            Settle();
        }

        internal void Lifecycle(Action<Application.IActivityLifecycleCallbacks> call)
        {
            foreach (var c in Application?.callbacks.ToList() ?? new List<Application.IActivityLifecycleCallbacks>()) Call(() => call(c));
        }

        // Brings every activity to the state its place asks for: the top resumed, finishing ones destroyed, the rest stopped.
        internal void Settle()
        {
            var top = TopActivity;
            foreach (var a in Activities.ToList()) if (a != top && a.stage == 3) a.Drive(2);
            if (top != null)
            {
                if (top.results.Count > 0)
                {
                    top.Drive(2);
                    foreach (var r in top.results.ToList()) Call(() => top.DeliverResult(r.request, r.code, r.data));
                    top.results.Clear();
                }
                top.Drive(3);
            }
            foreach (var a in Activities.ToList()) if (a != top) a.Drive(a.IsFinishing ? 0 : 1);
        }

        void Drop(Activity a) { a.finishing = true; Finished(a); }

        internal void Finished(Activity a)
        {
            if (a.resultTo != null && !a.resultTo.IsDestroyed) a.resultTo.results.Add((a.request, a.resultCode, a.resultData));
            a.resultTo = null;
        }

        internal void Recreate(Activity a)
        {
            if (a.IsDestroyed) return;
            int i = Activities.IndexOf(a);
            var n = (Activity)New(a.GetType());
            n.Intent = a.Intent; n.resultTo = a.resultTo; n.request = a.request; n.noHistory = a.noHistory;
            a.resultTo = null;
            a.Drive(0);
            Create(n, i, new Bundle());
        }

        // An app outside this one answers an intent started for a result (edit, chooser ...): that intent or (null) the
        // last one still waiting; false when it does not wait. Call it on the main thread.
        public bool AnswerOtherApp(Intent intent, Result code, Intent data = null)
        {
            lock (OtherAppIntents) intent ??= OtherAppIntents.LastOrDefault(otherApps.ContainsKey);
            if (intent == null || !otherApps.Remove(intent, out var x)) return false;
            if (x.caller.IsDestroyed) return true;
            x.caller.results.Add((x.request, code, data));
            Settle();
            return true;
        }

        // ---- services ----
        readonly Dictionary<Type, Service> services = new Dictionary<Type, Service>();
        readonly List<(IServiceConnection conn, Service service, Intent intent)> bindings = new List<(IServiceConnection, Service, Intent)>();

        Service GetService(Type t)
        {
            if (services.TryGetValue(t, out var s)) return s;
            s = services[t] = (Service)New(t);
            s.Attach(new ContextImpl());
            s.OnCreate();
            return s;
        }

        public ComponentName StartService(Intent i)
        {
            // Resolve falls back to intent filters, so an implicit intent can start a service
            // here, and the same holds in BindService. Android 5.0 and later throw
            // IllegalArgumentException for an implicit service intent.
            var t = Resolve(i, typeof(Service));
            if (t == null) { AddLog("W/ActivityManager: Unable to start service " + i + ": not found"); return null; }
            Post(() => { var s = GetService(t); s.started = true; int id = ++s.startId; s.OnStartCommand(i, 0, id); });
            return new ComponentName(PackageName, t.FullName);
        }

        internal void Stop(Service s)
        {
            s.started = false;
            if (bindings.Any(b => b.service == s) || !services.Remove(s.GetType())) return;
            s.OnDestroy();
        }

        public bool BindService(Intent i, IServiceConnection conn)
        {
            var t = Resolve(i, typeof(Service));
            if (t == null) return false;
            Post(() =>
            {
                var s = GetService(t);
                var binder = s.OnBind(i);
                bindings.Add((conn, s, i));
                conn.OnServiceConnected(new ComponentName(PackageName, t.FullName), binder);
            });
            return true;
        }

        public void UnbindService(IServiceConnection conn) => Post(() =>
        {
            foreach (var b in bindings.Where(x => x.conn == conn).ToList())
            {
                bindings.Remove(b);
                if (bindings.Any(x => x.service == b.service)) continue;
                b.service.OnUnbind(b.intent);
                if (!b.service.started) Stop(b.service);
            }
        });

        // ---- broadcasts ----
        readonly List<(BroadcastReceiver receiver, IntentFilter filter, Context context)> receivers = new List<(BroadcastReceiver, IntentFilter, Context)>();

        internal void Register(BroadcastReceiver r, IntentFilter f, Context c) { lock (receivers) receivers.Add((r, f, c)); }
        internal void Unregister(BroadcastReceiver r) { lock (receivers) receivers.RemoveAll(x => x.receiver == r); }

        // Manifest receivers (a new instance each time) and registered receivers get OnReceive on the main thread.
        public void SendBroadcast(Intent i) => Post(() =>
        {
            bool explicitly = i.Component != null;
            var types = explicitly ? new[] { Resolve(i, typeof(BroadcastReceiver)) }.Where(t => t != null) : Matching(i, typeof(BroadcastReceiver));
            foreach (var t in types.Where(t => t.GetConstructor(Type.EmptyTypes) != null).ToList())
                Call(() => ((BroadcastReceiver)Activator.CreateInstance(t)).OnReceive(Application, i));
            if (explicitly) return;
            List<(BroadcastReceiver receiver, IntentFilter filter, Context context)> now;
            lock (receivers) now = receivers.Where(x => x.filter.Matches(i)).OrderByDescending(x => x.filter.Priority).ToList();
            foreach (var x in now) Call(() => x.receiver.OnReceive(x.context, i));
        });

        // ---- system services and preferences ----
        static readonly Dictionary<string, string> serviceTypes = new Dictionary<string, string>
        {
            [Context.ActivityService] = "Android.App.ActivityManager", [Context.ConnectivityService] = "Android.Net.ConnectivityManager",
            [Context.DisplayService] = "Android.Hardware.Display.DisplayManager", [Context.DownloadService] = "Android.App.DownloadManager",
            [Context.InputMethodService] = "Android.Views.InputMethods.InputMethodManager", [Context.LayoutInflaterService] = "Android.Views.LayoutInflater",
            [Context.NotificationService] = "Android.App.NotificationManager", [Context.PowerService] = "Android.OS.PowerManager",
            [Context.PrintService] = "Android.Print.PrintManager", [Context.TelephonyService] = "Android.Telephony.TelephonyManager",
            [Context.WifiService] = "Android.Net.Wifi.WifiManager",
        };

        // Registered objects first; else the stand-in class of that service, made with (Context) or no arguments.
        public Java.Lang.Object GetSystemService(Context from, string name)
        {
            lock (SystemServices)
            {
                if (name == null) return null;
                if (SystemServices.TryGetValue(name, out var s)) return s;
                var t = serviceTypes.TryGetValue(name, out var tn) ? typeof(Device).Assembly.GetType(tn) : null;
                if (t == null || t.IsAbstract) return null;
                bool perContext = name == Context.LayoutInflaterService;
                var k = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Context) }, null);
                s = (Java.Lang.Object)(k != null ? k.Invoke(new object[] { perContext ? from : Application ?? from }) : Activator.CreateInstance(t, true));
                if (!perContext) SystemServices[name] = s;
                return s;
            }
        }

        readonly Dictionary<string, SharedPreferences> prefs = new Dictionary<string, SharedPreferences>();

        public ISharedPreferences GetSharedPreferences(string name)
        {
            lock (prefs)
            {
                if (!prefs.TryGetValue(name, out var p)) prefs[name] = p = new SharedPreferences(Path.Combine(PrefsDir, name + ".xml"));
                return p;
            }
        }

        // content://<authority>/root/<absolute path> (what FileProvider hands out) or file:// -> the file
        public string FileOf(Android.Net.Uri uri)
        {
            if (!System.Uri.TryCreate(uri?.ToString(), UriKind.Absolute, out var u)) return null;
            var path = System.Uri.UnescapeDataString(u.AbsolutePath);
            if (u.Scheme == "file") return u.LocalPath;
            return u.Scheme == "content" && path.StartsWith("/root/") ? path.Substring(5) : null;
        }
    }

    sealed class ContextImpl : Context { }
}
