// Boots the app in the console phone (stubs/Device) on a temporary data folder and drives it through the same
// command layer as the console (PhoneConsole.Run/Screen). Each phone is loaded in its own load context, so the
// statics of the app, its core and the stand-in start fresh for every test.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZendaLia.Tests
{
    public sealed class DeviceHarness : IDisposable
    {
        static readonly string[] isolated = { "ZendaLia.Device", "Android.StandIn", "ZendaLia", "ZendaLia.Droid" };
        readonly object phone;
        readonly MethodInfo run, screen;
        readonly bool ownDir;

        public DeviceHarness(string dataDir = null)
        {
            ownDir = dataDir == null;
            DataDir = dataDir ?? Path.Combine(Path.GetTempPath(), "zendalia-test-" + Guid.NewGuid().ToString("N"));
            var t = new Context().LoadFromAssemblyName(new AssemblyName("ZendaLia.Device")).GetType("StandIn.PhoneConsole", true);
            run = t.GetMethod("Run");
            screen = t.GetMethod("Screen");
            phone = Call(t.GetMethod("Boot"), null, DataDir);
        }

        public string DataDir { get; }
        // The phone's StandIn.Device (of the isolated load context: reach its members by reflection).
        public object Device => phone.GetType().GetProperty("Device").GetValue(phone);

        public string Run(string command) => (string)Call(run, phone, command);
        public string Screen() => (string)Call(screen, phone);

        // The screen once it shows the text (or as it is when the time is up).
        public string WaitFor(string text, int ms = 10000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            string s;
            while (!(s = Screen()).Contains(text) && DateTime.UtcNow < end) Thread.Sleep(100);
            return s;
        }

        static object Call(MethodInfo m, object target, params object[] args)
        {
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        public void Dispose()
        {
            ((IDisposable)phone).Dispose();
            if (ownDir) try { Directory.Delete(DataDir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        sealed class Context : AssemblyLoadContext
        {
            protected override Assembly Load(AssemblyName name) =>
                Array.IndexOf(isolated, name.Name) >= 0 ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
        }
    }
}
