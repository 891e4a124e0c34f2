/*
 * Bridges a connection's WebView and native code in both directions. The page calls
 * runCommandOnWrapper with a command name and a string. Each command is dispatched to one action:
 * saving a blob, recording an application id, printing, downloading, scanning, registering a
 * hardware scanner or re-entering a password. Most of these actions hop to the UI thread. Native
 * code answers through runCommandOnJs, which evaluates a call to the page's own runCommandOnJs
 * function.
 */
using System;
using System.IO;
using System.Linq;
using Android.Content;
using Android.Webkit;
using AndroidX.Core.Content;
using Java.Interop;
using Newtonsoft.Json;

namespace ZendaLia.Droid
{
    /// <summary>
    /// window.OSWrapper of a connection's page: runCommandOnWrapper is what the page calls,
    /// runCommandOnJs calls the page's runCommandOnJs(command, argument).
    /// </summary>
    public class JSInterface : Java.Lang.Object
    {
        readonly Context context;
        readonly KaratWebClient client;
        readonly MainActivity activity;

        public JSInterface(Context context, KaratWebClient client, MainActivity activity)
        {
            this.context = context;
            this.client = client;
            this.activity = activity;
        }

        /// <summary>
        /// Runs on the UI thread. A quoted argument is passed as a JS string, otherwise as a JS
        /// expression (e.g. JSON).
        /// </summary>
        public void runCommandOnJs(string command, string argument, bool quoted)
        {
            // Serialising a string to JSON yields an escaped JS string literal. For example,
            // quoted abc becomes "abc", while unquoted {"a":1} stays an object literal and a null
            // argument becomes JS null.
            string arg = argument == null ? "null" : quoted ? JsonConvert.SerializeObject(argument) : argument;
            // The command is always serialised, so the page receives it as a string. The result
            // callback is null because nothing comes back.
            client.View.EvaluateJavascript(string.Format("runCommandOnJs({0}, {1});", JsonConvert.SerializeObject(command), arg), null);
        }

        [JavascriptInterface]
        [Export("runCommandOnWrapper")]
        public void runCommandOnWrapper(string command, string data)
        {
            WebViewKarat view = client.View;
            try
            {
                // Methods marked JavascriptInterface are called on a WebView background thread, so
                // UI work below is posted with RunOnUiThread. Unknown commands are ignored, and
                // any exception is only logged.
                switch (command)
                {
                    case "getBlobData":
                        SaveBlob(data);
                        break;
                    case "appId":
                        if (string.IsNullOrEmpty(data))
                            break;
                        lock (KaratCompactClient.SyncRoot)
                        {
                            // ApplicationID collects every id the page reported, joined by '!'.
                            // For example, "" plus A gives "A", then B gives "A!B", and reporting
                            // A again changes nothing. CloseConnection logs off each id, and
                            // SendActiveFirms sends the last one.
                            var ids = view.FirmItem.ApplicationID ?? "";
                            if (!ids.Split('!').Contains(data))
                                view.FirmItem.ApplicationID = ids.Length == 0 ? data : ids + "!" + data;
                            KaratCompactClient.Instance.SaveConfiguration();
                        }
                        activity.RunOnUiThread(activity.SendActiveFirms);
                        break;
                    case "print":
                        activity.RunOnUiThread(view.CreateWebPagePrint);
                        break;
                    case "download":
                    case "send":
                    case "sendByEmail":
                    case "edit":
                        // The download listener reads these static flags to decide what to do with
                        // the file, so they are set before the download starts. A plain download
                        // clears all three.
                        CustomDownloadListener.IsSend = command == "send";
                        CustomDownloadListener.IsSendByEmail = command == "sendByEmail";
                        CustomDownloadListener.IsForEdit = command == "edit";
                        activity.RunOnUiThread(() => view.DownloadUrl(data));
                        break;
                    case "scan":
                        activity.RunOnUiThread(() => activity.StartActivityForResult(new Intent(activity, typeof(QrActivity)), MainActivity.SCAN_RESULT));
                        break;
                    case "scanner":
                        // data is "driverId|timeout". For example, "d1|150" registers driver d1
                        // with timeout 150, while a missing or non-numeric timeout gives 0.
                        // Registering the same id again replaces its earlier settings.
                        string[] parts = (data ?? "").Split('|');
                        int timeout;
                        var driver = new ScannerDriverSettings { DriveID = parts[0], TimeoutCode = parts.Length > 1 && int.TryParse(parts[1], out timeout) ? timeout : 0 };
                        // The same lock is taken by MainActivity.DispatchKeyEvent while it selects
                        // a driver and collects key characters.
                        lock (view.lockObject)
                        {
                            view.BarCodeScanners[driver.DriveID] = driver;
                        }
                        break;
                    case "passwordInvalid":
                        activity.RunOnUiThread(() =>
                        {
                            Intent intent = new Intent(activity, typeof(PinCreate));
                            intent.PutExtra("parent", "userPasswordInvalid");
                            intent.PutExtra("firm", view.FirmItem.Description);
                            intent.PutExtra("user", view.FirmItem.UserName);
                            activity.StartActivityForResult(intent, MainActivity.PASSWORD_RESULT);
                        });
                        break;
                }
            }
            catch (Exception ex)
            {
                new DroidLogger().WriteMessageTime("runCommandOnWrapper [{0}] failed: {1}", LogType.ERROR, command, ex.ToString());
            }
        }

        /// <summary>
        /// Saves "data:mime;base64,..." of the blob MainActivity.StrBlobUrlDownload names under
        /// Download and opens it.
        /// </summary>
        void SaveBlob(string dataUrl)
        {
            // For "data:image/png;base64,AAAA", the mime runs from index 5 to the first ';'
            // (image/png), and the payload is everything after the first comma.
            int comma = dataUrl.IndexOf(',');
            string mime = dataUrl.Substring(5, dataUrl.IndexOf(';') - 5);
            string name = (activity.StrBlobUrlDownload ?? "blob").Split('/').Last();
            // Invalid file-name characters become '_' and the mime subtype is appended. For
            // example, a blob URL ending in /3f2a with image/png gives 3f2a.png. An existing file
            // with that name is overwritten.
            name = string.Join("_", name.Split(Path.GetInvalidFileNameChars())) + "." + mime.Split('/').Last();
            string dir = Path.Combine(context.GetExternalFilesDir(null).AbsolutePath, "Download");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, Convert.FromBase64String(dataUrl.Substring(comma + 1)));
            // The saved file is opened for viewing rather than sent or edited, so all download
            // mode flags are reset.
            CustomDownloadListener.IsSend = CustomDownloadListener.IsSendByEmail = CustomDownloadListener.IsForEdit = false;

            activity.RunOnUiThread(() =>
            {
                // The file is shared through the app's FileProvider authority, with read
                // permission granted to whichever viewer is chosen.
                var uri = FileProvider.GetUriForFile(activity, activity.ApplicationContext.PackageName + ".fileprovider", new Java.IO.File(path));
                Intent intent = new Intent(Intent.ActionView);
                intent.AddFlags(ActivityFlags.GrantReadUriPermission);
                intent.SetDataAndTypeAndNormalize(uri, mime);
                activity.StartActivityForResult(Intent.CreateChooser(intent, activity.Resources.GetText(Resource.String.character_intent_view)), MainActivity.FILE_VIEW_RESULT);
            });
        }
    }
}
