/*
 * Handles a file opened from outside the app, which is either a settings package (.karatconfig) or
 * a certificate (.karatcert or .pfx). OnCreate works out the file name from the incoming URI,
 * rejects other extensions and makes sure the shared KaratCompactClient exists, then asks the user
 * to confirm. For a settings package it parses the XML into default server fields and a new list
 * of FirmConnectionItem, which replaces the client's list and is saved. For a certificate it reads
 * the bytes, proposes an MD5-based alias, asks for a password and stores the result in the
 * client's key chain. Most paths end by starting SplashActivity and finishing.
 */
using System;
using System.Xml;
using System.IO;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using System.Collections.Generic;
using Android.Widget;
using Android.Content.PM;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xamarin.Essentials;

namespace ZendaLia.Droid
{
    /// <summary>
    /// The filter matches ActionView intents for file-scheme URIs on any host and of any MIME type
    /// whose path ends in .KaratConfig.
    /// </summary>
    [Activity(Name = "com.karat.client.ImportSettings", Label = "ImportSettings", LaunchMode = LaunchMode.SingleTask, Exported = true)]
    [IntentFilter(new[] { Android.Content.Intent.ActionView },
    DataScheme = ContentResolver.SchemeFile,
    DataHost = "*",
    DataMimeType = "*/*",
    DataPathPattern = @".*\.KaratConfig",
    Categories = new[] { Intent.CategoryDefault })]

    public class ImportSettings : Activity
    {
        // Holds the raw bytes of the certificate file. readStorageFile fills it when the user
        // confirms, and StoreCertInKeyChain reads it when Save is pressed.
        byte[] xCertObject;
        // Holds the lowercase hex MD5 of xCertObject, which pre-fills the alias field.
        string aliasName;
        DroidUtils dUtils;
        DroidLogger dLogger;

        // Marked async void so it can await the wrong-file dialog. The branches below run their
        // work through dialog button callbacks after OnCreate has returned.
        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            dUtils = new DroidUtils(this);
            dLogger = new DroidLogger();

            SetContentView(Resource.Layout.LSplash);

            var action = Intent.Action;
            var type = Intent.Type;
            var fileUri = Intent.Data;
            var fileName = fileUri.LastPathSegment;

            fileName = GetFilenameFromURI(fileUri);

            // An empty name stops handling here, and the splash layout stays on screen.
            if (string.IsNullOrEmpty(fileName))
                return;

            // GetExtension keeps the leading dot, so "backup.KaratConfig" gives ".KaratConfig",
            // which the checks below match without regard to case. A name with no extension gives
            // an empty string. That passes the check at the next step but matches neither branch
            // further down, so nothing more happens.
            var extension = Path.GetExtension(fileName);

            if (!string.IsNullOrEmpty(extension) && !string.Equals(".karatconfig", extension, StringComparison.OrdinalIgnoreCase) && !string.Equals(".karatcert", extension, StringComparison.OrdinalIgnoreCase) && !string.Equals(".pfx", extension, StringComparison.OrdinalIgnoreCase))
            {
                // The dialog is awaited so the user acknowledges the error before the app returns
                // to the splash screen.
                Show_Dialog l_Dialog = new Show_Dialog(this, "", Resources.GetText(Resource.String.strOk), Resources.GetText(Resource.String.strCancel));
                await l_Dialog.ShowDialog(Resources.GetText(Resource.String.strError), string.Format(Resources.GetText(Resource.String.strAlsoWrongFile), extension), true, Show_Dialog.MessageResult.OK, Show_Dialog.MessageResult.NONE, Show_Dialog.MessageResult.NONE, RecordId: -1);
                
                var nextIntent = new Intent(this, typeof(SplashActivity));
                StartActivity(nextIntent);
                Finish();

                return;
            }

            

            // Both branches below read Instance, so it has to be created here if no other screen
            // has done so.
            if(KaratCompactClient.Instance == null)
                KaratCompactClient.KaratCompactClientInitial(new DroidCompactHardware(this), new DroidFilePortable(), new DroidUtils(this), new DroidLogger(), new DroidSymmetric(Symmetric.Provider.DES));

            if (string.Equals(".karatconfig", extension, StringComparison.OrdinalIgnoreCase))
            {
                RunOnUiThread(() =>
                {
                    string message = "";
                    // The prompt says the settings are a "package" when connections already exist
                    // and a "restore" when the list is empty or null.
                    if (KaratCompactClient.Instance.FirmConnectionsList != null && KaratCompactClient.Instance.FirmConnectionsList.Count > 0)
                        message = Resources.GetText(Resource.String.strConfigurationPackage);
                    else
                        message = Resources.GetText(Resource.String.strConfigurationRestore);

                    AlertDialog.Builder alertDialog = new AlertDialog.Builder(this);
                    alertDialog.SetMessage(message).SetCancelable(true);
                    alertDialog.SetPositiveButton(Resources.GetText(Resource.String.strOk), (senderAlert, args) =>
                    {
                        ((Dialog)senderAlert).Dismiss();
                        // A hostPort of -1 means no valid port was found, and it then keeps the
                        // existing DefaultConfigFirmPort.
                        bool isHttps = false;
                        string hostAddress = "";
                        int hostPort = -1;
                        var resultServers = new List<FirmConnectionItem>();
                        // The stream is opened only after the user confirms, and the finally block
                        // disposes of it on every outcome.
                        var fileStream = ContentResolver.OpenInputStream(fileUri);
                        try
                        {
                            var xmlDocument = new XmlDocument();
                            // With no resolver, any external DTD or entity that the file refers to
                            // is not fetched.
                            xmlDocument.XmlResolver = null;
                            xmlDocument.Load(fileStream);

                            // Reads the first ConfigServer element anywhere in the file. If there
                            // is none, the next line throws, and the catch block reports the
                            // error.
                            XmlNode nodeConfigServer = xmlDocument.SelectSingleNode("//ConfigServer");

                            // Only the exact text "1" means true. Any other value, or a missing
                            // element, means false.
                            isHttps = nodeConfigServer.SelectSingleNode("secure")?.InnerText == "1"; //secure
                            hostAddress = nodeConfigServer.SelectSingleNode("host")?.InnerText; //host

                            int port;
                            if (int.TryParse(nodeConfigServer.SelectSingleNode("port")?.InnerText, out port)) //port
                            {
                                hostPort = port;
                            }

                            // Each Firm element anywhere in the file becomes one connection, kept
                            // in document order.
                            var nodeConfigServers = xmlDocument.SelectNodes("//Firm");

                            foreach (XmlNode iNodeConfigServer in nodeConfigServers)
                            {
                                FirmConnectionItem firm_connection_item = new FirmConnectionItem();
                                FirmLicenceItem firmLicenceItem = new FirmLicenceItem();
                                int index;
                                // ROWNUM counts from 1, and Index counts from 0, so ROWNUM "3"
                                // gives Index 2. A Firm without this attribute throws, which stops
                                // the whole import.
                                if (int.TryParse(iNodeConfigServer.Attributes["ROWNUM"].Value, out index)) //ROWNUM
                                {
                                    firm_connection_item.Index = index - 1;
                                }

                                firm_connection_item.Description = iNodeConfigServer.SelectSingleNode("name")?.InnerText; //name
                                firm_connection_item.IsHttps = iNodeConfigServer.SelectSingleNode("secure")?.InnerText == "1"; //secure
                                firm_connection_item.HostAddress = iNodeConfigServer.SelectSingleNode("host")?.InnerText; //host
                                // The port variable is reused. When a parse fails, the item's port
                                // keeps its previous value instead of taking the last value
                                // parsed.
                                if (int.TryParse(iNodeConfigServer.SelectSingleNode("port")?.InnerText, out port)) //port
                                {
                                    firm_connection_item.HostPort = port;
                                }

                                firm_connection_item.HostAddressBackup = iNodeConfigServer.SelectSingleNode("hostB")?.InnerText; //hostB
                                if (int.TryParse(iNodeConfigServer.SelectSingleNode("portB")?.InnerText, out port)) //portB
                                {
                                    firm_connection_item.HostPortBackup = port;
                                }
                                firmLicenceItem.FirmID = iNodeConfigServer.SelectSingleNode("firm")?.InnerText; //firm
                                firm_connection_item.UserName = iNodeConfigServer.SelectSingleNode("usr")?.InnerText; //usr
                                firm_connection_item.IsDefault = iNodeConfigServer.SelectSingleNode("defa")?.InnerText == "1"; //defa
                                firm_connection_item.DoNotify = iNodeConfigServer.SelectSingleNode("notify")?.InnerText == "1"; //notify
                                firm_connection_item.LoginDialog = iNodeConfigServer.SelectSingleNode("show_login")?.InnerText == "1"; //show_login
                                // Falls back to an empty string because this name becomes a
                                // dictionary key just below.
                                firm_connection_item.FirmName = iNodeConfigServer.SelectSingleNode("firm_name")?.InnerText ?? ""; //firm_name
                                firmLicenceItem.FirmName = firm_connection_item.FirmName;
                                firmLicenceItem.FirmLogo = iNodeConfigServer.SelectSingleNode("logo")?.InnerText; //logo
                                firm_connection_item.ServerID = iNodeConfigServer.SelectSingleNode("guid")?.InnerText; //guid

                                // Each connection gets a FirmList that holds exactly one licence,
                                // keyed by its firm name.
                                firm_connection_item.FirmList = new Dictionary<string, FirmLicenceItem>();
                                firm_connection_item.FirmList.Add(firmLicenceItem.FirmName, firmLicenceItem);

                                resultServers.Add(firm_connection_item);
                            }

                            Toast.MakeText(this, Resource.String.strUpdateSettings, ToastLength.Long).Show();

                            // The client's settings are changed only after every Firm has been
                            // parsed, so a parsing error leaves them untouched. The new list
                            // replaces the old one completely and is not merged with it.
                            KaratCompactClient.Instance.DefaultConfigFirmProtocol = isHttps ? "https" : "http";
                            KaratCompactClient.Instance.DefaultConfigFirmUrl = hostAddress;
                            if (hostPort > -1) KaratCompactClient.Instance.DefaultConfigFirmPort = hostPort;
                            KaratCompactClient.Instance.FirmConnectionsList = resultServers;
                            KaratCompactClient.Instance.SaveConfiguration();
                            
                            var nextIntent = new Intent(this, typeof(SplashActivity));
                            StartActivity(nextIntent);
                            Finish();

                        }
                        catch (Exception ex)
                        {
                            // Logs the full exception, then shows its message, and the dialog's
                            // callback returns to the splash screen.
                            dLogger.WriteMessageTime("ERROR import settings:\r\n[{0}]", LogType.ERROR, ex.ToString());
                            dUtils.ShowMessage(Resources.GetText(Resource.String.strError), ex.Message, new Action(() =>
                            {
                                var nextIntent = new Intent(this, typeof(SplashActivity));
                                StartActivity(nextIntent);
                                Finish();
                                return;
                            }));
                        }
                        finally
                        {
                            fileStream?.Dispose();
                        }

                    });

                    // Cancel returns to the splash screen without reading the file.
                    alertDialog.SetNegativeButton(Resources.GetText(Resource.String.strCancel), (senderAlert, args) =>
                    {
                        var nextIntent = new Intent(this, typeof(SplashActivity));
                        StartActivity(nextIntent);
                        Finish();
                        return;
                    });

                    alertDialog.Create().Show();

                });
            }
            else if (string.Equals(".karatcert", extension, StringComparison.OrdinalIgnoreCase) || string.Equals(".pfx", extension, StringComparison.OrdinalIgnoreCase))
            {
                RunOnUiThread(() =>
                {
                    string message = string.Format(Resources.GetText(Resource.String.strImportSertificateFile), fileName);

                    AlertDialog.Builder alertDialog = new AlertDialog.Builder(this);
                    alertDialog.SetTitle(Resources.GetText(Resource.String.fmCertChoice));
                    alertDialog.SetMessage(message).SetCancelable(true);
                    alertDialog.SetPositiveButton(Resources.GetText(Resource.String.strOk), (senderAlert, args) =>
                    {
                        ((Dialog)senderAlert).Dismiss();
                        // The file is read before the password dialog is built, so the alias field
                        // can be filled with the computed hash.
                        readStorageFile(fileUri);
                        View CertPassView = ((LayoutInflater)this.GetSystemService(Context.LayoutInflaterService)).Inflate(Resource.Layout.certpass, (ViewGroup)FindViewById(Resource.Id.certpassroot));

                        EditText etAlias = (EditText)CertPassView.FindViewById(Resource.Id.etCertName);
                        if (etAlias != null)
                            etAlias.Text = aliasName;

                        EditText etPass = (EditText)CertPassView.FindViewById(Resource.Id.etCertPass);

                        AndroidX.AppCompat.App.AlertDialog.Builder builder = new AndroidX.AppCompat.App.AlertDialog.Builder(this);
                        builder.SetTitle(Resources.GetText(Resource.String.fmCertChoice));
                        builder.SetView(CertPassView);
                        // Cancel only closes the password dialog and does not start another screen
                        // or finish.
                        builder.SetNegativeButton(Resources.GetString(Resource.String.strCancel), (a, d) =>
                        {
                            var alert = (AndroidX.AppCompat.App.AlertDialog)a;
                            alert.Dismiss();
                            return;
                        });
                        builder.SetPositiveButton(Resources.GetString(Resource.String.strSave), (e, f) =>
                        {
                            // The splash screen is opened only when the certificate was stored. A
                            // wrong password shows a toast, and the activity stays open.
                            if (StoreCertInKeyChain(xCertObject, etPass.Text, etAlias.Text))
                            {
                                var nextIntent = new Intent(this, typeof(SplashActivity));
                                StartActivity(nextIntent);
                                Finish();
                            }
                            return;
                        });
                        builder.Create().Show();

                    });

                    alertDialog.SetNegativeButton(Resources.GetText(Resource.String.strCancel), (senderAlert, args) =>
                    {
                        var nextIntent = new Intent(this, typeof(SplashActivity));
                        StartActivity(nextIntent);
                        Finish();
                        return;
                    });

                    alertDialog.Create().Show();

                });
            }
        }
        // For a content URI, asks the provider for the display-name column. When that gives
        // nothing, or for other schemes, it falls back to the part of the path after the last
        // slash. For example, a path of /sdcard/Download/a.pfx gives "a.pfx", and a path with no
        // slash is returned unchanged.
        public string GetFilenameFromURI(Android.Net.Uri uri)
        {
            string result = null;
            if (uri.Scheme == "content")
            {
                using(Android.Database.ICursor cursor = global::Android.App.Application.Context.ContentResolver.Query(uri, null, null, null, null))
                {
                    try
                    {
                        // A null cursor or an empty result leaves result null, which triggers the
                        // path fallback below.
                        if (cursor != null && cursor.MoveToFirst())
                        {
                            result = cursor.GetString(cursor.GetColumnIndex("_display_name"));
                        }
                    }
                    finally{
                        cursor?.Close();
                    }
                }

            }

            if (result == null)
            {
                result = uri.Path;
                int cut = result.LastIndexOf('/');
                if (cut != -1)
                {
                    result = result.Substring(cut + 1);
                }
            }

            return result;
        }

        // Copies the whole file into memory, because the same bytes are needed for hashing now and
        // for storing later.
        private void readStorageFile(Android.Net.Uri fileUri)
        {
            using (var stream = this.ContentResolver.OpenInputStream(fileUri))
            using (var memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                this.xCertObject = memoryStream.ToArray();
                // The 16-byte MD5 is written as two lowercase hex digits per byte, which gives a
                // 32-character alias. The same file always gives the same alias, so importing it
                // again under the default alias replaces the earlier entry.
                byte[] arr = System.Security.Cryptography.MD5.Create().ComputeHash(this.xCertObject);
                System.Text.StringBuilder sBuilder = new System.Text.StringBuilder();
                for (int i = 0; i < arr.Length; i++)
                {
                    sBuilder.Append(arr[i].ToString("x2"));
                }
                this.aliasName = sBuilder.ToString();
            }
        }

        // Returns true only when the certificate opens with the password and the client's key
        // chain exists. When the key chain is null, it returns false without any message.
        private bool StoreCertInKeyChain(byte[] certificate, string password, string alias)
        {
            var hardware = new DroidCompactHardware(this);

            try
            {
                // The certificate object is built only to check that the bytes and password open.
                // It is then discarded, and any failure counts as a wrong password.
                var cert = new X509Certificate2(certificate, password);
            }
            catch
            {
                Toast.MakeText(this, Resource.String.strWrongCertKey, ToastLength.Long).Show();
                return false;
            }

            // hardware, dUtils and dLogger are used only when the client is created here.
            if(KaratCompactClient.Instance == null)
                KaratCompactClient.KaratCompactClientInitial(hardware, new DroidFilePortable(), dUtils, dLogger, new DroidSymmetric(Symmetric.Provider.DES));

            if (KaratCompactClient.Instance.KaratKeyChain != null)
            {
                // Holding SyncRoot keeps the key-chain change and the save together with respect
                // to other code that locks on the same object.
                lock (KaratCompactClient.SyncRoot)
                {
                    // Indexing by alias adds a new entry or overwrites one with the same alias.
                    // The password is stored next to the certificate bytes, which are kept as
                    // Base64 text.
                    KaratCompactClient.Instance.KaratKeyChain[alias] = new KaratCertificate { Alias = alias, Pass = password, CertContent = Convert.ToBase64String(certificate) };
                    KaratCompactClient.Instance.SaveConfiguration();
                }

                Toast.MakeText(this, Resource.String.strAddCertificate, ToastLength.Long).Show();

                return true;
            }

            return false;
        }
    }
}
