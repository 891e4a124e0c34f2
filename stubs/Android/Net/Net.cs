// Stand-in for the Android platform: Android.Net (Uri, connectivity, Wi-Fi, SSL errors), FileProvider and Environment.
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Android.Net
{
    // Uri.Parse keeps the string as given and splits it the way android.net.Uri does.
    public partial class Uri : Java.Lang.Object, Android.OS.IParcelable
    {
        readonly string s;

        Uri(string s)
        {
            this.s = s;
            int colon = s.IndexOf(':'), sep = s.IndexOfAny(new[] { '/', '?', '#' });
            Scheme = colon > 0 && (sep < 0 || colon < sep) ? s.Substring(0, colon) : null;
            var rest = Scheme == null ? s : s.Substring(colon + 1);
            int hash = rest.IndexOf('#');
            if (hash >= 0) rest = rest.Substring(0, hash);
            if (Scheme != null && !rest.StartsWith("/")) return;
            int q = rest.IndexOf('?');
            if (q >= 0) { EncodedQuery = rest.Substring(q + 1); rest = rest.Substring(0, q); }
            if (rest.StartsWith("//"))
            {
                int p = rest.IndexOf('/', 2);
                EncodedAuthority = p < 0 ? rest.Substring(2) : rest.Substring(2, p - 2);
                rest = p < 0 ? "" : rest.Substring(p);
            }
            EncodedPath = rest;
        }

        public static Uri Parse(string uriString) => new Uri(uriString ?? throw new ArgumentNullException(nameof(uriString)));
        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + string.Join("/", file.AbsolutePath.Split('/').Select(System.Uri.EscapeDataString)));

        public string Scheme { get; }
        public string EncodedAuthority { get; }
        public string EncodedPath { get; }
        public string EncodedQuery { get; }
        public string Path => EncodedPath == null ? null : System.Uri.UnescapeDataString(EncodedPath);
        public string Query => EncodedQuery == null ? null : System.Uri.UnescapeDataString(EncodedQuery);
        public string LastPathSegment => EncodedPath?.Split('/').LastOrDefault(x => x.Length > 0) is string l ? System.Uri.UnescapeDataString(l) : null;

        public string Host
        {
            get
            {
                var a = EncodedAuthority;
                if (string.IsNullOrEmpty(a)) return null;
                a = a.Substring(a.LastIndexOf('@') + 1);
                int c = a.LastIndexOf(':');
                return System.Uri.UnescapeDataString(c > a.LastIndexOf(']') ? a.Substring(0, c) : a);
            }
        }

        public int Port => EncodedAuthority is string a && a.LastIndexOf(':') is int c && c > a.LastIndexOf(']') && c > a.LastIndexOf('@') && int.TryParse(a.Substring(c + 1), out int p) ? p : -1;

        public override string ToString() => s;
        public override bool Equals(object o) => o is Uri u && u.s == s;
        public override int GetHashCode() => s.GetHashCode();
    }

    public enum ConnectivityType { Mobile = 0, Wifi = 1, Mms = 2, MobileSupl = 3, MobileDun = 4, MobileHipri = 5, Ethernet = 9 }

    // Reports the device's network: StandIn.Device.WifiOn / MobileDataOn.
    public partial class ConnectivityManager : Java.Lang.Object
    {
        public NetworkInfo ActiveNetworkInfo => StandIn.Device.Current.ActiveNetwork is ConnectivityType t ? new NetworkInfo(t) : null;
    }

    public partial class NetworkInfo : Java.Lang.Object
    {
        internal NetworkInfo(ConnectivityType type) { Type = type; }
        public ConnectivityType Type { get; }
    }
}

namespace Android.Net.Wifi
{
    public partial class WifiManager : Java.Lang.Object
    {
        /// <summary>
        /// Always switches Wi-Fi and returns true, whereas on Android 10 and later an app targeting
        /// that version gets false and nothing changes.
        /// </summary>
        public bool SetWifiEnabled(bool enabled) { StandIn.Device.Current.WifiOn = enabled; return true; }
    }
}

namespace Android.Net.Http
{
    public enum SslErrorType { NotYetValid = 0, Expired = 1, Idmismatch = 2, Untrusted = 3, DateInvalid = 4, Invalid = 5 }

    public partial class SslCertificate : Java.Lang.Object
    {
        public SslCertificate(X509Certificate2 certificate) { Certificate = certificate; }
        // Stand-in: the server's .NET certificate.
        public X509Certificate2 Certificate { get; }
        public override string ToString() => Certificate?.Subject;
    }

    public partial class SslError : Java.Lang.Object
    {
        public SslError(SslErrorType error, SslCertificate certificate, string url) { PrimaryError = error; Certificate = certificate; Url = url; }
        public SslErrorType PrimaryError { get; }
        public SslCertificate Certificate { get; }
        public string Url { get; }
        public override string ToString() => "primary error: " + (int)PrimaryError + " certificate: " + Certificate + " on URL: " + Url;
    }

    // The first answer counts: Proceed loads the page anyway, Cancel stops the load.
    public partial class SslErrorHandler : Java.Lang.Object
    {
        readonly Action<bool> answer;
        int answered;
        internal SslErrorHandler(Action<bool> answer) { this.answer = answer; }
        public virtual void Proceed() { if (System.Threading.Interlocked.Exchange(ref answered, 1) == 0) answer(true); }
        public virtual void Cancel() { if (System.Threading.Interlocked.Exchange(ref answered, 1) == 0) answer(false); }
    }
}

namespace AndroidX.Core.Content
{
    // content://<authority>/root/<absolute path>; StandIn.Device.FileOf reads it back.
    public partial class FileProvider : Java.Lang.Object
    {
        /// <summary>
        /// Any file is accepted under /root, where the real FileProvider throws
        /// IllegalArgumentException for a file outside the paths configured for the authority.
        /// </summary>
        public static Android.Net.Uri GetUriForFile(Android.Content.Context context, string authority, Java.IO.File file) =>
            Android.Net.Uri.Parse("content://" + authority + "/root" + string.Join("/", System.IO.Path.GetFullPath(file.AbsolutePath).Split('/').Select(System.Uri.EscapeDataString)));
    }
}

namespace Android.OS
{
    public static partial class Environment
    {
        public const string DirectoryDownloads = "Download", DirectoryDocuments = "Documents", DirectoryPictures = "Pictures";
        /// <summary>
        /// Creates the folder, while Android only names it and leaves the caller to create it.
        /// </summary>
        public static Java.IO.File GetExternalStoragePublicDirectory(string type) =>
            new Java.IO.File(System.IO.Directory.CreateDirectory(System.IO.Path.Combine(StandIn.Device.Current.DataDir, "sdcard", type ?? "")).FullName);
    }
}

namespace StandIn
{
    public partial class Device
    {
        // The phone's network: Wi-Fi first, else mobile data, else none.
        public volatile bool WifiOn = true, MobileDataOn = true;
        public Android.Net.ConnectivityType? ActiveNetwork => WifiOn ? Android.Net.ConnectivityType.Wifi : MobileDataOn ? Android.Net.ConnectivityType.Mobile : null;
    }
}
