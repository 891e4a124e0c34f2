/*
 * Handles WebView download requests and reports DownloadManager progress to the user.
 * OnDownloadStart turns a blob URL into an injected script that hands base64 data back through the
 * OSWrapper bridge. For an ordinary URL it derives a file name, registers a completion receiver
 * once, deletes any old copy and fetches the file with HttpClient. CheckDwnloadStatus runs on a
 * timer that WebViewKarat.DownloadUrl starts after it enqueues a download and stores the ID; each
 * tick queries DownloadManager and shows one toast per status change. All polling state is static,
 * so every listener instance shares it.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Webkit;
using Android.Widget;
using static Android.App.DownloadManager;
using Uri = Android.Net.Uri;


namespace ZendaLia.Droid
{
	public class CustomDownloadListener : Java.Lang.Object, IDownloadListener
	{
		/// <summary>
		/// Shared-preference keys under which DownloadUrl saves the enqueued download ID and target
		/// path; CheckDwnloadStatus reads the ID back.
		/// </summary>
		public static string strPref_Download_ID = "PREF_DOWNLOAD_ID";
		public static string strPref_Download_PATH = "PREF_DOWNLOAD_PATH";
		
		/// <summary>
		/// done stops a toast from repeating for the same status. It is cleared whenever the polled
		/// status differs from previousStatus, which starts at -1 so the first poll always counts
		/// as a change.
		/// </summary>
		static bool done = false;
		static int previousStatus = -1;

		/// <summary>
		/// These values match DownloadManager's pause reason codes and choose the label for a
		/// paused download.
		/// </summary>
		const int PausedWaitingToRetry = 1;
		const int PausedWaitingForNetwork = 2;
		const int PausedQueuedForWifi = 3;
		const int PausedUnknown = 4;

		public Context WebContext;
		/// <summary>
		/// WebViewKarat.DownloadUrl assigns these statics before the first poll, and
		/// CheckDwnloadStatus needs them set before it runs.
		/// </summary>
		public static ISharedPreferences preferenceManager;
		public static DownloadManager DownloadManager;
		public static MainActivity WebMainActivity;
		public static System.Threading.Timer GetStatusTimer;
        /// <summary>
        /// When IsSend is true the file goes into a Karat subfolder of the downloads folder rather
        /// than the downloads folder itself.
        /// </summary>
        public static bool IsSend = false;
		public static bool IsForEdit = false;
        public static bool IsSendByEmail = false;
        /// <summary>
        /// Counts the polls that found the download row; DownloadUrl resets it to 0 before it
        /// starts the timer.
        /// </summary>
        public static int repeatCount;

		/// <summary>
		/// Each construction overwrites the static WebMainActivity, so the static poll uses the
		/// activity of the listener created last.
		/// </summary>
		public CustomDownloadListener(Context context, MainActivity main)
		{
			this.WebContext = context;
			WebMainActivity = main;
		}

        /// <summary>
        /// Keeps the completion receiver registered at most once per process, however many
        /// downloads start.
        /// </summary>
        static bool isReceiverRegistered = false;

		/// <summary>
		/// Called by the WebView when a page starts a download. A blob URL can only be read inside
		/// the page, so the script fetches the blob there, converts it to a data URL and passes it
		/// to runCommandOnWrapper as getBlobData.
		/// </summary>
		public async void OnDownloadStart(string url, string userAgent, string contentDisposition, string mimetype, long contentLength)
		{
				string sourceUrl = url.DecodeUrlString();
				if (sourceUrl.StartsWith("blob:"))
				{
					string downloadScript = @"javascript: var xhr = new XMLHttpRequest();" +
                        @"xhr.open('GET', '" + sourceUrl + "', true);" +
                        @"xhr.setRequestHeader('Content-type','application/pdf');" +
                        @"xhr.responseType = 'blob';" +
                        @"xhr.onload = function(e) {" +
                        @"    if (this.status == 200) {" +
                        @"        var blobPdf = this.response;" +
                        @"        var reader = new FileReader();" +
                        @"        reader.readAsDataURL(blobPdf);" +
                        @"        reader.onloadend = function() {" +
                        @"            base64data = reader.result;" +
                        @"            OSWrapper.runCommandOnWrapper('getBlobData',base64data );" +
                        @"        }" +
                        @"    }" +
                        @"};" +
                        @"xhr.send();";
					WebMainActivity.StrBlobUrlDownload = sourceUrl;
					WebMainActivity.CurrentView.LoadUrl(downloadScript);
				}
				else
				{
					// The file name keeps only the text after the last slash and drops the slash.
					// It then turns '+' into spaces and replaces each invalid file-name character
					// with '_', so .../docs/My+File.pdf becomes My File.pdf.
					int cut = sourceUrl.LastIndexOf(@"/");

					if (cut > -1)
						sourceUrl = sourceUrl.Substring(cut, sourceUrl.Length - cut);
					if (sourceUrl.IndexOf(@"/") == 0)
						sourceUrl = sourceUrl.Remove(0, 1);
					sourceUrl = sourceUrl.Replace("+", " ");
					sourceUrl = String.Join("_", sourceUrl.Split(Path.GetInvalidFileNameChars()));

					FileInfo fileInf = new FileInfo(sourceUrl);
                    string strFltFilename = "";
                    // A PDF name with three or more underscore-separated parts loses its first two
                    // parts and the underscores: 12_34_report_v2.pdf gives reportv2.pdf, while
                    // a_b.pdf stays a_b.pdf.
                    if (fileInf.Extension == ".pdf")
					{
						string[] pathArr = sourceUrl.Split('_');

						if (pathArr.Length <= 2)
							strFltFilename = sourceUrl;
						else
						{
							for (int i = 0; i < pathArr.Length; i++)
							{
								if (i > 1)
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
						// From Android 14 (UpsideDownCake) a context-registered receiver must
						// declare whether it is exported, so the flag is passed only there.
						if (Build.VERSION.SdkInt >= BuildVersionCodes.UpsideDownCake)
							Android.App.Application.Context.RegisterReceiver(rc, filter, ReceiverFlags.Exported);
						else
							Android.App.Application.Context.RegisterReceiver(rc, filter);
						isReceiverRegistered = true;
					}


					var request = new DownloadManager.Request(Uri.Parse(url));
					request.AllowScanningByMediaScanner();
					request.SetNotificationVisibility(DownloadVisibility.VisibleNotifyCompleted);
					request.SetAllowedOverRoaming(false);
					request.SetAllowedNetworkTypes(DownloadNetwork.Wifi | DownloadNetwork.Mobile);

					string path = "";

					// path is the same location as the request's destination, because the app's
					// external files folder for DirectoryDownloads is its Download subfolder.
					if (IsSend)
					{
						path = System.IO.Path.Combine(WebContext.GetExternalFilesDir(null).AbsolutePath, "Download", "Karat", strFltFilename);
						request.SetDestinationInExternalFilesDir(WebViewKarat.WebContext, Android.OS.Environment.DirectoryDownloads, System.IO.Path.Combine("Karat", strFltFilename));
					}
					else
					{
						path = System.IO.Path.Combine(WebContext.GetExternalFilesDir(null).AbsolutePath, "Download", strFltFilename);
						request.SetDestinationInExternalFilesDir(WebViewKarat.WebContext, Android.OS.Environment.DirectoryDownloads, strFltFilename);
					}

					// Any existing file is deleted first so the new download replaces it; a failed
					// delete is only logged and the download still goes ahead.
					if (System.IO.File.Exists(path))
					{
                        try
                        {
                            System.IO.File.Delete(path);
                        }
                        catch (Exception exc)
                        {
                            DroidLogger dLog = new DroidLogger();
                            dLog.WriteMessageTime(exc.ToString(), LogType.ERROR);
                        }
                    }
                    
                    // DownloadFile writes the response into path. Network, HTTP status and file
                    // errors all land here and are only logged, because an async void handler has
                    // no caller to return them to.
                    try
                    {
                        path = await this.DownloadFile(new System.Uri(url), path);
                    }
                    catch (Exception exc)
                    {
                        DroidLogger dLog = new DroidLogger();
                        dLog.WriteMessageTime(exc.ToString(), LogType.ERROR);
                    }
				}
            }
        /// <summary>
        /// Streams the GET response body into a new file at downloadFilePath, overwriting any file
        /// already there, and returns the same path. A non-success status throws from
        /// EnsureSuccessStatusCode before the file is created, and File.Create throws if the folder
        /// does not exist. Both exceptions reach OnDownloadStart.
        /// </summary>
        private async Task<string> DownloadFile(System.Uri fileUri, string downloadFilePath)
        {
            // Create a new HttpClient
            using (HttpClient client = new HttpClient())
            {
                // Send an HTTP GET request to the specified URL
                using (HttpResponseMessage response = await client.GetAsync(fileUri))
                {
                    // Ensure that the request was successful
                    response.EnsureSuccessStatusCode();

                    // Read the contents of the file as a stream
                    Stream fileStream = await response.Content.ReadAsStreamAsync();

                    // Create a new file stream to write the downloaded data to
                    using (FileStream outputFileStream = File.Create(downloadFilePath))
                    {
                        // Copy the downloaded data from the stream to the output file
                        fileStream.CopyTo(outputFileStream);
                    }

                    return downloadFilePath;
                }
            }
        }

		/// <summary>
		/// Runs on a thread-pool timer tick, so every toast is posted through RunOnUiThread. It
		/// queries DownloadManager for the stored ID, which is 0 if none was saved.
		/// </summary>
		public static void CheckDwnloadStatus()
		{
			// Создаем запрос
			Query downloadQuery = new Query();
			DroidLogger dLog = new DroidLogger();
			// Извлекаем id из настроек
			long readID = preferenceManager.GetLong(strPref_Download_ID, 0);

            // Задаем id запроса
            downloadQuery.SetFilterById(readID);

            // If the query returns no row, status, previousStatus and repeatCount stay unchanged
            // and only the cursor is closed.
            Android.Database.ICursor c = DownloadManager.InvokeQuery(downloadQuery);
            int status = -1;
            // Проверяем статус
            if (c.MoveToFirst())
            {
                int columnIndex = c.GetColumnIndex(DownloadManager.ColumnStatus);
                status = c.GetInt(columnIndex);
                int columnReason = c.GetColumnIndex(DownloadManager.ColumnReason);
                int reason = c.GetInt(columnReason);
                // A new status turns the toast back on. If the polls return Pending, Running,
                // Running, Successful, toasts appear for Pending, the first Running and
                // Successful, but not for the second Running.
                if (previousStatus != status)
                    done = false;
                if (status == (int)DownloadStatus.Paused)
                {
                    String pauseReason = "";
                    // A reason code outside the four listed leaves pauseReason empty, so the
                    // message ends in a bare ": ". The paused text is logged on every poll, even
                    // when the toast is held back.
                    switch (reason)
                    {
                        case PausedQueuedForWifi:
                            pauseReason = "PAUSED_QUEUED_FOR_WIFI";
                            break;
                        case PausedUnknown:
                            pauseReason = "PAUSED_UNKNOWN";
                            break;
                        case PausedWaitingForNetwork:
                            pauseReason = "PAUSED_WAITING_FOR_NETWORK";
                            break;
                        case PausedWaitingToRetry:
                            pauseReason = "PAUSED_WAITING_TO_RETRY";
                            break;
                    }
                    String pauseText = WebMainActivity.Resources.GetText(Resource.String.downloadPausedReason) + ": " + pauseReason;
                    if (!done)
                        WebMainActivity.RunOnUiThread(() => { Toast.MakeText(WebMainActivity, pauseText, ToastLength.Short).Show(); });
                    done = true;
                    dLog.WriteMessageTime(pauseText, LogType.ERROR);
                }
                else
                if (status == (int)DownloadStatus.Pending)
                {
                    if (!done)
                        WebMainActivity.RunOnUiThread(() => { Toast.MakeText(WebMainActivity, WebMainActivity.Resources.GetText(Resource.String.downloadPending), ToastLength.Short).Show(); });
                    done = true;
                }
                else if (status == (int)DownloadStatus.Running)
                {
                    if (!done)
                        WebMainActivity.RunOnUiThread(() => { Toast.MakeText(WebMainActivity, WebMainActivity.Resources.GetText(Resource.String.downloadRunning), ToastLength.Short).Show(); });
                    done = true;
                }
                else if (status == (int)DownloadStatus.Failed)
                {
                    String errorReason = "";
                    // The reason column is cast to DownloadError; an unlisted code leaves
                    // errorReason empty.
                    switch ((DownloadError)reason)
                    {
                        case DownloadError.CannotResume:
                            errorReason = "ERROR_CANNOT_RESUME";
                            break;
                        case DownloadError.DeviceNotFound:
                            errorReason = "ERROR_DEVICE_NOT_FOUND";
                            break;
                        case DownloadError.FileAlreadyExists:
                            errorReason = "ERROR_FILE_ALREADY_EXISTS";
                            break;
                        case DownloadError.FileError:
                            errorReason = "ERROR_FILE_ERROR";
                            break;
                        case DownloadError.HttpDataError:
                            errorReason = "ERROR_HTTP_DATA_ERROR";
                            break;
                        case DownloadError.InsufficientSpace:
                            errorReason = "ERROR_INSUFFICIENT_SPACE";
                            break;
                        case DownloadError.TooManyRedirects:
                            errorReason = "ERROR_TOO_MANY_REDIRECTS";
                            break;
                        case DownloadError.UnhandledHttpCode:
                            errorReason = "ERROR_UNHANDLED_HTTP_CODE";
                            break;
                        case DownloadError.Unknown:
                            errorReason = "ERROR_UNKNOWN";
                            break;
                    }
                    String errorText = WebMainActivity.Resources.GetText(Resource.String.downloadErrorReason) + ": " + errorReason;
                    // As with a pause, the failure is logged on every poll, while the toast
                    // appears once per status change.
                    if (!done)
                        WebMainActivity.RunOnUiThread(() => { Toast.MakeText(WebMainActivity, errorText, ToastLength.Short).Show(); });
                    dLog.WriteMessageTime(errorText, LogType.ERROR);
                    done = true;
                }
                else if (status == (int)DownloadStatus.Successful)
                {
                    if (!done)
                        WebMainActivity.RunOnUiThread(() => { Toast.MakeText(WebMainActivity, WebMainActivity.Resources.GetText(Resource.String.loading_done), ToastLength.Short).Show(); });
                    done = true;
                    // A completed download stops the polling by disposing the timer.
                    if (GetStatusTimer != null)
                        GetStatusTimer.Dispose();
                }
                previousStatus = status;
	            // repeatCount reaches 11 on the eleventh poll that finds the row, about ten
	            // seconds after a one-second timer starts at 0 ms. The timer is then disposed
	            // whatever the status.
	            repeatCount++;
	            if (repeatCount > 10 && GetStatusTimer != null)
		            GetStatusTimer.Dispose();
            }
	        // Закрываем курсор
	        c.Close();
        }
    }
}
