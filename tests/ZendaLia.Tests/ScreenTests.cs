// The screens (start, login, connection lists, detail, settings, PIN, import, help) run on the device against the
// server stand-in, as a user runs them.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace ZendaLia.Tests
{
    /// <summary>
    /// Each test drives a DeviceHarness with text commands such as "tap", "type", "dialog", "item",
    /// "back" and "up", each of which returns the screen as text. It then checks that text, the
    /// saved configuration file, or the request lines of a ServerHarness started with options such
    /// as --firms, --user-pin or --admin-pass.
    /// </summary>
    public class ScreenTests
    {
        /// <summary>
        /// Reads the configuration the app saved under files/ZendaLiaConfig.xml in the phone's data
        /// directory, so a test can check what was persisted and not only what the screen shows.
        /// </summary>
        static string Config(DeviceHarness phone) => File.ReadAllText(Path.Combine(phone.DataDir, "files", "ZendaLiaConfig.xml"));

        // First start: past the help dialog to the settings screen, then the configuration server load.
        static string LoadConfiguration(DeviceHarness phone, ServerHarness server, int port = 0)
        {
            // Dismisses the help dialog that a first start shows, so the helper expects a data
            // directory the app has not started in before.
            phone.Run("dialog positive");
            phone.Run("type configHost 127.0.0.1");
            // A port of 0 means the server's own port;
            // SettingsLoadsTheConfigurationListsEditsAndDeletes passes a port with no listener to
            // make the load fail.
            phone.Run("type configPort " + (port == 0 ? server.Port : port));
            // The tap leaves the scheme on plain http, which is what ServerHarness serves unless
            // asked for https, and what the settings screen later shows in its URL.
            phone.Run("tap configHttps");
            // Returns the screen right after the load: the PIN creation screen when the server was
            // started with --user-pin, else the connection list. Callers that expect a failure
            // wait for its message with WaitFor.
            return phone.Run("tap btnConfigLoad");
        }

        /// <summary>
        /// Each call gives a new, unique path. Tests that restart the phone open two DeviceHarness
        /// instances on the same path and delete it themselves at the end.
        /// </summary>
        static string NewDir() => Path.Combine(Path.GetTempPath(), "zendalia-screen-" + Guid.NewGuid().ToString("N"));

        // A configured phone (PIN 1234 when the server demands one) on its connections list.
        static DeviceHarness Configured(ServerHarness server, string dir = null)
        {
            // A null dir is handed to DeviceHarness as it is; only tests that restart the phone
            // pass their own.
            var phone = new DeviceHarness(dir);
            LoadConfiguration(phone, server);
            // Waits up to 3 seconds for the PIN screen. When the server demands no PIN, that
            // screen never comes, the returned screen starts with something else, and the PIN step
            // is skipped.
            if (phone.WaitFor("[PinCreate]", 3000).StartsWith("[PinCreate]"))
            {
                // The same four digits in both fields meet the minimum that --user-pin 4 sets in
                // the tests that use it.
                phone.Run("type passwordOne 1234");
                phone.Run("type passwordTwo 1234");
                phone.Run("tap sPin");
            }
            // The list is given up to 20 seconds to appear after the load, and the assertion fails
            // the calling test when the phone ends up elsewhere.
            Assert.StartsWith("[UserConnectionList]", phone.WaitFor("[UserConnectionList]", 20000));
            return phone;
        }

        // a 16x16 PNG
        const string Logo = "iVBORw0KGgoAAAANSUhEUgAAABAAAAAQCAIAAACQkWg2AAAAF0lEQVR4nGP4z8BAEiJN9aiGUQ1DSgMAkPn/Afnh+ngAAAAASUVORK5CYII=";

        /// <summary>
        /// Sets a public bool field of phone.Device by name through reflection, for example
        /// FingerprintHardware. A name that is not a public field makes GetField return null and
        /// the call throw.
        /// </summary>
        static void SetDevice(DeviceHarness phone, string field, bool value) => phone.Device.GetType().GetField(field).SetValue(phone.Device, value);

        /// <summary>
        /// Two DeviceHarness instances on one data directory act as a first start and then a
        /// restart of the same phone.
        /// </summary>
        [Fact]
        public void StartAsksForTheDemandedPinThenLogsInWithIt()
        {
            using (var server = new ServerHarness(options: "--firms F1=One --user-pin 4"))
            {
                string dir = NewDir();
                using (var phone = new DeviceHarness(dir))
                {
                    // With --user-pin 4, the configuration load leads straight to creating a PIN.
                    Assert.StartsWith("[PinCreate]", LoadConfiguration(phone, server));
                    phone.Run("type passwordOne 12");
                    // Two digits fall below the four that --user-pin 4 demands. The message shows
                    // as soon as the repeat is typed, before any tap on save.
                    Assert.Contains("at least 4 digits", phone.Run("type passwordTwo 12"));
                    phone.Run("type passwordOne 1234");
                    phone.Run("type passwordTwo 1234");
                    Assert.StartsWith("[UserConnectionList]", phone.Run("tap sPin"));
                    // Checks only that a nonempty userPin attribute was saved, not its value.
                    Assert.Matches("userPin=\"[^\"]+\"", Config(phone));
                }
                using (var phone = new DeviceHarness(dir))
                {
                    // The restart opens the login screen at once, without the first-start help.
                    var s = phone.Screen();
                    Assert.StartsWith("[LoginActivity]", s);
                    Assert.DoesNotContain("Before you start", s);
                    // Joining both answers lets the check pass whichever of the two screens
                    // carries the message.
                    Assert.Contains("Wrong PIN.", phone.Run("type loginPin 9999") + phone.Run("tap btnLogin"));
                    phone.Run("type loginPin 1234");
                    Assert.StartsWith("[UserConnectionList]", phone.Run("tap btnLogin"));
                }
                // The shared directory is removed only after both phones are disposed.
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// For ok and cancel, the answer goes to the automatic prompt. For enrolled and hardware,
        /// the prompt is cancelled, the matching device flag is cleared, and the button asks again,
        /// so the app's explanation is expected instead of a prompt.
        /// </summary>
        [Theory]
        [InlineData("ok", "[UserConnectionList]")]
        [InlineData("cancel", "loginError \"\" (gone)")]
        [InlineData("enrolled", "No fingerprint is registered")]
        [InlineData("hardware", "no fingerprint sensor")]
        public void FingerprintLogin(string answer, string expected)
        {
            using (var server = new ServerHarness(options: "--firms F1=One --user-pin 4"))
            {
                string dir = NewDir();
                using (var phone = Configured(server, dir))
                {
                    // Turning on fingerprint login and saving makes the next start open the
                    // biometric prompt by itself.
                    phone.Run("tap btnSettings");
                    phone.Run("tap chkFingerprint");
                    phone.Run("tap btnSaveSettings");
                }
                using (var phone = new DeviceHarness(dir))
                {
                    Assert.Contains("biometric prompt", phone.Screen());
                    if (answer == "ok" || answer == "cancel")
                        phone.Run("finger " + answer);
                    else
                    {
                        // The automatic prompt is cancelled before the flag is cleared, so the
                        // changed flag affects only the tap on btnFingerprint.
                        phone.Run("finger cancel");
                        SetDevice(phone, answer == "enrolled" ? "FingerprintEnrolled" : "FingerprintHardware", false);
                        phone.Run("tap btnFingerprint");
                    }
                    var s = phone.Screen();
                    Assert.Contains(expected, s);
                    // Whatever the answer, no prompt is left open.
                    Assert.DoesNotContain("biometric prompt", s);
                }
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void UserListOpensAConnectionAndTheAdminListAfterTheAdminPassword()
        {
            // --admin-pass sets the password that the admin list asks for.
            using (var server = new ServerHarness(options: "--firms F1=One --admin-pass secret"))
            using (var phone = Configured(server))
            {
                // The configuration server supplies one connection, described as "Karat" plus the
                // server's address.
                Assert.Contains("row 0: TextView userItemDescription \"Karat 127.0.0.1:" + server.Port, phone.Screen());
                phone.Run("tap btnAdminList");
                phone.Run("type etAdminPass guess");
                // A wrong password keeps the user list and only shows a toast.
                Assert.Contains("toast: Wrong administrator password.", phone.Run("dialog positive"));
                phone.Run("tap btnAdminList");
                phone.Run("type etAdminPass secret");
                // The correct password opens the admin list, and back returns to the user list.
                Assert.StartsWith("[WebSettingsLight]", phone.Run("dialog positive"));
                Assert.StartsWith("[UserConnectionList]", phone.Run("back"));
                // Opening the connection loads its page, which the server logs as a GET of
                // /karat/.
                Assert.StartsWith("[MainActivity]", phone.Run("item 0"));
                Assert.Contains("GET /karat/ -> 200", server.Output);
            }
        }

        [Fact]
        public void AdminListTestsTheConnectionOpensKillsAndShowsTheErrorDialog()
        {
            // The probe server is disposed at the end of this statement, so its port stays free
            // with nothing listening. The new connection's main address uses that port.
            int dead;
            using (var probe = new ServerHarness()) dead = probe.Port;
            using (var server = new ServerHarness(options: "--firms F1=One"))
            using (var phone = Configured(server))
            {
                phone.Run("tap btnAdminList");
                // a connection whose main address is down and whose backup answers
                phone.Run("tap fab");
                phone.Run("type etDescription Backup");
                phone.Run("type etHost 127.0.0.1");
                phone.Run("type etPort " + dead);
                phone.Run("type etHostB 127.0.0.1");
                phone.Run("type etPortB " + server.Port);
                // The saved connection appears as row 1, after the configured one, with the
                // @cb_checked image.
                Assert.Contains("row 1: ImageView imgFirmLogo @cb_checked; TextView lblDescription \"Backup\"", phone.Run("tap btnTestSave"));
                // (the row test pings main and backup at once on one DroidUtils, whose ping state is shared: open the one without a backup)
                Assert.StartsWith("[MainActivity]", phone.Run("item 0"));
                var list = phone.Run("back");
                // Opening a connection sets its status image to @user_manage2. After btnKill, the
                // semicolon in the expected text stops @user_manage2 from matching @user_manage.
                Assert.Contains("imgUserStatus @user_manage2", list);
                Assert.Contains("imgUserStatus @user_manage;", phone.Run("tap btnKill 0"));
                // Stopping the server early makes the connection unreachable; the using block
                // still calls Dispose a second time at its end.
                server.Dispose();
                Assert.Contains("is not reachable", phone.Run("item 0"));
                // After the negative button, the unreachable message is expected again, either in
                // the immediate answer or once WaitFor sees it.
                Assert.Contains("is not reachable", phone.Run("dialog negative") + phone.WaitFor("not reachable"));
                phone.Run("dialog positive");
                // The positive button closes the message for good.
                Assert.DoesNotContain("not reachable", phone.Screen());
            }
        }

        [Fact]
        public void DeleteRemovesTheConnectionAndItsMessageCounts()
        {
            using (var server = new ServerHarness(options: "--firms F1=One"))
            {
                string dir = NewDir();
                // The phone is configured and disposed at once, so the state file can be rewritten
                // while no phone is running.
                using (var phone = Configured(server, dir)) { }
                var state = Path.Combine(dir, "files", "ZendaLiaState.xml");
                // two messages of the connection's firm arrived earlier
                File.WriteAllText(state, "<status currentShowingPosition=\"-1\"><notificationsCountList><notificationCount key=\"0_F1_a\" count=\"2\" />"
                    + "<notificationCount key=\"0_F1_b\" count=\"1\" /></notificationsCountList><connectedFirmsInMain /><disconnectedFirms /></status>");
                // On the restart, the list adds the counts 2 and 1 stored under 0_F1_a and 0_F1_b
                // into 3.
                using (var phone = new DeviceHarness(dir))
                {
                    Assert.Contains("TextView userItemCount \"3\"", phone.Screen());
                    Assert.Contains("TextView messagesCount \"3\"", phone.Run("tap btnAdminList"));
                    // btnDel asks for confirmation before anything is removed.
                    Assert.Contains("Remove connection", phone.Run("tap btnDel 0"));
                    Assert.Contains("listview 0 rows", phone.Run("dialog positive"));
                    // Gives the app a second to write the configuration and state files before
                    // they are read.
                    phone.Run("wait 1000");
                    Assert.DoesNotContain("<connection", Config(phone));
                    // The removed connection's counts leave the state file too, and no badge stays
                    // on screen.
                    Assert.DoesNotContain("notificationCount ", File.ReadAllText(state));
                    Assert.DoesNotContain("badge:", phone.Screen());
                }
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void DetailRefusesAnEmptyDescriptionAndSavesATestedConnection()
        {
            using (var server = new ServerHarness(options: "--firms F1=One"))
            using (var phone = Configured(server))
            {
                phone.Run("tap btnAdminList");
                phone.Run("tap btnEdit 0");
                // A description of a single space is refused like an empty one.
                phone.Run("type etDescription \" \"");
                Assert.Contains("Enter a description for the connection.", phone.Run("tap btnTestSave"));
                phone.Run("dialog positive");
                phone.Run("type etDescription Office");
                // Saving first tests the connection, then returns to the admin list showing the
                // new description.
                var list = phone.Run("tap btnTestSave");
                Assert.StartsWith("[WebSettingsLight]", list);
                Assert.Contains("lblDescription \"Office\"", list);
                Assert.Contains("description=\"Office\"", Config(phone));
                // A new detail opened with the floating button and left with up adds no row.
                Assert.StartsWith("[WebSettingsFirmDetail]", phone.Run("tap fab"));
                Assert.Contains("listview 1 rows", phone.Run("up"));
            }
        }

        [Fact]
        public void SettingsLoadsTheConfigurationListsEditsAndDeletes()
        {
            int dead;
            // As in the admin list test, nothing listens on the dead port.
            using (var probe = new ServerHarness()) dead = probe.Port;
            using (var server = new ServerHarness(options: "--firms F1=One"))
            using (var phone = new DeviceHarness())
            {
                LoadConfiguration(phone, server, dead);
                // The failed load's message is waited for, not read from the answer to the tap.
                Assert.Contains("could not be loaded", phone.WaitFor("could not be loaded"));
                phone.Run("dialog positive");
                phone.Run("type configPort " + server.Port);
                // Without --user-pin, the corrected load goes straight to the connection list.
                Assert.StartsWith("[UserConnectionList]", phone.Run("tap btnConfigLoad"));
                var settings = phone.Run("tap btnSettings");
                // The settings list shows the configuration server's base URL, built from the
                // typed host and port plus the /karat/ path.
                Assert.Contains("firmConnectionListURLTextView \"http://127.0.0.1:" + server.Port + "/karat/\"", settings);
                Assert.StartsWith("[WebSettingsFirmDetail]", phone.Run("tap firmconnectionListBtnEdit 0"));
                // Up returns from the detail without a change, yet saving the settings still
                // reports an update.
                phone.Run("up");
                Assert.Contains("toast: Settings updated", phone.Run("tap btnSaveSettings"));
                Assert.Contains("Remove connection \"Karat 127.0.0.1:" + server.Port, phone.Run("tap firmconnectionListBtnDelete 0"));
                Assert.Contains("listview 0 rows", phone.Run("dialog positive"));
                // After the deletion the settings list is empty as well.
                Assert.Contains("settingsList 0 rows", phone.Run("back"));
            }
        }

        [Fact]
        public void PinChangeChecksTheRepeatAndUpCancels()
        {
            using (var server = new ServerHarness(options: "--firms F1=One --user-pin 4"))
            using (var phone = Configured(server))
            {
                // A snapshot of the configuration shows that the cancelled change left it
                // untouched.
                var before = Config(phone);
                Assert.StartsWith("[PinCreate]", phone.Run("tap btnChangePin"));
                phone.Run("type passwordOne 5678");
                Assert.Contains("The PINs do not match.", phone.Run("type passwordTwo 5679"));
                // While the two entries differ, Save PIN stays disabled.
                Assert.Contains("sPin \"Save PIN\" (disabled)", phone.Screen());
                Assert.Contains("[UserConnectionList]", phone.Run("up"));
                Assert.Equal(before, Config(phone));
                phone.Run("tap btnChangePin");
                phone.Run("type passwordOne 5678");
                phone.Run("type passwordTwo 5678");
                Assert.StartsWith("[UserConnectionList]", phone.Run("tap sPin"));
                // The matching pair is saved, so the file now differs from the snapshot.
                Assert.NotEqual(before, Config(phone));
            }
        }

        [Fact]
        public void PasswordModeReturnsTheNewPasswordToThePage()
        {
            using (var server = new ServerHarness(options: "--firms F1=One"))
            using (var phone = Configured(server))
            {
                phone.Run("item 0");
                // The page's bridge call with passwordInvalid opens the password screen, titled
                // with the connection and its user.
                var pin = phone.Run("js OSWrapper runCommandOnWrapper passwordInvalid x");
                Assert.Contains("title \"Password for Karat 127.0.0.1:" + server.Port + "\\user\"", pin);
                Assert.Contains("txtPasswordOne \"", pin);
                phone.Run("type passwordOne abc");
                // In this mode the screen speaks of passwords rather than PINs, and it accepts
                // letters.
                Assert.Contains("The passwords do not match.", phone.Run("type passwordTwo abd"));
                phone.Run("type passwordTwo abc");
                // Saving returns to the page.
                Assert.StartsWith("[MainActivity]", phone.Run("tap sPin"));
                Assert.Contains("userPass=\"crypted:", Config(phone));
                // The password is stored with a "crypted:" prefix, and the second check makes sure
                // something follows that prefix.
                Assert.DoesNotContain("userPass=\"crypted:\"", Config(phone));
            }
        }

        [Fact]
        public void ImportReplacesTheConnectionsAndRefusesAnotherFileType()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zendalia-import-" + Guid.NewGuid().ToString("N"))).FullName;
            // One Firm entry with a backup host and port. Its name, firm name, logo and both
            // addresses are checked after the import.
            File.WriteAllText(Path.Combine(dir, "office.KaratConfig"), "<KaratConfig><ConfigServer><secure>0</secure><host>127.0.0.1</host><port>81</port></ConfigServer>"
                + "<Firm ROWNUM=\"1\"><name>Imported</name><secure>0</secure><host>127.0.0.1</host><port>82</port><hostB>127.0.0.2</hostB><portB>83</portB><firm>F2</firm>"
                + "<usr>anna</usr><defa>1</defa><notify>0</notify><firm_name>Two</firm_name><logo>" + Logo + "</logo><guid>g1</guid></Firm></KaratConfig>");
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "hello");
            using (var phone = new DeviceHarness())
            {
                phone.Run("dialog positive");
                // A .txt file is refused with a message whose OK returns to the settings screen of
                // the unconfigured phone.
                Assert.Contains("Files of type .txt cannot be imported.", phone.Run("open " + Path.Combine(dir, "notes.txt")));
                Assert.StartsWith("[WebSettings]", phone.Run("dialog positive"));
                // A .KaratConfig file first asks for confirmation to restore.
                Assert.Contains("Restore", phone.Run("open " + Path.Combine(dir, "office.KaratConfig")));
                var s = phone.Run("dialog positive");
                Assert.StartsWith("[UserConnectionList]", s);
                // The description comes from the name element and the firm from firm_name.
                Assert.Contains("userItemDescription \"Imported\"; TextView userItemFirm \"Two\"", s);
                // hostB and portB become the connection's backup address.
                Assert.Contains("port=\"82\" hostB=\"127.0.0.2\" portB=\"83\"", Config(phone));
                // The embedded logo is decoded into a bitmap in the admin list.
                Assert.Contains("row 0: ImageView imgFirmLogo bitmap", phone.Run("tap btnAdminList"));
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ImportStoresACertificateAfterAWrongPassword()
        {
            // A self-signed key pair, valid from a day ago to a day ahead, is written as a
            // password-protected PFX file for the phone to import.
            var file = Path.Combine(Path.GetTempPath(), "zendalia-" + Guid.NewGuid().ToString("N") + ".pfx");
            using (var key = RSA.Create(2048))
            {
                var req = new CertificateRequest("CN=anna", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (var cert = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
                    File.WriteAllBytes(file, cert.Export(X509ContentType.Pfx, "secret"));
            }
            using (var phone = new DeviceHarness())
            {
                phone.Run("dialog positive");
                // The first round types a wrong password and the second the right one; both start
                // by opening the file.
                for (int i = 0; i < 2; i++)
                {
                    Assert.Contains("Import the certificate from " + Path.GetFileName(file), phone.Run("open " + file));
                    phone.Run("dialog positive");
                    phone.Run("type etCertPass " + (i == 0 ? "wrong" : "secret"));
                    var s = phone.Run("dialog positive");
                    Assert.Contains(i == 0 ? "toast: Wrong certificate password." : "toast: Certificate added.", s);
                    // After the failed attempt, back leaves the screen so that the second round
                    // opens the file anew.
                    if (i == 0) phone.Run("back");
                }
                // The successful import leaves a certAlias element in the configuration.
                Assert.Contains("<certAlias alias=", Config(phone));
            }
            File.Delete(file);
        }

        [Fact]
        public void HelpPageLoadsFromTheAssets()
        {
            using (var phone = new DeviceHarness())
            {
                phone.Run("dialog positive");
                var s = phone.Run("tap btnHelp");
                Assert.StartsWith("[HelpWebActivity]", s);
                // The help page is loaded from the app's bundled help.html asset.
                Assert.Contains("WebView helpWeb page file:///android_asset/help.html \"ZendaLia help\"", s);
                // Up returns to the settings screen of the unconfigured phone.
                Assert.StartsWith("[WebSettings]", phone.Run("up"));
            }
        }
    }
}
