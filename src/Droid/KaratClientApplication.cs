/*
 * Acts as the web view's client, handling client-certificate requests and SSL errors and cutting
 * short resource loads while a flag is raised. When a server asks for a client certificate, it
 * either binds the alias stored in the connection settings or lets the user pick a key through the
 * system key chain. On an SSL error it shows one dialog and stores the answer with the error's
 * host and type. While MessageBox reports a dialog already created, later errors reuse that
 * answer. The other navigation callbacks defer to the base client.
 */
using System;
using Plugin.CurrentActivity;

namespace ZendaLia.Droid
{
    using System;

    using Android.App;
    using Android.Content;
    using Android.Graphics;
    using Android.Net;
    using Android.Net.Http;
    using Android.OS;
    using Android.Runtime;
    using Android.Security;
    using Android.Webkit;
    using Android.Widget;

    using Java.Security;
    using Java.Lang;

    using Environment = Android.OS.Environment;

    using Stream = System.IO.Stream;

    using Dialog = Android.App.Dialog;
    using History = Android.Webkit.WebHistoryItem;
    using View = Android.Views.View;
    using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

    /// <summary>
    /// Клиент приложения
    /// </summary>
    public class KaratClientApplication : WebViewClient
    {
        /// <summary>
        /// While true, OnLoadResource stops the view's loading on each resource. It is cleared
        /// again after the second such stop.
        /// </summary>
        public bool IsUrlLoaded = false;

        /// <summary>
        /// Counts loads stopped under IsUrlLoaded and is never reset here, so once past 1, the next
        /// flagged load clears the flag after a single stop.
        /// </summary>
        private int reloadCount = 0;

        public bool IsConnectError = false;

        /// <summary>
        /// Starts as Cancel, so an error handled before any answer is stored gets cancelled.
        /// </summary>
        private MessageBox.MessageBoxResult errorSslBoxResult = MessageBox.MessageBoxResult.Cancel;

        /// <summary>
        /// Host and primary error type of the error the stored answer belongs to. A later error
        /// must match both before a Positive answer is reused.
        /// </summary>
        private string errorSslHost;

        private SslErrorType errorSslType;

        private object lockOb = new object();

		public FirmConnectionItem FirmConnection;

        public MainActivity MainActivity;

		/// <summary>
		/// Used by the Android runtime to wrap an existing Java object; transfer states who owns
		/// the JNI handle.
		/// </summary>
		public KaratClientApplication(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public KaratClientApplication() : base() { }


        public override void OnReceivedClientCertRequest(WebView view, ClientCertRequest request)
        {
            // A stored alias lets the certificate be bound without asking the user.
            if (FirmConnection != null && !string.IsNullOrEmpty(FirmConnection.CertsAlias))
            {
				var certificateProcess = new CertificateProcess(MainActivity, FirmConnection.CertsAlias, request, this.FirmConnection, false);	// выполняет привязку сертификата
				certificateProcess.Execute();

				return;
			}
			else
			{
                // Otherwise the system picker is offered RSA or DSA keys for port 443, and the
                // callback receives the pending request.
                Android.Security.KeyChain.ChoosePrivateKeyAlias(MainActivity, new CallBack(request, MainActivity, this.FirmConnection, true, null), new string[] { "RSA", "DSA" },
                                                null,
                                                null, 443, null);
            }
        }

        /// <summary>
        /// Because this is async void, the answer fields are written only after the user closes the
        /// dialog.
        /// </summary>
        public override async void OnReceivedSslError(WebView view, SslErrorHandler handler, SslError error)
        {
            if (!MessageBox.DlgCreated)
            {
                string message = view.Context.Resources.GetText(Resource.String.dlgAlert_messageText);

                // Error types other than these four keep the generic alert text.
                switch (error.PrimaryError)
                {
                    case (SslErrorType.NotYetValid):
                        message = view.Context.Resources.GetText(Resource.String.errorSslDate);
                        break;
                    case (SslErrorType.Expired):
                        message = view.Context.Resources.GetText(Resource.String.errorSslPeriod);
                        break;
                    case (SslErrorType.Idmismatch):
                        message = view.Context.Resources.GetText(Resource.String.errorSslExpired);
                        break;
                    case (SslErrorType.Untrusted):
                        message = view.Context.Resources.GetText(Resource.String.errorSslUntrusted);
                        break;
                }

                message += " " + view.Context.Resources.GetText(Resource.String.errorSslMessage);

                var boxResult = await MessageBox.Show(view.Context,
                                                          view.Context.Resources.GetText(Resource.String.dlgText_Error),
                                                          message,
                                                          "", "",
                                                          handler);
                // These are stored after the await, so errors arriving while the dialog is open
                // are judged against the previous answer.
                errorSslHost = GetSslErrorHost(error);
                errorSslType = error.PrimaryError;
                errorSslBoxResult = boxResult;
            }
			else
			{
                MessageBox.MessageBoxResult mbErr = errorSslBoxResult;
                // Example: a Positive answer for an Expired error on one host does not cover an
                // Untrusted error on that host; the second error is cancelled.
                if (mbErr == MessageBox.MessageBoxResult.Positive && MatchesAnsweredSslError(error))
                {
                    handler.Proceed();
                }
                else if (mbErr == MessageBox.MessageBoxResult.Negative)
                {
                    // A Negative answer cancels the load and returns the user to connection
                    // selection.
                    handler.Cancel();
                    MainActivity.RedirectToSelectConnection();
                }
                else
                {
                    handler.Cancel();
                }
            }
        }

        private static string GetSslErrorHost(SslError error)
        {
            // Returns null when the error or its URL is missing or empty.
            return string.IsNullOrEmpty(error?.Url) ? null : Android.Net.Uri.Parse(error.Url)?.Host;
        }

        private bool MatchesAnsweredSslError(SslError error)
        {
            string host = GetSslErrorHost(error);
            // A null host never matches, even when the stored host is also null.
            return host != null
                && string.Equals(host, errorSslHost, StringComparison.OrdinalIgnoreCase)
                && error.PrimaryError == errorSslType;
        }

        public override WebResourceResponse ShouldInterceptRequest(WebView view, IWebResourceRequest request)
        {
            return base.ShouldInterceptRequest(view, request);
        }

        public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
        {
            return base.ShouldOverrideUrlLoading(view, request);
        }

        public override void OnPageFinished(WebView view, string url)
        {

            base.OnPageFinished(view, url);
        }

        public override void OnPageStarted(WebView view, string url, Bitmap favicon)
        {
            base.OnPageStarted(view, url, favicon);
        }

        public override void OnLoadResource(WebView view, string url)
        {
            if (IsUrlLoaded) 
			{
                reloadCount++;

                view.StopLoading();

                if (reloadCount > 1)
                {
                    IsUrlLoaded = false;
                }
            }

			// The base handler still runs after StopLoading.
			base.OnLoadResource(view, url);
        }
    }
}
