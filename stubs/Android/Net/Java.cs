// Stand-in for the Android platform: Java.IO, Java.Net and Javax.Net.Ssl; HTTP(S) goes through .NET's HttpClient.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;

namespace Java.IO
{
    public partial class File : Java.Lang.Object
    {
        readonly string path;
        public File(string pathname) { path = pathname; }
        public string Path => path;
        public string AbsolutePath => System.IO.Path.GetFullPath(path);
        public string Name => System.IO.Path.GetFileName(path);
        public bool Exists() => System.IO.File.Exists(path) || Directory.Exists(path);
        public override string ToString() => path;
    }

    public partial class IOException : Java.Lang.Exception
    {
        public IOException() { }
        public IOException(string message) : base(message) { }
        public IOException(string message, System.Exception cause) : base(message, cause) { }
    }

    public partial class FileNotFoundException : IOException
    {
        public FileNotFoundException() { }
        public FileNotFoundException(string message) : base(message) { }
    }

    public abstract partial class Reader : Java.Lang.Object
    {
        public abstract void Close();
    }

    public partial class InputStreamReader : Reader
    {
        internal readonly StreamReader Inner;
        public InputStreamReader(Stream @in) { Inner = new StreamReader(@in, Encoding.UTF8); }
        public InputStreamReader(Stream @in, string charsetName) { Inner = new StreamReader(@in, Encoding.GetEncoding(charsetName)); }
        public override void Close() => Inner.Dispose();
    }

    public partial class BufferedReader : Reader
    {
        readonly Reader reader;
        public BufferedReader(Reader @in) { reader = @in; }
        /// <summary>
        /// Works only when the wrapped reader is an InputStreamReader: any other Reader gives
        /// InvalidCastException, while java.io.BufferedReader wraps every Reader.
        /// </summary>
        public virtual string ReadLine() => ((InputStreamReader)reader).Inner.ReadLine();
        public override void Close() => reader.Close();
    }

    public abstract partial class Writer : Java.Lang.Object
    {
        public abstract void Write(string str);
        public abstract void Flush();
        public abstract void Close();
    }

    public partial class OutputStreamWriter : Writer
    {
        readonly StreamWriter inner;
        public OutputStreamWriter(Stream @out) : this(@out, "UTF-8") { }
        public OutputStreamWriter(Stream @out, string charsetName) { inner = new StreamWriter(@out, Encoding.GetEncoding(charsetName) is UTF8Encoding ? new UTF8Encoding(false) : Encoding.GetEncoding(charsetName)); }
        public override void Write(string str) => inner.Write(str);
        public override void Flush() => inner.Flush();
        // java.io closes without flushing the stream below, so a stream the caller closed already is fine.
        public override void Close() { try { inner.Dispose(); } catch (ObjectDisposedException) { } }
    }

    public partial class BufferedWriter : Writer
    {
        readonly Writer writer;
        public BufferedWriter(Writer @out) { writer = @out; }
        public override void Write(string str) => writer.Write(str);
        public override void Flush() => writer.Flush();
        public override void Close() => writer.Close();
    }

    // Only its name is imported (using static) by the app.
    public partial class DataInputStream : Java.Lang.Object { }
}

namespace Java.Net
{
    public partial class MalformedURLException : Java.IO.IOException { public MalformedURLException(string message) : base(message) { } }
    public partial class ProtocolException : Java.IO.IOException { public ProtocolException(string message) : base(message) { } }
    public partial class SocketTimeoutException : Java.IO.IOException { public SocketTimeoutException(string message) : base(message) { } }
    public partial class ConnectException : Java.IO.IOException { public ConnectException(string message) : base(message) { } }
    public partial class UnknownHostException : Java.IO.IOException { public UnknownHostException(string message) : base(message) { } }

    public partial class URL : Java.Lang.Object
    {
        readonly System.Uri uri;

        public URL(string spec)
        {
            if (spec == null || !System.Uri.TryCreate(spec, UriKind.Absolute, out uri) || uri.IsFile && !spec.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                throw new MalformedURLException("no protocol: " + spec);
            // Only http, https and file are known here, while java.net.URL also has handlers for
            // schemes such as ftp and jar.
            if (uri.Scheme != "http" && uri.Scheme != "https" && uri.Scheme != "file") throw new MalformedURLException("unknown protocol: " + uri.Scheme);
        }

        public override string ToString() => uri.OriginalString;

        public virtual URLConnection OpenConnection() => uri.Scheme == "https" ? new Javax.Net.Ssl.HttpsURLConnection(uri) : uri.Scheme == "http" ? new HttpURLConnection(uri) : new URLConnection(uri);
        public Stream OpenStream() => OpenConnection().InputStream;
    }

    // The request goes out when the response is first asked for (InputStream), as with java.net.
    public partial class URLConnection : Java.Lang.Object
    {
        protected readonly System.Uri Url;
        readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        MemoryStream output;
        Stream input;

        internal URLConnection(System.Uri url) { Url = url; }

        public int ConnectTimeout { get; set; }
        public int ReadTimeout { get; set; }
        public bool DoInput { get; set; } = true;
        public bool DoOutput { get; set; }
        protected string Method = "GET";

        public void SetRequestProperty(string key, string value) { headers.RemoveAll(h => string.Equals(h.Key, key, StringComparison.OrdinalIgnoreCase)); headers.Add(new KeyValuePair<string, string>(key, value)); }
        /// <summary>
        /// Sends nothing, so failures such as an unknown host come only from InputStream, while
        /// java.net's connect opens the connection and throws them itself.
        /// </summary>
        public virtual void Connect() { }
        public Task ConnectAsync() => Task.Run(Connect);

        public Stream OutputStream
        {
            get
            {
                if (!DoOutput) throw new ProtocolException("cannot write to a URLConnection if doOutput=false - call setDoOutput(true)");
                if (Method == "GET") Method = "POST";
                return output ??= new MemoryStream();
            }
        }

        public Stream InputStream => input ??= Execute();

        Stream Execute()
        {
            if (Url.IsFile) return System.IO.File.OpenRead(Url.LocalPath);
            if (StandIn.Device.Current is StandIn.Device d && d.ActiveNetwork == null) throw new UnknownHostException("Unable to resolve host \"" + Url.Host + "\": No address associated with hostname");
            var handler = new SocketsHttpHandler { UseCookies = false };
            if (ConnectTimeout > 0) handler.ConnectTimeout = TimeSpan.FromMilliseconds(ConnectTimeout);
            // Java applies ConnectTimeout to connecting and ReadTimeout to each read, but here
            // their sum bounds the whole exchange, and only when both are set: 5000 and 10000 give
            // 15 seconds, while 5000 and 0 leave no limit beyond the connect one.
            using (var client = new HttpClient(handler) { Timeout = ConnectTimeout > 0 && ReadTimeout > 0 ? TimeSpan.FromMilliseconds(ConnectTimeout + ReadTimeout) : System.Threading.Timeout.InfiniteTimeSpan })
            using (var req = new HttpRequestMessage(new HttpMethod(Method), Url))
            {
                if (output != null)
                {
                    req.Content = new ByteArrayContent(output.ToArray());
                    req.Content.Headers.TryAddWithoutValidation("Content-Type", "application/x-www-form-urlencoded");
                }
                foreach (var h in headers)
                    if (!req.Headers.TryAddWithoutValidation(h.Key, h.Value) && req.Content != null)
                    {
                        req.Content.Headers.Remove(h.Key);
                        req.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                HttpResponseMessage resp;
                byte[] body;
                try
                {
                    resp = client.Send(req);
                    body = resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                }
                catch (Exception e) { throw Map(e, Url); }
                int code = (int)resp.StatusCode;
                if (code == 404 || code == 410) throw new Java.IO.FileNotFoundException(Url.OriginalString);
                if (code >= 400) throw new Java.IO.IOException("Server returned HTTP response code: " + code + " for URL: " + Url.OriginalString);
                // The whole body is read before InputStream returns, unlike java.net, which
                // streams it as it arrives.
                return new MemoryStream(body, false);
            }
        }

        // .NET failures as java.net ones.
        internal static Exception Map(Exception e, System.Uri url)
        {
            for (var x = e; x != null; x = x.InnerException)
                if (x is AuthenticationException) return new Javax.Net.Ssl.SSLHandshakeException("java.security.cert.CertPathValidatorException: " + x.Message);
            if (e is TaskCanceledException || e is TimeoutException) return new SocketTimeoutException("timeout");
            if (e.InnerException is System.Net.Sockets.SocketException se)
                return se.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound || se.SocketErrorCode == System.Net.Sockets.SocketError.NoData
                    ? new UnknownHostException("Unable to resolve host \"" + url.Host + "\"") : new ConnectException("failed to connect to " + url.Host + " (port " + url.Port + "): " + se.Message);
            return new Java.IO.IOException(e.Message, e);
        }
    }

    public partial class HttpURLConnection : URLConnection
    {
        internal HttpURLConnection(System.Uri url) : base(url) { }
        public virtual void Disconnect() { }
    }
}

namespace Javax.Net.Ssl
{
    public partial class SSLException : Java.IO.IOException { public SSLException(string message) : base(message) { } }
    public partial class SSLHandshakeException : SSLException { public SSLHandshakeException(string message) : base(message) { } }

    // Trusts what .NET trusts on this machine, as Android trusts its system store.
    public partial class HttpsURLConnection : Java.Net.HttpURLConnection
    {
        internal HttpsURLConnection(System.Uri url) : base(url) { }
    }
}
