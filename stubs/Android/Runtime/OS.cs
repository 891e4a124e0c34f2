// Stand-in for the Android platform: Android.OS, Android.Runtime, Android.Database cursors and the Java.Lang basics.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Runtime;

namespace Android.OS
{
    public enum BuildVersionCodes
    {
        Base = 1, Kitkat = 19, KitkatWatch = 20, Lollipop = 21, LollipopMr1 = 22, M = 23, N = 24, NMr1 = 25, O = 26, OMr1 = 27,
        P = 28, Q = 29, R = 30, S = 31, SV2 = 32, Tiramisu = 33, UpsideDownCake = 34,
    }
    public enum ThreadPriority { Default = 0, Background = 10 }

    public partial interface IParcelable { }
    public partial interface IBinder { }
    public partial class Binder : Java.Lang.Object, IBinder { }

    // Fixed facts of the stand-in phone.
    public partial class Build : Java.Lang.Object
    {
        public static string Manufacturer { get; set; } = "Google";
        public static string Model { get; set; } = "Pixel 7";
        public static string Id { get; set; } = "UQ1A.240105.004";

        public partial class VERSION : Java.Lang.Object
        {
            public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.UpsideDownCake;
            public static string Release { get; set; } = "14";
        }
    }

    public partial class Bundle : IParcelable
    {
        readonly Dictionary<string, object> map = new Dictionary<string, object>();
        internal void Put(string key, object value) { lock (map) map[key] = value; }
        public object Get(string key) { lock (map) return map.TryGetValue(key, out var v) ? v : null; }
        public int Size() { lock (map) return map.Count; }
        public override string ToString()
        {
            lock (map) return "Bundle[{" + string.Join(", ", map.Select(p => p.Key + "=" + (p.Value is Array a && !(p.Value is byte[]) ? "[" + string.Join(", ", a.Cast<object>()) + "]" : p.Value is byte[] b ? System.Text.Encoding.UTF8.GetString(b) : p.Value))) + "}]";
        }
    }

    public partial class Message : Java.Lang.Object
    {
        public int What { get; set; }
        /// <summary>
        /// Obtain ignores the handler here and leaves the message without a target, whereas Android
        /// sets the target to h.
        /// </summary>
        public static Message Obtain(Handler h, int what) => new Message { What = what };
    }

    // Everything runs on the phone's main loop.
    public partial class Handler : Java.Lang.Object
    {
        public virtual void HandleMessage(Message msg) { }
        public bool Post(Action action) { StandIn.Device.Current.Post(action); return true; }
        public bool PostDelayed(Action action, long delayMillis) { StandIn.Device.Current.PostDelayed(action, delayMillis); return true; }
        public bool SendMessageDelayed(Message msg, long delayMillis) => PostDelayed(() => HandleMessage(msg), delayMillis);
    }

    public static partial class SystemClock
    {
        public static long ElapsedRealtime() => System.Environment.TickCount64;
    }

    public partial class Process : Java.Lang.Object
    {
        /// <summary>
        /// The body is empty, so the thread's priority never changes here, unlike Android, which
        /// applies it to the calling thread.
        /// </summary>
        public static void SetThreadPriority(ThreadPriority priority) { }
    }

    public sealed partial class StrictMode : Java.Lang.Object
    {
        /// <summary>
        /// The body is empty, so no thread policy is ever installed or enforced, unlike Android.
        /// </summary>
        public static void SetThreadPolicy(ThreadPolicy policy) { }
        public sealed partial class ThreadPolicy : Java.Lang.Object
        {
            public sealed partial class Builder : Java.Lang.Object
            {
                public Builder PermitAll() => this;
                public ThreadPolicy Build() => new ThreadPolicy();
            }
        }
    }

    // Execute: OnPreExecute on the main thread, DoInBackground on a worker, OnPostExecute back on the main thread.
    public abstract partial class AsyncTask : Java.Lang.Object
    {
        protected abstract Java.Lang.Object DoInBackground(params Java.Lang.Object[] native_parms);
        protected virtual void OnPreExecute() { }
        protected virtual void OnPostExecute(Java.Lang.Object result) { }

        /// <summary>
        /// A second Execute on the same task simply runs it again here, whereas Android throws
        /// IllegalStateException once a task has been executed.
        /// </summary>
        public AsyncTask Execute(params Java.Lang.Object[] @params)
        {
            var d = StandIn.Device.Current;
            d.RunOnMain(OnPreExecute);
            d.RunWorker(() =>
            {
                var r = DoInBackground(@params);
                d.Post(() => OnPostExecute(r));
            });
            return this;
        }
    }

    public abstract partial class AsyncTask<TParams, TProgress, TResult> : AsyncTask
    {
        protected abstract TResult RunInBackground(params TParams[] @params);
        protected override Java.Lang.Object DoInBackground(params Java.Lang.Object[] native_parms) =>
            (Java.Lang.Object)(object)RunInBackground((native_parms ?? new Java.Lang.Object[0]).Select(p => (TParams)(object)p).ToArray());
        public AsyncTask<TParams, TProgress, TResult> Execute(params TParams[] @params)
        {
            base.Execute((@params ?? new TParams[0]).Select(p => p as Java.Lang.Object).ToArray());
            return this;
        }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed partial class GeneratedEnumAttribute : Attribute { }
    public partial interface IJavaObject : IDisposable { IntPtr Handle { get; } }
}

namespace Android.Database
{
    public partial interface ICursor : IDisposable
    {
        bool MoveToFirst();
        int GetColumnIndex(string columnName);
        string GetString(int columnIndex);
        int GetInt(int columnIndex);
        long GetLong(int columnIndex);
        void Close();
    }

    // Rows of values in memory; other stand-in parts may answer queries with it too.
    public partial class MatrixCursor : Java.Lang.Object, ICursor
    {
        readonly string[] columns;
        readonly List<object[]> rows = new List<object[]>();
        int pos = -1;
        public MatrixCursor(string[] columnNames) { columns = columnNames; }
        public void AddRow(params object[] values) => rows.Add(values);
        public bool MoveToFirst() => (pos = 0) < rows.Count;
        public int GetColumnIndex(string columnName) => Array.IndexOf(columns, columnName);
        /// <summary>
        /// A bad column index, or a position before the first row or past the last, yields null
        /// here, so the getters give null or zero; Android's MatrixCursor throws
        /// CursorIndexOutOfBoundsException instead.
        /// </summary>
        object At(int i) => pos >= 0 && pos < rows.Count && i >= 0 && i < rows[pos].Length ? rows[pos][i] : null;
        public string GetString(int columnIndex) => At(columnIndex)?.ToString();
        public int GetInt(int columnIndex) => Convert.ToInt32(At(columnIndex) ?? 0);
        public long GetLong(int columnIndex) => Convert.ToInt64(At(columnIndex) ?? 0L);
        public void Close() { }
    }
}

namespace Java.Lang
{
    public partial class Object : IJavaObject
    {
        public Object(IntPtr handle, JniHandleOwnership transfer) { }
        /// <summary>
        /// Both constructor arguments are ignored and Handle is always IntPtr.Zero, whereas a real
        /// Java.Lang.Object holds a live JNI reference.
        /// </summary>
        public IntPtr Handle => IntPtr.Zero;
        protected virtual void Dispose(bool disposing) { }

        public static implicit operator Object(string value) => value == null ? null : new String(value);
        /// <summary>
        /// Numbers and booleans become the private Boxed type rather than Java.Lang.Integer, Long,
        /// Boolean or Double as in Xamarin.Android, so the explicit casts below accept only values
        /// made by these conversions.
        /// </summary>
        public static implicit operator Object(int value) => new Boxed(value);
        public static implicit operator Object(long value) => new Boxed(value);
        public static implicit operator Object(bool value) => new Boxed(value);
        public static implicit operator Object(double value) => new Boxed(value);
        public static explicit operator string(Object value) => value?.ToString();
        public static explicit operator int(Object value) => Convert.ToInt32(((Boxed)value).Value);
        public static explicit operator long(Object value) => Convert.ToInt64(((Boxed)value).Value);
        public static explicit operator bool(Object value) => (bool)((Boxed)value).Value;
        public static explicit operator double(Object value) => Convert.ToDouble(((Boxed)value).Value);

        sealed class Boxed : Object
        {
            public readonly object Value;
            public Boxed(object value) { Value = value; }
            public override string ToString() => Value is bool b ? (b ? "true" : "false") : Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
            public override bool Equals(object o) => o is Boxed b && Equals(Value, b.Value);
            public override int GetHashCode() => Value.GetHashCode();
        }
    }

    public partial interface ICharSequence : IJavaObject { }

    public sealed partial class String : Object, ICharSequence
    {
        readonly string value;
        public String() { value = ""; }
        public String(string value) { this.value = value; }
        public int Length() => value.Length;
        public override string ToString() => value;
        public override bool Equals(object o) => o is String s && s.value == value;
        public override int GetHashCode() => value.GetHashCode();
    }

    public sealed partial class Void : Object { }

    public sealed partial class Character : Object
    {
        public static bool IsLetter(char ch) => char.IsLetter(ch);
        public static bool IsWhitespace(char ch) => char.IsWhiteSpace(ch);
        public static char ToUpperCase(char ch) => char.ToUpperInvariant(ch);
    }

    public partial interface IRunnable : IJavaObject { void Run(); }

    public partial class Runnable : Object, IRunnable
    {
        readonly Action action;
        public Runnable(Action handler) { action = handler; }
        public virtual void Run() => action?.Invoke();
    }

    public partial class Thread : Object, IRunnable
    {
        readonly Action action;
        public Thread(Action runHandler) { action = runHandler; }
        public virtual void Run() => action?.Invoke();
        public virtual void Start() => StandIn.Device.Current.RunWorker(Run);
    }

    public sealed partial class Class : Object
    {
        readonly Type type;
        Class(Type type) { this.type = type; }
        public static Class FromType(Type type) => new Class(type);
        public string Name => type.FullName;
        public string CanonicalName => type.FullName;
    }

    public partial class Throwable : System.Exception
    {
        public Throwable() { }
        public Throwable(string message) : base(message) { }
        public Throwable(string message, System.Exception cause) : base(message, cause) { }
    }
    public partial class Exception : Throwable
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
        public Exception(string message, System.Exception cause) : base(message, cause) { }
    }
    public partial class RuntimeException : Exception
    {
        public RuntimeException() { }
        public RuntimeException(string message) : base(message) { }
    }
    public partial class IllegalStateException : RuntimeException
    {
        public IllegalStateException() { }
        public IllegalStateException(string message) : base(message) { }
    }
    public partial class IllegalArgumentException : RuntimeException
    {
        public IllegalArgumentException() { }
        public IllegalArgumentException(string message) : base(message) { }
    }
    public partial class InterruptedException : Exception
    {
        public InterruptedException() { }
        public InterruptedException(string message) : base(message) { }
    }
}

namespace Java.Util
{
    public partial class Locale : Java.Lang.Object
    {
        public Locale(string language) { this.language = language; }
        readonly string language;
        public override string ToString() => language;
    }
}
