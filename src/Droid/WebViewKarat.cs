/*
 * A WebView set up with JavaScript, DOM storage, no cache and multiple windows. The constructor
 * exposes JSInterface to pages as OSWrapper, which the injected blob-download scripts call, and
 * installs CustomDownloadListener. Barcode characters gathered in CurrentCodeSeq are sent to
 * JavaScript when a one-shot timer fires. CreateWebPagePrint prints the page through a wrapped
 * adapter that notifies JavaScript. DownloadUrl queues downloads with DownloadManager and starts
 * the status poll in CustomDownloadListener.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Print;
using Android.Webkit;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.IO;
using Uri = Android.Net.Uri;


namespace ZendaLia.Droid
{
    public class WebViewKarat : Android.Webkit.WebView
    {
        public KaratWebClient Client;
        public JSInterface JInterface;
        public FirmConnectionItem FirmItem;
        /// <summary>
        /// Static and overwritten by every view constructed; CustomDownloadListener also uses it as
        /// the context for download destinations.
        /// </summary>
        public static Android.Content.Context WebContext;
        MainActivity WebViewActivity;
        public Dictionary<string, ScannerDriverSettings> BarCodeScanners;
        public Dictionary<string, SerialDriverSettings> SerialDrivesScanners;
        /// <summary>
        /// CurrentCodeSeq, the two indexes and SelectedDriver hold a scan in progress. -1 is the
        /// reset value of both indexes, and BarCodeTimer_Elapsed guards this state with lockObject.
        /// </summary>
        public List<char> CurrentCodeSeq;
        public System.Threading.Timer PostfixWaitingTimer;
        public int CurrentCodeIndex = -1;
        public int CurrentPostfixIndex = -1;
        public Object lockObject = new Object();
        public ScannerDriverSettings SelectedDriver;

        public WebViewKarat(Android.Content.Context context, FirmConnectionItem fItem, MainActivity mactivity) : base(context)
        {
            WebContext = context;
            WebViewActivity = mactivity;           
            Client = new KaratWebClient(this, WebViewActivity);
            SetWebChromeClient( Client);
            FirmItem = fItem;
            Settings.JavaScriptEnabled = true;
            Settings.JavaScriptCanOpenWindowsAutomatically = true;
            Settings.AllowContentAccess = true;
            Settings.AllowFileAccess = true;
            Settings.AllowFileAccessFromFileURLs = false;
            Settings.AllowUniversalAccessFromFileURLs = false;
            Settings.DomStorageEnabled = true;
            Settings.SetRenderPriority(Android.Webkit.WebSettings.RenderPriority.High);
            Settings.CacheMode = Android.Webkit.CacheModes.NoCache;
            Settings.LoadWithOverviewMode = true;
            Settings.UseWideViewPort = true;
            Settings.SetLayoutAlgorithm(Android.Webkit.WebSettings.LayoutAlgorithm.Normal);
            Settings.SetSupportMultipleWindows(true);
            // Removing "; wv" drops the marker Android WebView adds to its user agent, so servers
            // see a regular browser string.
            Settings.UserAgentString = Settings.UserAgentString.Replace("; wv", "");

            try
            {           
                // If JSInterface cannot be built, the error is shown as a toast and construction
                // continues.
                JInterface = new JSInterface(context, Client, WebViewActivity);
            } catch (Exception ex)
            {
                Toast.MakeText(context, "JInterface creating error:\r\n" + ex.ToString(), ToastLength.Short).Show();
            }            
            SetWebContentsDebuggingEnabled(true);
            // Pages reach JInterface as window.OSWrapper, and the blob-download scripts depend on
            // that name.
            AddJavascriptInterface(JInterface, "OSWrapper");
            this.HapticFeedbackEnabled = true;
            this.Clickable = true;            
            this.SetDownloadListener(new CustomDownloadListener(context, WebViewActivity));            
            BarCodeScanners = new Dictionary<string, ScannerDriverSettings>();
            SerialDrivesScanners = new Dictionary<string, SerialDriverSettings>();
            CurrentCodeSeq = new List<char>();
            CurrentCodeIndex = -1;
            CurrentPostfixIndex = -1;
        }

        /// <summary>
        /// Starts a one-shot timer. The due time is scanner.TimeoutCode in milliseconds, or 2000
        /// when that is zero or negative, and the Infinite period makes it fire once. With
        /// TimeoutCode 300, BarCodeTimer_Elapsed runs 300 ms later.
        /// </summary>
        public void InicializeBarCodeTimer(ScannerDriverSettings scanner)
        {
            PostfixWaitingTimer = new System.Threading.Timer((o) =>
            {
                BarCodeTimer_Elapsed();
            }, null, scanner.TimeoutCode > 0 ? scanner.TimeoutCode : 2000, System.Threading.Timeout.Infinite);
            CurrentCodeIndex = -1;
            CurrentPostfixIndex = -1;
        }

        public bool IsDisposed = false;

        /// <summary>
        /// Runs on the UI thread under lockObject, so it cannot interleave with other code that
        /// holds the lock. Buffered characters are sent as hardwareBarReaderResult in the form
        /// driver|code|hwKeyBoard. For driver S1 and characters 4 and 2 the payload is
        /// S1|42|hwKeyBoard, and the driver part is empty when none is selected.
        /// </summary>
        public void BarCodeTimer_Elapsed()
        {
            WebViewActivity.RunOnUiThread(() =>
            {
                lock (lockObject)
                {
                    if (CurrentCodeSeq.Count > 0)
                    {
                        JInterface.runCommandOnJs("hardwareBarReaderResult", String.Format("{0}|{1}|{2}", SelectedDriver != null ? SelectedDriver.DriveID : "", String.Concat(CurrentCodeSeq), "hwKeyBoard"), true);
                        CurrentCodeIndex = -1;
                        CurrentPostfixIndex = -1;
                        SelectedDriver = null;
                        CurrentCodeSeq.Clear();
                    }
                    // The timer is stopped and disposed even when nothing was buffered, so the
                    // next scan needs InicializeBarCodeTimer again.
                    if (PostfixWaitingTimer != null)
                    {
                        PostfixWaitingTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                        PostfixWaitingTimer.Dispose();
                        PostfixWaitingTimer = null;
                    }
                }
            });
        }

        void WebViewKarat_Download(object sender, DownloadEventArgs e)
        {
            try
            {
                Android.Net.Uri uri = Android.Net.Uri.Parse(e.Url);

                var request = new DownloadManager.Request(uri);
                request.AllowScanningByMediaScanner();
                request!.SetNotificationVisibility(Android.App.DownloadVisibility.VisibleNotifyCompleted);
                request!.SetDestinationInExternalPublicDir(Android.OS.Environment.DirectoryDownloads, uri.LastPathSegment);

                DownloadManager downloadManager = (DownloadManager)WebViewActivity.GetSystemService(Context.DownloadService);
                downloadManager!.Enqueue(request);
            }
            catch (Exception exc)
            {
                System.Console.WriteLine(exc.Message);
            }
        }

        /// <summary>
        /// Prints the current page through the print service of OriginalContext. Lollipop and later
        /// pass the job name to CreatePrintDocumentAdapter; older versions use the parameterless
        /// overload.
        /// </summary>
        public void CreateWebPagePrint()
        {
            var printManager = (PrintManager)WebViewActivity.OriginalContext.GetSystemService(Context.PrintService);

            string jobName = "Document"; // You can use a generated or predefined job name.

            PrintDocumentAdapter printAdapter;
            if (Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Lollipop)
                printAdapter = CreatePrintDocumentAdapter(jobName);
            else
                printAdapter = CreatePrintDocumentAdapter();

            // printJob is declared before the wrapper so the finish callback can read the job that
            // Print returns. The callback always sends PrintJobDone to JavaScript, then shows a
            // toast only for a completed or failed job; other states show nothing.
            PrintJob printJob = null;
            var wrapper = new PrintDocumentAdapterWrapper(printAdapter, () => 
            {
                                                                            JInterface.runCommandOnJs("PrintJobDone", null, true);
                                                                            if (printJob.IsCompleted)
                                                                                Toast.MakeText(WebViewActivity, "Print completed", ToastLength.Long).Show();
                                                                            else
                                                                            if (printJob.IsFailed) {
                                                                                Toast.MakeText(WebViewActivity, "Print failed", ToastLength.Long).Show();
                                                                            }
                                                                        });
            var attributes = new PrintAttributes.Builder();
            printJob = printManager.Print(jobName, wrapper, attributes.Build());
        }

        /// <summary>
        /// Separate from CustomDownloadListener's flag, so each class registers its own completion
        /// receiver at most once per process.
        /// </summary>
        static bool isReceiverRegistered = false;
        /// <summary>
        /// Downloads a link chosen by the page. A blob URL is fetched inside the page by an
        /// injected script that returns base64 data through OSWrapper. Any other URL becomes a
        /// DownloadManager request, and CustomDownloadListener.CheckDwnloadStatus polls its
        /// progress.
        /// </summary>
        public async void DownloadUrl(string url)
        {            
            string urlWS = WebViewActivity.CurrentUrl;
                        
            string sourceUrl = url.DecodeUrlString();
            if (sourceUrl.StartsWith("blob:"))
            {
                string downloadScript = @"javascript: var xhr = new XMLHttpRequest();" +
                @"xhr.open('GET', '" + sourceUrl + "', true);" +
                @"xhr.setRequestHeader('Content-type','application/pdf');"+
                @"xhr.responseType = 'blob';" +
                @"xhr.onload = function(e) {" +
                @"    if (this.status == 200) {"+
                @"        var blobPdf = this.response;"+
                @"        var reader = new FileReader();" +
                @"        reader.readAsDataURL(blobPdf);" +
                @"        reader.onloadend = function() {" +
                @"            base64data = reader.result;" +
                @"            OSWrapper.runCommandOnWrapper('getBlobData',base64data );" +
                @"        }" +
                @"    }" +
                @"};" +
                @"xhr.send();";
                WebViewActivity.StrBlobUrlDownload = sourceUrl;
                WebViewActivity.CurrentView.LoadUrl(downloadScript);
            }
            else
            { 
                // The file name is built as in CustomDownloadListener.OnDownloadStart: last path
                // segment, '+' to space, and invalid characters to '_'.
                int cut = sourceUrl.LastIndexOf(@"/");

                if (cut > -1)
                    sourceUrl = sourceUrl.Substring(cut, sourceUrl.Length - cut);
                if (sourceUrl.IndexOf(@"/") == 0)
                    sourceUrl = sourceUrl.Remove(0, 1);
                sourceUrl = sourceUrl.Replace("+", " ");
                sourceUrl = String.Join("_", sourceUrl.Split(Path.GetInvalidFileNameChars()));

                FileInfo fileInf = new FileInfo(sourceUrl);
                string strFltFilename = "";
                // Here only the first underscore part is dropped from a longer PDF name:
                // 12_34_report.pdf gives 34report.pdf. Names with one underscore or none are kept
                // whole.
                if (fileInf.Extension == ".pdf")
                {
                    string[] pathArr = sourceUrl.Split('_');

                    if (pathArr.Length <= 2)
                        strFltFilename = sourceUrl;
                    else
                    {
                        for (int i = 0; i < pathArr.Length; i++)
                        {
                            if (i >= 1)
                                strFltFilename += pathArr[i];
                        }
                    }
                }
                else
                    strFltFilename = sourceUrl;

                IntentFilter filter = new IntentFilter(DownloadManager.ActionDownloadComplete);
                DownloadCompleteReceiver rc = new DownloadCompleteReceiver();
                if (!isReceiverRegistered)
                {
                    if (Build.VERSION.SdkInt >= BuildVersionCodes.UpsideDownCake)
                        Android.App.Application.Context.RegisterReceiver(rc, filter, ReceiverFlags.Exported);
                    else
                        Android.App.Application.Context.RegisterReceiver(rc, filter);

                    isReceiverRegistered = true;
                }

                if (!url.StartsWith(urlWS) && !url.Contains("://"))
                    url = urlWS + url;

                if (System.Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == System.Uri.UriSchemeHttp || uri.Scheme == System.Uri.UriSchemeHttps))
                {
                    var request = new DownloadManager.Request(Uri.Parse(url));
                    request.AllowScanningByMediaScanner();
                    request!.SetNotificationVisibility(DownloadVisibility.VisibleNotifyCompleted);
                    request.SetAllowedOverRoaming(false);
                    request.SetAllowedNetworkTypes(DownloadNetwork.Wifi | DownloadNetwork.Mobile);

                    string path = "";

                    // The destination rule matches OnDownloadStart: IsSend picks the Karat
                    // subfolder, and path names the same location as a full file path.
                    if (CustomDownloadListener.IsSend)
                    {
                        path = System.IO.Path.Combine(WebContext.GetExternalFilesDir(null).AbsolutePath, "Download", "Karat", strFltFilename);
                        request.SetDestinationInExternalFilesDir(WebContext, Android.OS.Environment.DirectoryDownloads, System.IO.Path.Combine("Karat", strFltFilename));
                    }
                    else
                    {
                        path = System.IO.Path.Combine(WebContext.GetExternalFilesDir(null).AbsolutePath, "Download", strFltFilename);
                        request.SetDestinationInExternalFilesDir(WebContext, Android.OS.Environment.DirectoryDownloads, strFltFilename);
                    }
                    if (System.IO.File.Exists(path))
                    {
                        try
                        {
                            System.IO.File.Delete(path);
                        }
                        catch (Exception ex)
                        {
                            DroidLogger dLog = new DroidLogger();
                            dLog.WriteMessageTime(ex.ToString(), LogType.ERROR);
                        }
                    }
                    try
                    {
                        // The static DownloadManager and preferenceManager are assigned, and the
                        // ID is committed synchronously, before the timer is created. The timer's
                        // first tick at 0 ms reads them at once.
                        CustomDownloadListener.DownloadManager = Android.App.Application.Context.GetSystemService(Android.Content.Context.DownloadService) as DownloadManager;
                        long downloadID = CustomDownloadListener.DownloadManager.Enqueue(request);

                        CustomDownloadListener.preferenceManager = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(WebContext);
                        var editor = CustomDownloadListener.preferenceManager.Edit();
                        editor.PutLong(CustomDownloadListener.strPref_Download_ID, downloadID);
                        editor.PutString(CustomDownloadListener.strPref_Download_PATH, path);
                        editor.Commit();
                        // Запускаем таймер для получения статуса загрузки
                        CustomDownloadListener.repeatCount = 0;
                        // Polls every 1000 ms; CheckDwnloadStatus disposes this timer on success
                        // or after eleven polls that found the download.
                        CustomDownloadListener.GetStatusTimer = new System.Threading.Timer((o) =>
                        {
                            CustomDownloadListener.CheckDwnloadStatus();
                        }, null, 0, 1000);
                    }
                    catch (Exception exc)
                    {
                        DroidLogger dLog = new DroidLogger();
                        dLog.WriteMessageTime(exc.ToString(), LogType.ERROR);
                    }
                }
                else
                {
                    // A rejected URL is reported with the wrongAttempt title and the invalidUrl
                    // text, followed by the URL in brackets.
                    await Context.ShowAsync(Resources.GetText(Resource.String.wrongAttempt), Resources.GetText(Resource.String.invalidUrl) + " [" + url + "]", "", Context.Resources.GetText(Resource.String.ok));
                }
            }
        }
        /// <summary>
        /// IsDisposed is set before the base call, so it is already true while the view is torn
        /// down.
        /// </summary>
        public override void Destroy()
        {
            IsDisposed = true;
            base.Destroy();
        }
    }
}
