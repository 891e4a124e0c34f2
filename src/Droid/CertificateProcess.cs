/*
 * Answers a client-certificate request for one alias on a pool thread. It first looks the alias up
 * in the client's in-memory KaratKeyChain under the shared SyncRoot lock. On a hit, it unpacks the
 * stored base64 PKCS#12 bundle and proceeds with its key and chain. Otherwise it hands over to
 * CallBack.Alias, which uses the system KeyChain instead.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Android.Webkit;
using Java.Security;
using Java.Security.Cert;

namespace ZendaLia.Droid
{
    /// <summary>
    /// Answers a client certificate request with the certificate stored under the alias in the
    /// app's own key chain, or with the system KeyChain entry of that alias when the app has none.
    /// </summary>
    public class CertificateProcess
    {
        readonly MainActivity activity;
        readonly string alias;
        readonly ClientCertRequest request;
        readonly FirmConnectionItem firm;
        readonly bool saveAlias;

        public CertificateProcess(MainActivity activity, string alias, ClientCertRequest request, FirmConnectionItem firm, bool saveAlias)
        {
            this.activity = activity;
            this.alias = alias;
            this.request = request;
            this.firm = firm;
            this.saveAlias = saveAlias;
        }

        public void Execute()
        {
            Task.Run(() =>
            {
                KaratCertificate cert = null;
                lock (KaratCompactClient.SyncRoot)
                {
                    // A null KaratKeyChain leaves cert null, which takes the system KeyChain path
                    // below.
                    KaratCompactClient.Instance.KaratKeyChain?.TryGetValue(alias, out cert);
                }
                if (cert == null)
                {
                    new CallBack(request, activity, firm, saveAlias, null).Alias(alias);
                    return;
                }
                try
                {
                    // A missing password is treated as empty, and the same password opens both the
                    // store and the key inside it.
                    char[] pass = (cert.Pass ?? "").ToCharArray();
                    KeyStore store = KeyStore.GetInstance("PKCS12");
                    store.Load(new MemoryStream(Convert.FromBase64String(cert.CertContent)), pass);
                    // Only the first entry of the bundle is used. An empty bundle makes
                    // NextElement throw, and the catch then cancels the request.
                    string entry = store.Aliases().NextElement().ToString();
                    var key = (IPrivateKey)store.GetKey(entry, pass);
                    var chain = Array.ConvertAll(store.GetCertificateChain(entry), c => (X509Certificate)c);
                    request.Proceed(key, chain);
                }
                catch (Exception ex)
                {
                    new DroidLogger().WriteMessageTime("Client certificate [{0}] failed: {1}", LogType.ERROR, alias, ex.ToString());
                    request.Cancel();
                }
            });
        }
    }
}
