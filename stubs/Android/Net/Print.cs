// Stand-in for the Android platform: Android.Print; PrintManager lays out and writes a job into a file under the device folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.OS;

namespace Android.Print
{
    public partial class PrintAttributes : Java.Lang.Object
    {
        public partial class Builder : Java.Lang.Object
        {
            public PrintAttributes Build() => new PrintAttributes();
        }
    }

    public sealed partial class PageRange : Java.Lang.Object
    {
        public static readonly PageRange AllPages = new PageRange(0, int.MaxValue);
        public PageRange(int start, int end) { Start = start; End = end; }
        public int Start { get; }
        public int End { get; }
    }

    public sealed partial class PrintDocumentInfo : Java.Lang.Object
    {
        internal PrintDocumentInfo(string name) { Name = name; }
        public string Name { get; }
    }

    public abstract partial class PrintDocumentAdapter : Java.Lang.Object
    {
        public virtual void OnStart() { }
        public abstract void OnLayout(PrintAttributes oldAttributes, PrintAttributes newAttributes, CancellationSignal cancellationSignal, LayoutResultCallback callback, Bundle extras);
        public abstract void OnWrite(PageRange[] pages, ParcelFileDescriptor destination, CancellationSignal cancellationSignal, WriteResultCallback callback);
        public virtual void OnFinish() { }

        public partial class LayoutResultCallback : Java.Lang.Object
        {
            readonly Action<bool> done;
            internal LayoutResultCallback(Action<bool> done) { this.done = done; }
            public virtual void OnLayoutFinished(PrintDocumentInfo info, bool changed) => done(true);
            public virtual void OnLayoutCancelled() => done(false);
        }

        public partial class WriteResultCallback : Java.Lang.Object
        {
            readonly Action<bool> done;
            internal WriteResultCallback(Action<bool> done) { this.done = done; }
            public virtual void OnWriteFinished(PageRange[] pages) => done(true);
            public virtual void OnWriteFailed(string error) => done(false);
        }
    }

    public enum PrintJobState { Created = 1, Queued = 2, Started = 3, Blocked = 4, Completed = 5, Failed = 6, Canceled = 7 }

    public sealed partial class PrintJob : Java.Lang.Object
    {
        internal PrintJob(string name, string file) { Name = name; File = file; }
        // Stand-in: the job's name and the file it is printed into.
        public string Name { get; }
        public string File { get; }
        public PrintJobState State { get; internal set; } = PrintJobState.Created;
        public bool IsCompleted => State == PrintJobState.Completed;
        public bool IsFailed => State == PrintJobState.Failed;
        public override string ToString() => "print job \"" + Name + "\" " + State + " -> " + File;
    }

    // The print dialog is answered at once: start, layout, write all pages into <data>/print/<job>-<n>.txt, finish;
    // the job is queued while the adapter finishes and completed after that.
    public partial class PrintManager : Java.Lang.Object
    {
        public PrintJob Print(string printJobName, PrintDocumentAdapter documentAdapter, PrintAttributes attributes)
        {
            var d = StandIn.Device.Current;
            var dir = Directory.CreateDirectory(Path.Combine(d.DataDir, "print")).FullName;
            PrintJob job;
            lock (d.PrintJobs)
            {
                var name = string.Concat(printJobName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
                job = new PrintJob(printJobName, Path.Combine(dir, name + "-" + (d.PrintJobs.Count + 1) + ".txt"));
                d.PrintJobs.Add(job);
            }
            // Never cancelled here, so adapters always see IsCanceled as false, whereas on Android
            // the print system cancels it when the user cancels.
            var signal = new CancellationSignal();
            void Finish(bool ok)
            {
                job.State = ok ? PrintJobState.Queued : PrintJobState.Failed;
                documentAdapter.OnFinish();
                if (ok) job.State = PrintJobState.Completed;
            }
            d.Post(() =>
            {
                documentAdapter.OnStart();
                documentAdapter.OnLayout(null, attributes, signal, new PrintDocumentAdapter.LayoutResultCallback(laidOut =>
                {
                    if (!laidOut) { Finish(false); return; }
                    d.Post(() => documentAdapter.OnWrite(new[] { PageRange.AllPages }, new ParcelFileDescriptor(job.File), signal, new PrintDocumentAdapter.WriteResultCallback(written => d.Post(() => Finish(written)))));
                }), new Bundle());
            });
            return job;
        }
    }
}

namespace Android.OS
{
    public partial class ParcelFileDescriptor : Java.Lang.Object
    {
        internal ParcelFileDescriptor(string path) { Path = path; }
        // Stand-in: the file it writes to.
        public string Path { get; }
    }
}

namespace StandIn
{
    public partial class Device
    {
        public readonly List<Android.Print.PrintJob> PrintJobs = new List<Android.Print.PrintJob>();
    }
}
