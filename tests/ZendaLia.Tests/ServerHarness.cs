// Starts the Karat server stand-in (stubs/KaratServer, built beside the tests) on a free 127.0.0.1 port.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ZendaLia.Tests
{
    public sealed class ServerHarness : IDisposable
    {
        readonly Process process;
        readonly List<string> output = new List<string>();

        // options: the server's own, e.g. "--firms F1=Firm --client-cert"
        public ServerHarness(bool https = false, string options = "")
        {
            // Binding port 0 lets the system pick a free port, which is then released for the
            // server to take.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = (https ? "https" : "http") + "://127.0.0.1:" + Port;
            var listening = new ManualResetEventSlim();
            var psi = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "KaratServer.dll") + "\" --urls " + Url + " " + options)
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            process = Process.Start(psi);
            // Both streams share one handler. The list is locked because the events arrive on
            // other threads, and a line starting with "listening on" signals that the server is
            // ready.
            DataReceivedEventHandler read = (s, e) => { if (e.Data == null) return; lock (output) output.Add(e.Data); if (e.Data.StartsWith("listening on")) listening.Set(); };
            process.OutputDataReceived += read;
            process.ErrorDataReceived += read;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Waits up to 30 seconds for that line, then fails with all output so far.
            if (!listening.Wait(30000)) throw new InvalidOperationException("server did not start: " + Output);
        }

        public int Port { get; }
        public string Url { get; }
        // What the server printed so far (one line a request).
        public string Output { get { lock (output) return string.Join("\n", output); } }

        public void Dispose()
        {
            // Kill(true) also ends child processes. An InvalidOperationException is ignored, so
            // Dispose does not fail once the process is gone.
            try { process.Kill(true); process.WaitForExit(5000); } catch (InvalidOperationException) { }
            process.Dispose();
        }
    }
}
