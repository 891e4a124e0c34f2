// Stand-in for the Android platform: Android.Content (contexts, intents, filters, receivers, preferences, content resolver).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.OS;
using Android.Runtime;

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 1, GrantWriteUriPermission = 2, GrantPersistableUriPermission = 64, ClearTask = 32768,
        NoAnimation = 65536, ReorderToFront = 131072,
        ClearTop = 67108864, NewTask = 268435456, SingleTop = 536870912, NoHistory = 1073741824,
    }
    [Flags] public enum ReceiverFlags { VisibleToInstantApps = 1, Exported = 2, NotExported = 4 }
    [Flags] public enum Bind { AutoCreate = 1 }
    public enum FileCreationMode { Private = 0 }
    public enum TrimMemory { RunningModerate = 5, RunningLow = 10, RunningCritical = 15, UiHidden = 20, Background = 40, Moderate = 60, Complete = 80 }

    public partial interface IComponentCallbacks
    {
        void OnConfigurationChanged(Android.Content.Res.Configuration newConfig);
        void OnLowMemory();
    }
    public partial interface IComponentCallbacks2 : IComponentCallbacks { void OnTrimMemory([GeneratedEnum] TrimMemory level); }

    public partial interface IServiceConnection
    {
        void OnServiceConnected(ComponentName name, IBinder service);
        void OnServiceDisconnected(ComponentName name);
    }

    public abstract partial class Context
    {
        public const string ActivityService = "activity", ConnectivityService = "connectivity", DisplayService = "display",
            DownloadService = "download", InputMethodService = "input_method", LayoutInflaterService = "layout_inflater",
            NotificationService = "notification", PowerService = "power", PrintService = "print", TelephonyService = "phone", WifiService = "wifi";
        static readonly ContentResolver resolver = new ContentResolver();
        static StandIn.Device D => StandIn.Device.Current;

        protected Context() { }
        protected Context(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public virtual Context ApplicationContext => D.Application;
        public virtual string PackageName => D.PackageName;
        public virtual Java.IO.File FilesDir => new Java.IO.File(D.FilesDir);
        public virtual Java.IO.File GetExternalFilesDir(string type) => new Java.IO.File(Directory.CreateDirectory(Path.Combine(D.ExternalFilesDir, type ?? "")).FullName);
        public virtual ContentResolver ContentResolver => resolver;
        /// <summary>
        /// The override configuration is ignored in this stub, so the wrapper reads the same
        /// resources as this context. Android returns a context whose resources reflect the given
        /// configuration.
        /// </summary>
        public virtual Context CreateConfigurationContext(Android.Content.Res.Configuration overrideConfiguration) => new ContextWrapper(this);
        public virtual Java.Lang.Object GetSystemService(string name) => D.GetSystemService(this, name);
        public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => D.GetSharedPreferences(name);
        public virtual void StartActivity(Intent intent) => D.StartActivity(this, intent, -1);
        public virtual ComponentName StartService(Intent service) => D.StartService(service);
        public virtual bool BindService(Intent service, IServiceConnection conn, Bind flags) => D.BindService(service, conn);
        public virtual void UnbindService(IServiceConnection conn) => D.UnbindService(conn);
        public virtual void SendBroadcast(Intent intent) => D.SendBroadcast(intent);
        /// <summary>
        /// This always returns null in this stub. Android returns the current sticky broadcast that
        /// matches the filter, if there is one.
        /// </summary>
        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) { D.Register(receiver, filter, this); return null; }
        /// <summary>
        /// The flags are dropped in this stub, so Exported and NotExported change nothing. On
        /// Android they decide whether other apps may send to the receiver.
        /// </summary>
        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter, ReceiverFlags flags) => RegisterReceiver(receiver, filter);
        public virtual void UnregisterReceiver(BroadcastReceiver receiver) => D.Unregister(receiver);
    }

    public partial class ContextWrapper
    {
        Context baseContext;
        public ContextWrapper() { }
        public ContextWrapper(Context @base) { baseContext = @base; }
        public ContextWrapper(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public virtual Context BaseContext => baseContext;
        protected virtual void AttachBaseContext(Context @base) => baseContext = @base;
        internal void Attach(Context @base) => AttachBaseContext(@base);
        public override Android.Content.Res.Resources Resources => baseContext != null ? baseContext.Resources : base.Resources;
        public override void StartActivity(Intent intent) { if (baseContext != null) baseContext.StartActivity(intent); else base.StartActivity(intent); }
    }

    public abstract partial class BroadcastReceiver
    {
        protected BroadcastReceiver() { }
        protected BroadcastReceiver(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public abstract void OnReceive(Context context, Intent intent);
    }

    public partial class ComponentName : Java.Lang.Object, IParcelable
    {
        public ComponentName(string pkg, string cls) { PackageName = pkg; ClassName = cls; }
        /// <summary>
        /// A null context falls back to the current device's package in this stub, where Android
        /// throws. The class name here is the .NET full name, not the Java name Android registers
        /// for the type.
        /// </summary>
        public ComponentName(Context pkg, Type cls) : this(pkg?.PackageName ?? StandIn.Device.Current.PackageName, cls.FullName) { }
        public ComponentName(Context pkg, Java.Lang.Class cls) : this(pkg?.PackageName ?? StandIn.Device.Current.PackageName, cls.Name) { }
        public string PackageName { get; }
        public string ClassName { get; }
        public string FlattenToString() => PackageName + "/" + ClassName;
        public override string ToString() => "ComponentInfo{" + FlattenToString() + "}";
    }

    public partial class Intent : IParcelable
    {
        public const string ActionMain = "android.intent.action.MAIN", ActionView = "android.intent.action.VIEW", ActionEdit = "android.intent.action.EDIT",
            ActionSend = "android.intent.action.SEND", ActionSendto = "android.intent.action.SENDTO", ActionChooser = "android.intent.action.CHOOSER",
            CategoryDefault = "android.intent.category.DEFAULT", CategoryLauncher = "android.intent.category.LAUNCHER",
            ExtraStream = "android.intent.extra.STREAM", ExtraText = "android.intent.extra.TEXT", ExtraSubject = "android.intent.extra.SUBJECT",
            ExtraEmail = "android.intent.extra.EMAIL", ExtraTitle = "android.intent.extra.TITLE", ExtraIntent = "android.intent.extra.INTENT",
            ExtraInitialIntents = "android.intent.extra.INITIAL_INTENTS";

        readonly List<string> categories = new List<string>();
        Bundle extras;

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
        public Intent(Context packageContext, Type type) { SetClass(packageContext, type); }

        public string Action { get; set; }
        public Android.Net.Uri Data { get; private set; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; set; }
        public ComponentName Component { get; private set; }
        public string Package { get; private set; }
        public ICollection<string> Categories => categories;
        public Bundle Extras => extras ??= new Bundle();

        public Intent SetAction(string action) { Action = action; return this; }
        public Intent SetData(Android.Net.Uri data) { Data = data; Type = null; return this; }
        public Intent SetType(string type) { Type = type; Data = null; return this; }
        public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; return this; }
        /// <summary>
        /// Only the type is trimmed and lowercased in this stub. Android also drops mime parameters
        /// such as a charset, and it lowercases the uri scheme.
        /// </summary>
        public Intent SetDataAndTypeAndNormalize(Android.Net.Uri data, string type) => SetDataAndType(data, type?.Trim().ToLowerInvariant());
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent AddCategory(string category) { if (!categories.Contains(category)) categories.Add(category); return this; }
        public Intent SetComponent(ComponentName component) { Component = component; return this; }
        public Intent SetClass(Context packageContext, Type type) { Component = new ComponentName(packageContext, type); return this; }
        public Intent SetPackage(string packageName) { Package = packageName; return this; }
        public ComponentName ResolveActivity(Android.Content.PM.PackageManager pm) =>
            pm.ResolveActivity(this, 0) is Android.Content.PM.ResolveInfo r ? new ComponentName(r.ActivityInfo.PackageName, r.ActivityInfo.Name) : null;

        public static Intent CreateChooser(Intent target, string title) => new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);

        Intent Put(string name, object value) { Extras.Put(name, value); return this; }
        public Intent PutExtra(string name, string value) => Put(name, value);
        public Intent PutExtra(string name, bool value) => Put(name, value);
        public Intent PutExtra(string name, int value) => Put(name, value);
        public Intent PutExtra(string name, long value) => Put(name, value);
        public Intent PutExtra(string name, byte[] value) => Put(name, value);
        public Intent PutExtra(string name, IParcelable value) => Put(name, value);
        public Intent PutExtra(string name, IParcelable[] value) => Put(name, value);

        /// <summary>
        /// Any stored value is turned into text in this stub, so an int extra of 5 gives "5".
        /// Android returns null when the extra is not a string.
        /// </summary>
        public string GetStringExtra(string name) => extras?.Get(name)?.ToString();
        public bool GetBooleanExtra(string name, bool defaultValue) => extras?.Get(name) is bool v ? v : defaultValue;
        public int GetIntExtra(string name, int defaultValue) => extras?.Get(name) is int v ? v : defaultValue;
        /// <summary>
        /// An int extra is widened to long in this stub. Android's getLongExtra returns the default
        /// when the stored value is an int.
        /// </summary>
        public long GetLongExtra(string name, long defaultValue) => extras?.Get(name) switch { long v => v, int v => v, _ => defaultValue };
        public byte[] GetByteArrayExtra(string name) => extras?.Get(name) as byte[];

        public override string ToString() => "Intent {" + (Action != null ? " act=" + Action : "") + (categories.Count > 0 ? " cat=[" + string.Join(",", categories) + "]" : "")
            + (Data != null ? " dat=" + Data : "") + (Type != null ? " typ=" + Type : "") + (Flags != 0 ? " flg=0x" + ((int)Flags).ToString("x") : "")
            + (Package != null ? " pkg=" + Package : "") + (Component != null ? " cmp=" + Component.FlattenToString() : "") + (extras?.Size() > 0 ? " " + extras : "") + " }";
    }

    public partial class IntentFilter : Java.Lang.Object
    {
        readonly List<string> actions = new List<string>(), categories = new List<string>();
        public IntentFilter() { }
        public IntentFilter(string action) { AddAction(action); }
        public int Priority { get; set; }
        public void AddAction(string action) => actions.Add(action);
        public void AddCategory(string category) => categories.Add(category);
        /// <summary>
        /// Only action and categories are compared in this stub. Android's IntentFilter also
        /// matches data and type, so there an intent carrying a uri or mime type fails a filter
        /// that declares none.
        /// </summary>
        internal bool Matches(Intent i) => i.Action != null && actions.Contains(i.Action) && i.Categories.All(c => categories.Contains(c));
    }

    public partial interface ISharedPreferences
    {
        bool GetBoolean(string key, bool defValue);
        int GetInt(string key, int defValue);
        long GetLong(string key, long defValue);
        string GetString(string key, string defValue);
        ISharedPreferencesEditor Edit();
    }

    public partial interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutLong(string key, long value);
        ISharedPreferencesEditor PutString(string key, string value);
        bool Commit();
        void Apply();
    }

    // Opens file:// uris and the uris FileProvider hands out; Query answers _display_name and _size.
    public partial class ContentResolver : Java.Lang.Object
    {
        public const string SchemeFile = "file";

        string FileOf(Android.Net.Uri uri) => StandIn.Device.Current.FileOf(uri) ?? throw new Java.IO.FileNotFoundException("No content provider: " + uri);
        public Stream OpenInputStream(Android.Net.Uri uri) => File.OpenRead(FileOf(uri));

        /// <summary>
        /// Projection, selection, arguments and sort order are ignored in this stub, so the cursor
        /// always has both columns. A file provider on Android returns only the requested columns.
        /// </summary>
        public Android.Database.ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            var path = StandIn.Device.Current.FileOf(uri);
            if (path == null || !File.Exists(path)) return null;
            var c = new Android.Database.MatrixCursor(new[] { "_display_name", "_size" });
            c.AddRow(Path.GetFileName(path), new FileInfo(path).Length);
            return c;
        }
    }
}

namespace StandIn
{
    // SharedPreferences kept in Android's XML form, one file per name under shared_prefs.
    sealed class SharedPreferences : Java.Lang.Object, Android.Content.ISharedPreferences
    {
        readonly string file;
        readonly Dictionary<string, object> map = new Dictionary<string, object>();

        public SharedPreferences(string file)
        {
            this.file = file;
            if (!File.Exists(file)) return;
            foreach (var e in XDocument.Load(file).Root.Elements())
            {
                string k = (string)e.Attribute("name"), v = (string)e.Attribute("value");
                map[k] = e.Name.LocalName switch
                {
                    "boolean" => bool.Parse(v), "int" => int.Parse(v), "long" => long.Parse(v), _ => e.Value,
                };
            }
        }

        /// <summary>
        /// A key stored under another type gives the default in this stub. Android's getters throw
        /// ClassCastException in that case, for example GetLong on a value saved with PutInt.
        /// </summary>
        T Get<T>(string key, T def) { lock (map) return map.TryGetValue(key, out var v) && v is T t ? t : def; }
        public bool GetBoolean(string key, bool defValue) => Get(key, defValue);
        public int GetInt(string key, int defValue) => Get(key, defValue);
        public long GetLong(string key, long defValue) => Get(key, defValue);
        public string GetString(string key, string defValue) => Get(key, defValue);
        public Android.Content.ISharedPreferencesEditor Edit() => new Editor(this);

        void Save()
        {
            XElement El(KeyValuePair<string, object> p) => p.Value switch
            {
                string s => new XElement("string", new XAttribute("name", p.Key), s),
                _ => new XElement(p.Value is bool ? "boolean" : p.Value is int ? "int" : "long", new XAttribute("name", p.Key), new XAttribute("value", p.Value.ToString().ToLowerInvariant())),
            };
            new XDocument(new XElement("map", map.Select(El))).Save(file);
        }

        sealed class Editor : Java.Lang.Object, Android.Content.ISharedPreferencesEditor
        {
            readonly SharedPreferences prefs;
            readonly Dictionary<string, object> changes = new Dictionary<string, object>();
            public Editor(SharedPreferences prefs) { this.prefs = prefs; }
            Android.Content.ISharedPreferencesEditor Put(string k, object v) { changes[k] = v; return this; }
            public Android.Content.ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
            public Android.Content.ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
            public Android.Content.ISharedPreferencesEditor PutLong(string key, long value) => Put(key, value);
            public Android.Content.ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
            /// <summary>
            /// Apply writes the file before returning in this stub. Android applies the changes in
            /// memory at once and writes to disk in the background.
            /// </summary>
            public void Apply() => Commit();
            public bool Commit()
            {
                lock (prefs.map)
                {
                    foreach (var c in changes) prefs.map[c.Key] = c.Value;
                    prefs.Save();
                }
                return true;
            }
        }
    }
}

namespace Android.Preferences
{
    public static partial class PreferenceManager
    {
        public static Android.Content.ISharedPreferences GetDefaultSharedPreferences(Android.Content.Context context) =>
            StandIn.Device.Current.GetSharedPreferences(StandIn.Device.Current.PackageName + "_preferences");
    }
}

namespace AndroidX.LocalBroadcastManager.Content
{
    using Android.Content;

    // Its own registry; SendBroadcast delivers on the main thread, after the current work.
    public partial class LocalBroadcastManager : Java.Lang.Object
    {
        static LocalBroadcastManager instance;
        static StandIn.Device owner;
        readonly List<(BroadcastReceiver receiver, IntentFilter filter)> receivers = new List<(BroadcastReceiver, IntentFilter)>();

        public static LocalBroadcastManager GetInstance(Context context)
        {
            lock (typeof(LocalBroadcastManager))
            {
                if (owner != StandIn.Device.Current) { owner = StandIn.Device.Current; instance = new LocalBroadcastManager(); }
                return instance;
            }
        }

        public void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) { lock (receivers) receivers.Add((receiver, filter)); }
        public void UnregisterReceiver(BroadcastReceiver receiver) { lock (receivers) receivers.RemoveAll(r => r.receiver == receiver); }

        public bool SendBroadcast(Intent intent)
        {
            List<BroadcastReceiver> to;
            lock (receivers) to = receivers.Where(r => r.filter.Matches(intent)).Select(r => r.receiver).ToList();
            if (to.Count == 0) return false;
            owner.Post(() => { foreach (var r in to) owner.Call(() => r.OnReceive(owner.Application, intent)); });
            return true;
        }
    }
}
