// Stand-in for the Android platform: Android.App.DownloadManager; downloads run for real with HttpClient on a worker.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Android.Content;

namespace Android.App
{
    [Flags] public enum DownloadStatus { Pending = 1, Running = 2, Paused = 4, Successful = 8, Failed = 16 }
    public enum DownloadError { Unknown = 1000, FileError = 1001, UnhandledHttpCode = 1002, HttpDataError = 1004, TooManyRedirects = 1005, InsufficientSpace = 1006, DeviceNotFound = 1007, CannotResume = 1008, FileAlreadyExists = 1009 }
    public enum DownloadVisibility { Visible = 0, VisibleNotifyCompleted = 1, Hidden = 2, VisibleNotifyOnlyCompletion = 3 }
    [Flags] public enum DownloadNetwork { Mobile = 1, Wifi = 2 }

    public partial class DownloadManager : Java.Lang.Object
    {
        public const string ActionDownloadComplete = "android.intent.action.DOWNLOAD_COMPLETE", ExtraDownloadId = "extra_download_id",
            ColumnStatus = "status", ColumnReason = "reason";
        const int PausedWaitingForNetwork = 2, PausedQueuedForWifi = 3;
        static readonly string[] columns = { "_id", "uri", "local_uri", "title", "media_type", ColumnStatus, ColumnReason, "bytes_so_far", "total_size" };

        readonly Context context;
        internal DownloadManager(Context context) { this.context = context; }

        public long Enqueue(Request request)
        {
            var d = StandIn.Device.Current;
            // Without a destination the file goes to the public Downloads folder, named after the
            // last URI segment; Android instead keeps such downloads in its own download cache.
            var dl = new StandIn.Download { Url = request.Uri.ToString(), Path = request.Dest ?? Path.Combine(Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads).AbsolutePath, request.Uri.LastPathSegment ?? "downloadfile"), Title = request.Uri.LastPathSegment };
            lock (d.Downloads) { dl.Id = d.Downloads.Count == 0 ? 1 : d.Downloads.Max(x => x.Id) + 1; d.Downloads.Add(dl); }
            d.RunWorker(() => Run(d, dl, request));
            return dl.Id;
        }

        void Run(StandIn.Device d, StandIn.Download dl, Request request)
        {
            for (int i = 0; !dl.Removed && d.ActiveNetwork is var n && (n == null || n == Android.Net.ConnectivityType.Mobile && (request.Networks & DownloadNetwork.Mobile) == 0); i++)
            {
                dl.Status = DownloadStatus.Paused;
                dl.Reason = n == null ? PausedWaitingForNetwork : PausedQueuedForWifi;
                if (i >= 600) { dl.Status = DownloadStatus.Failed; dl.Reason = (int)DownloadError.Unknown; break; }
                System.Threading.Thread.Sleep(100);
            }
            if (dl.Status != DownloadStatus.Failed && !dl.Removed)
            {
                dl.Status = DownloadStatus.Running;
                dl.Reason = 0;
                try
                {
                    using (var client = new HttpClient())
                    using (var req = new HttpRequestMessage(HttpMethod.Get, dl.Url))
                    {
                        using (var resp = client.Send(req, HttpCompletionOption.ResponseHeadersRead))
                        {
                            if (!resp.IsSuccessStatusCode)
                            {
                                dl.Status = DownloadStatus.Failed;
                                dl.Reason = (int)resp.StatusCode;
                            }
                            else
                            {
                                dl.Total = resp.Content.Headers.ContentLength ?? -1;
                                dl.MediaType = resp.Content.Headers.ContentType?.MediaType;
                                Directory.CreateDirectory(Path.GetDirectoryName(dl.Path));
                                using (var src = resp.Content.ReadAsStream())
                                using (var dst = File.Create(dl.Path))
                                {
                                    var buf = new byte[81920];
                                    for (int r; (r = src.Read(buf, 0, buf.Length)) > 0;) { dst.Write(buf, 0, r); dl.Bytes += r; }
                                }
                                dl.Status = DownloadStatus.Successful;
                            }
                        }
                    }
                }
                catch (IOException) { dl.Status = DownloadStatus.Failed; dl.Reason = (int)DownloadError.FileError; }
                catch (UnauthorizedAccessException) { dl.Status = DownloadStatus.Failed; dl.Reason = (int)DownloadError.FileError; }
                catch (Exception) { dl.Status = DownloadStatus.Failed; dl.Reason = (int)DownloadError.HttpDataError; }
            }
            if (dl.Removed) return;
            d.AddLog("I/DownloadManager: " + dl);
            (context ?? Application.Context).SendBroadcast(new Intent(ActionDownloadComplete).PutExtra(ExtraDownloadId, dl.Id).SetPackage(d.PackageName));
        }

        public Android.Database.ICursor InvokeQuery(Query query)
        {
            var c = new Android.Database.MatrixCursor(columns);
            var d = StandIn.Device.Current;
            lock (d.Downloads)
                foreach (var x in d.Downloads.Where(x => !x.Removed && (query.Ids == null || query.Ids.Contains(x.Id))))
                    c.AddRow(x.Id, x.Url, x.Status == DownloadStatus.Successful ? Android.Net.Uri.FromFile(new Java.IO.File(x.Path)).ToString() : null, x.Title, x.MediaType, (int)x.Status, x.Reason, x.Bytes, x.Total);
            return c;
        }

        // Android hands out content://downloads/... here; the stand-in's path shape is the one StandIn.Device.FileOf reads.
        public Android.Net.Uri GetUriForDownloadedFile(long id)
        {
            var x = Find(id);
            return x?.Status == DownloadStatus.Successful && File.Exists(x.Path) ? Android.Net.Uri.Parse("content://downloads/root" + Android.Net.Uri.FromFile(new Java.IO.File(x.Path)).EncodedPath) : null;
        }

        public int Remove(params long[] ids)
        {
            int n = 0;
            foreach (var x in ids.Select(Find).Where(x => x != null))
            {
                x.Removed = true;
                n++;
                try { File.Delete(x.Path); } catch (IOException) { }
            }
            return n;
        }

        static StandIn.Download Find(long id)
        {
            var d = StandIn.Device.Current;
            lock (d.Downloads) return d.Downloads.FirstOrDefault(x => x.Id == id && !x.Removed);
        }

        public partial class Request : Java.Lang.Object
        {
            internal readonly Android.Net.Uri Uri;
            internal string Dest;
            internal DownloadNetwork Networks = DownloadNetwork.Mobile | DownloadNetwork.Wifi;

            public Request(Android.Net.Uri uri)
            {
                if (uri.Scheme != "http" && uri.Scheme != "https") throw new Java.Lang.IllegalArgumentException("Can only download HTTP/HTTPS URIs: " + uri);
                Uri = uri;
            }

            public Request SetDestinationInExternalFilesDir(Context context, string dirType, string subPath) { Dest = Path.Combine(context.GetExternalFilesDir(dirType).AbsolutePath, subPath); return this; }
            public Request SetDestinationInExternalPublicDir(string dirType, string subPath) { Dest = Path.Combine(Android.OS.Environment.GetExternalStoragePublicDirectory(dirType).AbsolutePath, subPath); return this; }
            /// <summary>
            /// Both settings are ignored here. No notification is shown and roaming never blocks a
            /// download, unlike Android, which honours both.
            /// </summary>
            public Request SetNotificationVisibility(DownloadVisibility visibility) => this;
            public Request SetAllowedOverRoaming(bool allowed) => this;
            public Request SetAllowedNetworkTypes(DownloadNetwork flags) { Networks = flags; return this; }
            public void AllowScanningByMediaScanner() { }
        }

        public partial class Query : Java.Lang.Object
        {
            internal long[] Ids;
            public Query SetFilterById(params long[] ids) { Ids = ids; return this; }
        }
    }
}

namespace StandIn
{
    // One DownloadManager download as the device shows it.
    public sealed class Download
    {
        public long Id { get; internal set; }
        public string Url { get; internal set; }
        public string Path { get; internal set; }
        public string Title { get; internal set; }
        public string MediaType { get; internal set; }
        public Android.App.DownloadStatus Status { get; internal set; } = Android.App.DownloadStatus.Pending;
        public int Reason { get; internal set; }
        public long Bytes { get; internal set; }
        public long Total { get; internal set; } = -1;
        internal volatile bool Removed;
        public override string ToString() => "download " + Id + " " + Status + (Reason != 0 ? " (" + Reason + ")" : "") + " " + Url + " -> " + Path;
    }

    public partial class Device
    {
        public readonly List<Download> Downloads = new List<Download>();
    }
}
