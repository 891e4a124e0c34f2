// Stand-in for the Android platform: Android.Webkit. Pages are fetched with .NET, scripts are logged, not run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.Content;
using Android.Net.Http;

namespace Java.Interop
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
    public sealed partial class ExportAttribute : Attribute
    {
        public ExportAttribute() { }
        public ExportAttribute(string name) { Name = name; }
        public string Name { get; }
    }
}

namespace Android.Webkit
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed partial class JavascriptInterfaceAttribute : Attribute { }

    public enum CacheModes { Default = -1, Normal = 0, CacheElseNetwork = 1, NoCache = 2, CacheOnly = 3 }

    public partial class WebSettings : Java.Lang.Object
    {
        internal WebSettings() { }
        string userAgent;
        public bool JavaScriptEnabled { get; set; }
        public bool JavaScriptCanOpenWindowsAutomatically { get; set; }
        public bool AllowContentAccess { get; set; } = true;
        public bool AllowFileAccess { get; set; }
        public bool AllowFileAccessFromFileURLs { get; set; }
        public bool AllowUniversalAccessFromFileURLs { get; set; }
        public bool DomStorageEnabled { get; set; }
        public bool LoadWithOverviewMode { get; set; }
        public bool UseWideViewPort { get; set; }
        public bool BuiltInZoomControls { get; set; }
        /// <summary>
        /// These settings are only stored: loading here reads just AllowFileAccess and
        /// UserAgentString, so CacheMode, JavaScriptEnabled, DomStorageEnabled and
        /// AllowContentAccess change nothing.
        /// </summary>
        public CacheModes CacheMode { get; set; } = CacheModes.Default;
        public string UserAgentString
        {
            get => userAgent ?? "Mozilla/5.0 (Linux; Android 14; " + Android.OS.Build.Model + " Build/UQ1A.240105.004; wv) AppleWebKit/537.36 (KHTML, like Gecko) Version/4.0 Chrome/120.0.6099.230 Mobile Safari/537.36";
            set => userAgent = value;
        }
        public void SetRenderPriority(RenderPriority priority) { }
        public void SetLayoutAlgorithm(LayoutAlgorithm l) { }
        public void SetSupportMultipleWindows(bool support) { }
        public void SetSupportZoom(bool support) { }

        public sealed partial class RenderPriority : Java.Lang.Object
        {
            RenderPriority() { }
            public static RenderPriority High { get; } = new RenderPriority();
        }

        public sealed partial class LayoutAlgorithm : Java.Lang.Object
        {
            LayoutAlgorithm() { }
            public static LayoutAlgorithm Normal { get; } = new LayoutAlgorithm();
        }
    }

    public partial interface IDownloadListener : Android.Runtime.IJavaObject
    {
        void OnDownloadStart(string url, string userAgent, string contentDisposition, string mimetype, long contentLength);
    }

    public partial interface IValueCallback : Android.Runtime.IJavaObject
    {
        void OnReceiveValue(Java.Lang.Object value);
    }

    public partial class DownloadEventArgs : EventArgs
    {
        public DownloadEventArgs(string url) { Url = url; }
        public string Url { get; }
    }

    public partial class WebHistoryItem : Java.Lang.Object { }

    public partial interface IWebResourceRequest : Android.Runtime.IJavaObject
    {
        Android.Net.Uri Url { get; }
        IDictionary<string, string> RequestHeaders { get; }
    }

    sealed class WebResourceRequest : Java.Lang.Object, IWebResourceRequest
    {
        public WebResourceRequest(string url, IDictionary<string, string> headers) { Url = Android.Net.Uri.Parse(url); RequestHeaders = headers ?? new Dictionary<string, string>(); }
        public Android.Net.Uri Url { get; }
        public IDictionary<string, string> RequestHeaders { get; }
    }

    public partial class WebResourceResponse : Java.Lang.Object
    {
        public WebResourceResponse(string mimeType, string encoding, Stream data) { MimeType = mimeType; Encoding = encoding; Data = data; }
        public string MimeType { get; }
        public string Encoding { get; }
        public Stream Data { get; }
    }

    // The server asked for a client certificate: Proceed supplies one, Cancel goes on without (both remembered for host:port).
    public partial class ClientCertRequest : Java.Lang.Object
    {
        readonly Action<X509Certificate2, bool> answer;
        int answered;
        internal ClientCertRequest(string host, int port, Action<X509Certificate2, bool> answer) { Host = host; Port = port; this.answer = answer; }
        public string Host { get; }
        public int Port { get; }
        public virtual void Proceed(Java.Security.IPrivateKey privateKey, Java.Security.Cert.X509Certificate[] chain) { if (First()) answer(StandIn.NetKey.ClientCertificate(privateKey, chain), true); }
        public virtual void Cancel() { if (First()) answer(null, true); }
        bool First() => System.Threading.Interlocked.Exchange(ref answered, 1) == 0;
    }

    public partial class WebViewClient : Java.Lang.Object
    {
        public WebViewClient() { }
        protected WebViewClient(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public virtual void OnPageStarted(WebView view, string url, Android.Graphics.Bitmap favicon) { }
        public virtual void OnPageFinished(WebView view, string url) { }
        public virtual void OnLoadResource(WebView view, string url) { }
        public virtual WebResourceResponse ShouldInterceptRequest(WebView view, IWebResourceRequest request) => null;
        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) => false;
        public virtual void OnReceivedSslError(WebView view, SslErrorHandler handler, SslError error) => handler.Cancel();
        public virtual void OnReceivedClientCertRequest(WebView view, ClientCertRequest request) => request.Cancel();
    }

    public partial class WebChromeClient : Java.Lang.Object
    {
        public WebChromeClient() { }
    }

    public partial class WebView : Android.Views.View
    {
        static WebView() { StandIn.Screen.Describers.Add(v => (v as WebView)?.Describe()); }

        static StandIn.Device D => StandIn.Device.Current;
        WebViewClient client = new WebViewClient();
        IDownloadListener downloadListener;
        readonly Dictionary<string, Java.Lang.Object> jsObjects = new Dictionary<string, Java.Lang.Object>();
        volatile int gen;
        bool destroyed;
        string shown;

        public WebView(Context context) : base(context) { }

        public WebSettings Settings { get; } = new WebSettings();
        public WebViewClient WebViewClient => client;
        public WebChromeClient WebChromeClient { get; private set; }
        public string Url { get; private set; }
        public string OriginalUrl { get; private set; }
        public string Title { get; private set; }
        public int Progress { get; private set; } = 100;
        // Stand-in: the loaded page's source, its text, and every script the app ran in it.
        public string PageSource { get; private set; } = "";
        public string PageText => Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(PageSource, @"<(script|style|title)\b.*?</\1\s*>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase), "<[^>]*>", " ")), @"\s+", " ").Trim();
        public List<string> ScriptLog { get; } = new List<string>();

        public static void SetWebContentsDebuggingEnabled(bool enabled) { }
        public virtual void SetWebViewClient(WebViewClient client) => this.client = client ?? new WebViewClient();
        /// <summary>
        /// The client is only kept: no WebChromeClient callbacks, such as progress or title
        /// changes, are made here, as Android makes them during a load.
        /// </summary>
        public virtual void SetWebChromeClient(WebChromeClient client) => WebChromeClient = client;
        public virtual void SetDownloadListener(IDownloadListener listener) => downloadListener = listener;
        /// <summary>
        /// The object can be reached through CallJs at once, while Android shows an added interface
        /// to JavaScript only after the next page load.
        /// </summary>
        public virtual void AddJavascriptInterface(Java.Lang.Object @object, string name) { lock (jsObjects) jsObjects[name] = @object; }

        public virtual void EvaluateJavascript(string script, IValueCallback resultCallback)
        {
            lock (ScriptLog) ScriptLog.Add(script);
            // The script is not run: the callback always gets the string "null", where Android
            // passes the JSON of the script's result.
            if (resultCallback != null) D.Post(() => resultCallback.OnReceiveValue(new Java.Lang.String("null")));
        }

        public virtual void LoadUrl(string url) => LoadUrl(url, null);

        // OnPageStarted and OnLoadResource on the main thread, the fetch on a worker, OnPageFinished on the main thread.
        public virtual void LoadUrl(string url, IDictionary<string, string> additionalHttpHeaders)
        {
            if (destroyed || url == null) return;
            if (url.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
            {
                lock (ScriptLog) ScriptLog.Add(url.Substring(11).Trim());
                return;
            }
            int g = ++gen;
            Url = OriginalUrl = url;
            Progress = 0;
            D.Post(() => { if (g == gen) client.OnPageStarted(this, url, null); });
            D.Post(() => { if (g == gen) client.OnLoadResource(this, url); });
            D.Post(() => { if (g == gen) D.RunWorker(() => Fetch(g, url, additionalHttpHeaders, false)); });
        }

        public virtual void StopLoading() { gen++; Progress = 100; }

        public virtual void Destroy()
        {
            destroyed = true;
            gen++;
            lock (jsObjects) jsObjects.Clear();
        }

        public virtual Android.Print.PrintDocumentAdapter CreatePrintDocumentAdapter(string documentName) => new PagePrintAdapter(this, documentName);
        public virtual Android.Print.PrintDocumentAdapter CreatePrintDocumentAdapter() => new PagePrintAdapter(this, "default");

        // ---- the device's side ----

        // The page calls window.<name>.<method>(args) of an interface object: on a worker thread, as the JavaScript bridge does.
        public Task<object> CallJs(string name, string method, params string[] args)
        {
            Java.Lang.Object o;
            lock (jsObjects) jsObjects.TryGetValue(name, out o);
            if (o == null) throw new ArgumentException("The page has no JavaScript interface " + name);
            var m = o.GetType().GetMethods().FirstOrDefault(x => x.IsDefined(typeof(JavascriptInterfaceAttribute)) && x.GetCustomAttribute<Java.Interop.ExportAttribute>() is Java.Interop.ExportAttribute e
                && (e.Name ?? x.Name) == method && x.GetParameters().Length == args.Length) ?? throw new MissingMethodException(name + "." + method + " with " + args.Length + " arguments is not exported to JavaScript");
            var values = m.GetParameters().Select((p, i) => args[i] == null || p.ParameterType == typeof(string) ? args[i] : Convert.ChangeType(args[i], p.ParameterType, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            var done = new TaskCompletionSource<object>();
            D.RunWorker(() =>
            {
                try { done.SetResult(m.Invoke(o, values)); }
                catch (TargetInvocationException e) { D.AddLog("E/chromium: Uncaught exception in " + name + "." + method + ": " + e.InnerException); done.SetException(e.InnerException); }
            });
            return done.Task;
        }

        // The user taps a link of the page (by its text): it loads, or goes to the download listener when the server sends an attachment.
        public bool TapLink(string text)
        {
            var m = Regex.Match(PageSource, @"<a\s[^>]*href=""([^""]*)""[^>]*>\s*" + Regex.Escape(text) + @"\s*</a>", RegexOptions.IgnoreCase);
            if (!m.Success || Url == null) return false;
            // Loads the link directly without asking ShouldOverrideUrlLoading, which Android calls
            // for a link the user taps.
            LoadUrl(new System.Uri(new System.Uri(Url), WebUtility.HtmlDecode(m.Groups[1].Value)).ToString());
            return true;
        }

        string Describe()
        {
            string text = PageText;
            var s = "page " + (Url ?? "(none)") + (Progress < 100 ? " loading" : "") + (Title != null ? " \"" + Title + "\"" : "") + (text.Length > 0 ? "\n  text: " + (text.Length > 400 ? text.Substring(0, 400) + "..." : text) : "");
            lock (ScriptLog) return s + (ScriptLog.Count > 10 ? "\n  (" + (ScriptLog.Count - 10) + " earlier scripts)" : "") + string.Concat(ScriptLog.Skip(ScriptLog.Count - 10).Select(x => "\n  script: " + x));
        }

        // ---- loading ----
        void Fetch(int g, string url, IDictionary<string, string> headers, bool skipCert)
        {
            string body = null, finalUrl = url;
            SslError sslError = null;
            bool certAsked = false;
            Action download = null;
            try
            {
                var u = new System.Uri(url);
                // Of other schemes only about:blank loads, so content: URLs fail as unknown even
                // with AllowContentAccess on, and ShouldInterceptRequest is asked only for http
                // and https, not for every request as on Android.
                if (u.Scheme == "file")
                {
                    const string asset = "/android_asset/";
                    string path = u.AbsolutePath.StartsWith(asset) ? Path.Combine(D.AppDir, "Assets", System.Uri.UnescapeDataString(u.AbsolutePath.Substring(asset.Length))) : Settings.AllowFileAccess ? u.LocalPath : null;
                    body = path == null ? Error("net::ERR_ACCESS_DENIED") : File.Exists(path) ? File.ReadAllText(path) : Error("net::ERR_FILE_NOT_FOUND");
                }
                else if (u.Scheme != "http" && u.Scheme != "https") body = url == "about:blank" ? "" : Error("net::ERR_UNKNOWN_URL_SCHEME");
                else if (client.ShouldInterceptRequest(this, new WebResourceRequest(url, headers)) is WebResourceResponse r)
                    body = r.Data == null ? "" : new StreamReader(r.Data).ReadToEnd();
                else if (D.ActiveNetwork == null) body = Error("net::ERR_INTERNET_DISCONNECTED");
                else
                {
                    string key = u.Host + ":" + u.Port;
                    var handler = new SocketsHttpHandler { CookieContainer = D.Cookies, ConnectTimeout = TimeSpan.FromSeconds(15) };
                    handler.SslOptions.RemoteCertificateValidationCallback = (s, cert, chain, errors) =>
                    {
                        if (errors == SslPolicyErrors.None) return true;
                        var type = TypeOf(errors, chain, cert);
                        lock (D.SslProceeded) if (D.SslProceeded.Contains(u.Host + "|" + type)) return true;
                        sslError = new SslError(type, new SslCertificate(new X509Certificate2(cert)), url);
                        return false;
                    };
                    handler.SslOptions.LocalCertificateSelectionCallback = (s, host, local, remote, issuers) =>
                    {
                        if (remote == null || skipCert) return null;
                        lock (D.ClientCerts) if (D.ClientCerts.TryGetValue(key, out var c)) return c;
                        certAsked = true;
                        return null;
                    };
                    using (var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) })
                    using (var req = new HttpRequestMessage(HttpMethod.Get, u))
                    {
                        req.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgentString);
                        foreach (var h in headers ?? new Dictionary<string, string>()) req.Headers.TryAddWithoutValidation(h.Key, h.Value);
                        try
                        {
                            using (var resp = http.Send(req))
                            {
                                var h = resp.Content.Headers;
                                if (h.ContentDisposition?.DispositionType == "attachment" && downloadListener != null)
                                {
                                    string cd = h.ContentDisposition.ToString(), mime = h.ContentType?.MediaType;
                                    long len = h.ContentLength ?? -1;
                                    download = () => downloadListener.OnDownloadStart(url, Settings.UserAgentString, cd, mime, len);
                                }
                                body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                                finalUrl = resp.RequestMessage?.RequestUri?.ToString() ?? url;
                            }
                        }
                        catch (Exception e) when (!(sslError != null || certAsked)) { body = Error(e is TaskCanceledException ? "net::ERR_TIMED_OUT" : "net::ERR_CONNECTION_REFUSED " + e.Message); }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception e) { body = Error("net::ERR_FAILED " + e.Message); }

            if (sslError != null)
            {
                var err = sslError;
                D.Post(() =>
                {
                    if (g != gen) return;
                    client.OnReceivedSslError(this, new SslErrorHandler(ok =>
                    {
                        if (ok) lock (D.SslProceeded) D.SslProceeded.Add(new System.Uri(url).Host + "|" + err.PrimaryError);
                        D.Post(() =>
                        {
                            if (g != gen) return;
                            if (ok) D.RunWorker(() => Fetch(g, url, headers, skipCert));
                            else Done(g, url, Error("net::ERR_CERT_" + err.PrimaryError.ToString().ToUpperInvariant()));
                        });
                    }), err);
                });
            }
            else if (certAsked)
            {
                var u = new System.Uri(url);
                D.Post(() =>
                {
                    if (g != gen) return;
                    client.OnReceivedClientCertRequest(this, new ClientCertRequest(u.Host, u.Port, (cert, remember) =>
                    {
                        if (remember) lock (D.ClientCerts) D.ClientCerts[u.Host + ":" + u.Port] = cert;
                        D.Post(() => { if (g == gen) D.RunWorker(() => Fetch(g, url, headers, !remember)); });
                    }));
                });
            }
            else if (download != null) D.Post(() => { if (g != gen) return; Url = OriginalUrl = shown ?? url; Progress = 100; download(); });
            else D.Post(() => Done(g, finalUrl, body));
        }

        /// <summary>
        /// Network failures become this page and reach the client only through OnPageFinished, and
        /// an HTTP error status loads as an ordinary page, while Android also reports them through
        /// OnReceivedError and OnReceivedHttpError.
        /// </summary>
        static string Error(string code) => "<html><head><title>Webpage not available</title></head><body>Webpage not available: " + WebUtility.HtmlEncode(code) + "</body></html>";

        void Done(int g, string url, string body)
        {
            if (g != gen || destroyed) return;
            Url = shown = url;
            PageSource = body ?? "";
            var t = Regex.Match(PageSource, @"<title[^>]*>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            Title = t.Success ? WebUtility.HtmlDecode(t.Groups[1].Value).Trim() : url;
            Progress = 100;
            client.OnPageFinished(this, url);
        }

        // The most severe error wins, as SslError.getPrimaryError: untrusted > host mismatch > expired > not yet valid.
        static SslErrorType TypeOf(SslPolicyErrors errors, X509Chain chain, X509Certificate cert)
        {
            if ((errors & SslPolicyErrors.RemoteCertificateChainErrors) != 0 && chain?.ChainStatus.Any(s => (s.Status & ~X509ChainStatusFlags.NotTimeValid) != 0) != false)
                return SslErrorType.Untrusted;
            if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0) return SslErrorType.Idmismatch;
            if ((errors & SslPolicyErrors.RemoteCertificateChainErrors) != 0)
                return new X509Certificate2(cert).NotAfter < DateTime.Now ? SslErrorType.Expired : SslErrorType.NotYetValid;
            return SslErrorType.Invalid;
        }

        // Writes the page's title and text as the printed document.
        sealed class PagePrintAdapter : Android.Print.PrintDocumentAdapter
        {
            readonly WebView view;
            readonly string name;
            public PagePrintAdapter(WebView view, string name) { this.view = view; this.name = name; }

            public override void OnLayout(Android.Print.PrintAttributes oldAttributes, Android.Print.PrintAttributes newAttributes, Android.OS.CancellationSignal cancellationSignal, LayoutResultCallback callback, Android.OS.Bundle extras)
            {
                if (cancellationSignal?.IsCanceled == true) callback.OnLayoutCancelled();
                else callback.OnLayoutFinished(new Android.Print.PrintDocumentInfo(name), true);
            }

            public override void OnWrite(Android.Print.PageRange[] pages, Android.OS.ParcelFileDescriptor destination, Android.OS.CancellationSignal cancellationSignal, WriteResultCallback callback)
            {
                try
                {
                    // Writes plain text of the title, URL and page text whatever pages were asked
                    // for, where Android's adapter writes a PDF of the rendered page.
                    File.WriteAllText(destination.Path, (view.Title ?? name) + "\n" + view.Url + "\n\n" + view.PageText + "\n");
                    callback.OnWriteFinished(new[] { Android.Print.PageRange.AllPages });
                }
                catch (IOException e) { callback.OnWriteFailed(e.Message); }
            }
        }
    }
}

namespace StandIn
{
    public partial class Device
    {
        // What every WebView of the app shares, as in Android: cookies, SSL errors proceeded (host|type), client certificate answers (host:port).
        internal readonly System.Net.CookieContainer Cookies = new System.Net.CookieContainer();
        internal readonly HashSet<string> SslProceeded = new HashSet<string>();
        internal readonly Dictionary<string, X509Certificate2> ClientCerts = new Dictionary<string, X509Certificate2>();
    }
}
