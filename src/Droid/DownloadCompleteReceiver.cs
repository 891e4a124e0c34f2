/*
 * Reacts to the system's download-complete broadcast by opening the file the app last downloaded
 * through CustomDownloadListener. The download id and local path are read from the preferences
 * that CustomDownloadListener keeps, and only the id stored there is handled. A content URI is
 * built for the file. Static flags on CustomDownloadListener then pick whether it is shared,
 * shared to email apps, opened for editing or opened for viewing, and the chosen intent is started
 * from CustomDownloadListener.WebMainActivity. Each flag is cleared after use, and the status
 * timer is disposed once the broadcast has been handled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Widget;
using AndroidX.Core.Content;
using Android.Preferences;
using Java.IO;
using Java.Lang;
using File = System.IO.File;
using Object = Java.Lang.Object;

namespace ZendaLia.Droid
{
    [BroadcastReceiver(Enabled = true)]
    public class DownloadCompleteReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            // Runs for every broadcast this receiver gets, before the action is checked, so it
            // also runs for broadcasts that are ignored below.
            CustomDownloadListener.CheckDwnloadStatus();
            if (intent.Action == Android.App.DownloadManager.ActionDownloadComplete)
            {
                try
                {
                    long myDownloadID = intent.GetLongExtra(Android.App.DownloadManager.ExtraDownloadId, -1);

                    // A missing id extra comes back as the -1 default, and such broadcasts are
                    // dropped.
                    if (myDownloadID == -1)
                    {
                        return;
                    }

                    // Both values come from the preferences CustomDownloadListener keeps; -1 and
                    // the empty string are the defaults when nothing was stored.
                    long lastDownloadID = CustomDownloadListener.preferenceManager.GetLong(CustomDownloadListener.strPref_Download_ID, -1);
                    string lastDownloadPath = CustomDownloadListener.preferenceManager.GetString(CustomDownloadListener.strPref_Download_PATH, "");
                    if (lastDownloadID == -1)
                    {
                        return;
                    }

                    // Completions of any other download id, such as an earlier download, are
                    // ignored, so only the download recorded in preferences is opened.
                    if (myDownloadID != lastDownloadID)
                    {
                        return;
                    }
                    Android.Net.Uri fileLocation = null;
                    // With no usable local path the URI comes from DownloadManager itself.
                    // Otherwise the file is exposed through FileProvider, whose authority here is
                    // the package name plus ".fileprovider". That authority must match a provider
                    // declared for the app, or GetUriForFile throws and the outer catch only logs
                    // it.
                    if (string.IsNullOrEmpty(lastDownloadPath) || !System.IO.File.Exists(lastDownloadPath))
                    {
                        fileLocation = CustomDownloadListener.DownloadManager.GetUriForDownloadedFile(myDownloadID);
                    }
                    else
                    {
                        fileLocation = FileProvider.GetUriForFile(context, context.ApplicationContext.PackageName + ".fileprovider", new Java.IO.File(lastDownloadPath));
                    }

                    if (fileLocation != null)
                    {
                        Intent myIntent = null;

                        // The flags are tested in this order and only the first one set is acted
                        // on; with none set, the file is opened for viewing.
                        if (CustomDownloadListener.IsSend)
                        {
                            myIntent = new Intent(Intent.ActionSend);
                            myIntent.SetType(getMimeType(lastDownloadPath));
                            myIntent.PutExtra(Intent.ExtraStream, fileLocation);

                            try
                            {
                                CustomDownloadListener.WebMainActivity.StartActivity(Intent.CreateChooser(myIntent, CustomDownloadListener.WebMainActivity.Resources.GetText(Resource.String.character_intent_send)));
                            }
                            catch (System.Exception e)
                            {
                                Toast.MakeText(CustomDownloadListener.WebMainActivity, e.Message, ToastLength.Short).Show();
                                DroidLogger dLog = new DroidLogger();
                                dLog.WriteMessageTime(e.ToString(), LogType.ERROR);
                            }
                            finally
                            {
                                // Cleared in finally, so a failed start does not leave the next
                                // download in send mode.
                                CustomDownloadListener.IsSend = false;
                            }
                        }
                        else if (CustomDownloadListener.IsSendByEmail)
                        {
                            // This mailto intent is used only to find which installed apps handle
                            // email; it is never started itself.
                            var emailIntent = new Intent(Intent.ActionSendto);
                            List<Intent> targetedShareIntents = new List<Intent>();
                            emailIntent.SetType("message/rfc822");

                            emailIntent.SetData(Android.Net.Uri.Parse("mailto:"));
                            emailIntent.PutExtra(Intent.ExtraEmail, "");
                            emailIntent.PutExtra(Intent.ExtraSubject, "");

                            PackageManager packageManager = context.PackageManager;

                            foreach (ResolveInfo resolveInfo in packageManager.QueryIntentActivities(emailIntent, PackageInfoFlags.MatchAll))
                            {
                                string packageName = resolveInfo.ActivityInfo.PackageName;

                                Intent target = packageManager.GetLaunchIntentForPackage(packageName);

                                // Each email app gets its own ACTION_SEND intent carrying the
                                // file, pinned to that package through SetPackage.
                                target = new Intent(Intent.ActionSend);

                                if (fileLocation != null)
                                {
                                    target.SetType(getMimeType(lastDownloadPath));
                                    target.PutExtra(Intent.ExtraStream, fileLocation);
                                }

                                target.SetPackage(packageName);
                                targetedShareIntents.Add(target);
                            }
                            emailIntent.Dispose();

                            try
                            {
                                // The first targeted intent becomes the chooser's main intent and
                                // the whole list is added as initial intents. When no email app
                                // was found, indexing the empty list throws, and the catch below
                                // shows the message and logs it.
                                Intent chooserIntent = Intent.CreateChooser(targetedShareIntents[0], CustomDownloadListener.WebMainActivity.Resources.GetText(Resource.String.character_intent_send));
                                chooserIntent.PutExtra(Intent.ExtraInitialIntents, targetedShareIntents.ToArray());
                                CustomDownloadListener.WebMainActivity.StartActivity(chooserIntent);
                            }
                            catch (System.Exception ex)
                            {
                                Toast.MakeText(CustomDownloadListener.WebMainActivity, ex.Message, ToastLength.Short).Show();
                                DroidLogger dLog = new DroidLogger();
                                dLog.WriteMessageTime(ex.ToString(), LogType.ERROR);
                            }
                            finally
                            {
                                CustomDownloadListener.IsSendByEmail = false;
                            }
                        }
                        else if (CustomDownloadListener.IsForEdit)
                        {
                            // The path and its MD5 are stored on the activity before the editor
                            // starts, so they describe the file as it was before any edit.
                            CustomDownloadListener.WebMainActivity.LastEditedFilePath = lastDownloadPath;
                            CustomDownloadListener.WebMainActivity.LastEditedFileChecksum = CacheFiles.CalculateMD5(lastDownloadPath);
                            myIntent = new Intent(Intent.ActionEdit);
                            myIntent.SetDataAndTypeAndNormalize(fileLocation, getMimeType(lastDownloadPath));

                            // Read and write grants let the chosen editor open and save the file
                            // through the content URI.
                            myIntent.AddFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission);
                            myIntent.AddFlags(ActivityFlags.GrantPersistableUriPermission);
                            myIntent.AddFlags(ActivityFlags.NoHistory | ActivityFlags.NewTask);

                            Intent destIntent = Intent.CreateChooser(myIntent, CustomDownloadListener.WebMainActivity.Resources.GetText(Resource.String.character_intent_send));
                            CustomDownloadListener.WebMainActivity.StartActivityForResult(destIntent, MainActivity.FILE_EDIT_RESULT);

                            // Reset only after the start call returns; if that call throws, the
                            // flag stays set and the outer catch logs the error.
                            CustomDownloadListener.IsForEdit = false;
                        }
                        else
                        {
                            myIntent = new Intent(Intent.ActionView);
                            myIntent.AddFlags(ActivityFlags.GrantReadUriPermission);
                            myIntent.SetDataAndTypeAndNormalize(fileLocation, getMimeType(lastDownloadPath));
                            // The viewer chooser is launched only if some activity can handle this
                            // URI and MIME type; otherwise nothing is shown.
                            if (myIntent.ResolveActivity(Android.App.Application.Context.PackageManager) != null)
                            {
                                CustomDownloadListener.WebMainActivity.StartActivityForResult(Intent.CreateChooser(myIntent, CustomDownloadListener.WebMainActivity.Resources.GetText(Resource.String.character_intent_view)), MainActivity.FILE_VIEW_RESULT);
                            }
                        }
                    }
                    else
                    {
                        string errorText = CustomDownloadListener.WebMainActivity.Resources.GetText(Resource.String.error_occured);
                        // The toast is posted to WebMainActivity's UI thread, and the failed
                        // download is then removed from DownloadManager.
                        CustomDownloadListener.WebMainActivity.RunOnUiThread(() =>
                        {
                            Toast.MakeText(CustomDownloadListener.WebMainActivity, errorText, ToastLength.Short).Show();
                        });
                        DroidLogger dLog = new DroidLogger();
                        dLog.WriteMessageTime(errorText, LogType.ERROR);
                        CustomDownloadListener.DownloadManager.Remove(myDownloadID);
                    }

                    // Disposes the status timer once the completed download has been handled,
                    // whichever branch ran.
                    if (CustomDownloadListener.GetStatusTimer != null)
                    {
                        CustomDownloadListener.GetStatusTimer.Dispose();
                    }

                    myDownloadID = -1;
                }
                catch (System.Exception e)
                {
                    // Any failure above, including the FileProvider and DownloadManager calls, is
                    // only logged, so the broadcast never ends with an exception.
                    DroidLogger dLog = new DroidLogger();
                    dLog.WriteMessageTime(e.ToString(), LogType.ERROR);
                }
            }
        }

        /// <summary>
        /// Clears only the ReadOnly bit and keeps the others, so ReadOnly|Archive becomes Archive.
        /// Nothing is written when the bit is already clear.
        /// </summary>
        private void removeReadOnlyAttribute(string filePath)
        {
            System.IO.FileAttributes attributes = File.GetAttributes(filePath);
            if ((attributes & System.IO.FileAttributes.ReadOnly) ==
                System.IO.FileAttributes.ReadOnly)
            {
                File.SetAttributes(filePath, attributes & ~System.IO.FileAttributes.ReadOnly);
            }
        }

        /// <summary>
        /// Looks for the first ACTION_SEND handler for mimeType whose package or activity name,
        /// lowercased, contains type, and sends the URI only to that package through a chooser.
        /// Only the candidate names are lowercased, so type must be lowercase to match. When
        /// nothing matches, no chooser is shown.
        /// </summary>
        private void initShareIntent(Context context, string type, string mimeType, Android.Net.Uri uri)
        {

            bool found = false;
            Intent share = new Intent(Intent.ActionSend);
            share.SetType(mimeType);

            IList<ResolveInfo> resInfo = context.PackageManager.QueryIntentActivities(share, PackageInfoFlags.MatchAll);
            if (resInfo.Count > 0)
            {
                foreach (ResolveInfo info in resInfo)
                {
                    if (info.ActivityInfo.PackageName.ToLower().Contains(type) ||
                        info.ActivityInfo.Name.ToLower().Contains(type))
                    {

                        share.PutExtra(Intent.ExtraSubject, "");
                        share.PutExtra(Intent.ExtraText, "");
                        share.PutExtra(Intent.ExtraStream, uri);
                        share.SetPackage(info.ActivityInfo.PackageName);
                        found = true;
                        break;
                    }
                }
                if (!found)
                    return;

                Intent chooserIntent = Intent.CreateChooser(share, "Select");
                CustomDownloadListener.WebMainActivity.StartActivity(chooserIntent);
            }
        }

        private string getMimeType(string url)
        {
            string ch = url.Substring(url.LastIndexOf(".") + 1);
            string mimeType = null;
            if (ch != null)
            {
                mimeType = MimeTypes.GetMimeType(ch);
                if (string.IsNullOrEmpty(mimeType))
                {
                    mimeType = "*/*";
                }
            }
            return mimeType;
        }

    }
}
