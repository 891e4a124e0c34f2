/*
 * Runs when the system KeyChain chooser returns an alias. Off the UI thread, it loads that alias's
 * private key and certificate chain and answers the pending WebView client-certificate request
 * with them. On request, it also stores the alias on the connection and saves the configuration.
 * CertificateProcess calls Alias directly when the app's own store has no entry for an alias.
 */
using System;
using System.Threading.Tasks;
using Android.Security;
using Android.Webkit;

namespace ZendaLia.Droid
{
    /// <summary>
    /// Receives the alias picked in the system KeyChain chooser and answers the client certificate
    /// request with that entry; with saveAlias the connection keeps the alias for next time.
    /// </summary>
    public class CallBack : Java.Lang.Object, IKeyChainAliasCallback
    {
        readonly ClientCertRequest request;
        readonly MainActivity activity;
        readonly FirmConnectionItem firm;
        readonly bool saveAlias;

        public CallBack(ClientCertRequest request, MainActivity activity, FirmConnectionItem firm, bool saveAlias, Action afterAnswer)
        {
            this.request = request;
            this.activity = activity;
            this.firm = firm;
            this.saveAlias = saveAlias;
        }

        public void Alias(string alias)
        {
            // The KeyChain lookups block, so they run on a pool thread instead of the thread that
            // delivered the alias.
            Task.Run(() =>
            {
                try
                {
                    var key = string.IsNullOrEmpty(alias) ? null : KeyChain.GetPrivateKey(activity, alias);
                    var chain = key == null ? null : KeyChain.GetCertificateChain(activity, alias);
                    // A null or empty alias, or an alias without a private key, leaves chain null,
                    // so the request is cancelled rather than answered.
                    if (chain == null)
                    {
                        request.Cancel();
                        return;
                    }
                    // Saving happens only when asked and only when the alias differs, so picking
                    // the same entry again does not rewrite the configuration.
                    if (saveAlias && firm != null && firm.CertsAlias != alias)
                    {
                        lock (KaratCompactClient.SyncRoot)
                        {
                            firm.CertsAlias = alias;
                            KaratCompactClient.Instance.SaveConfiguration();
                        }
                    }
                    request.Proceed(key, chain);
                }
                catch (Exception ex)
                {
                    new DroidLogger().WriteMessageTime("KeyChain certificate [{0}] failed: {1}", LogType.ERROR, alias, ex.ToString());
                    request.Cancel();
                }
            });
        }
    }
}
