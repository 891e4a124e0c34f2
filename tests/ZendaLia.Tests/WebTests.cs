/*
 * Tests a connection's web page by driving a simulated phone (DeviceHarness) through text commands
 * against local ServerHarness instances, checking screen text, files in the temp folder and server
 * output. Boot must run first in most tests: it writes a .KaratConfig, lets a throwaway device
 * import it, then starts the phone that the tests use on the same folder. Open taps a connection
 * row and returns the page's AppId. Do and Wait share the seen buffer, so text shown by a command
 * can still satisfy a later Wait.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace ZendaLia.Tests
{
	// A connection's web page, on the console phone against the server stand-in.
	public sealed class WebTests : IDisposable
	{
		/// <summary>
		/// Each test instance gets its own folder, because xUnit builds a new instance per test.
		/// The "N" format gives 32 hex digits without hyphens. Dispose deletes the folder.
		/// </summary>
		readonly string dir = Path.Combine(Path.GetTempPath(), "zendalia-web-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Stays null until Boot, or until the keychain test creates it directly, hence the
		/// null-conditional in Dispose.
		/// </summary>
		DeviceHarness phone;
		/// <summary>
		/// Collects output from Do and from Wait's polling until a Wait succeeds and clears it.
		/// </summary>
		string seen = "";

		public void Dispose()
		{
			phone?.Dispose();
			// Only an IOException is swallowed, so a file left locked does not fail the test; any
			// other exception still propagates.
			try { Directory.Delete(dir, true); } catch (IOException) { }
		}

		// The user opens a .KaratConfig with these connections (all firm F1) and starts the app again: the connection list.
		void Boot(params (string Name, ServerHarness Server)[] connections)
		{
			// The importing device is disposed before the phone starts, so the phone reads only
			// what the import saved to the shared folder.
			using (var first = new DeviceHarness(dir))
			{
				first.Run("dialog positive");
				string file = Path.Combine(dir, "web.KaratConfig");
				// The secure flag comes from the server URL: an https server gives 1, otherwise 0.
				// ROWNUM counts from 1, while Open counts list rows from 0; with two connections,
				// ROWNUM 1 and 2 become rows 0 and 1.
				File.WriteAllText(file, "<Config><ConfigServer><secure>0</secure><host>127.0.0.1</host><port>1</port></ConfigServer>" + string.Concat(connections.Select((c, i) =>
					$"<Firm ROWNUM=\"{i + 1}\"><name>{c.Name}</name><secure>{(c.Server.Url.StartsWith("https") ? 1 : 0)}</secure><host>127.0.0.1</host><port>{c.Server.Port}</port>"
					+ "<firm>F1</firm><usr>user</usr><firm_name>Firm One</firm_name></Firm>")) + "</Config>");
				first.Run("open " + file);
				first.Run("dialog positive");
			}
			// A new harness on the same folder stands for starting the app again.
			phone = new DeviceHarness(dir);
			At("UserConnectionList");
		}

		string Do(string command) { var s = phone.Run(command); seen += s; return s; }

		// The screen once the activity is on top.
		string At(string activity)
		{
			var s = phone.WaitFor("[" + activity + "]");
			// WaitFor only waits; this also requires the activity tag to lead the screen, not
			// merely appear somewhere in it.
			Assert.StartsWith("[" + activity + "]", s);
			return s;
		}

		// Everything the phone showed since the last Do, once it shows the text.
		string Wait(string text, int ms = 10000)
		{
			var end = DateTime.UtcNow.AddMilliseconds(ms);
			// Polls every 100 ms, so the default 10000 ms allows about 100 polls. On timeout the
			// Assert.Contains below fails and shows everything collected.
			while (!seen.Contains(text) && DateTime.UtcNow < end) { seen += phone.Screen(); Thread.Sleep(100); }
			Assert.Contains(text, seen);
			var s = seen;
			seen = "";
			return s;
		}

		// Opens connection row n of the user list and waits for its page.
		string Open(int n, bool sslDialog = false)
		{
			Do("item " + n);
			// With an https server, the untrusted-certificate error must appear and be accepted
			// before the page can load.
			if (sslDialog) Assert.Contains("certificate is issued by an untrusted authority", Wait("dialog \"Error\""));
			if (sslDialog) Do("dialog positive");
			var s = Wait("Karat AppId");
			// Takes the hex digits after "AppId: "; if nothing matches, the group value is an
			// empty string.
			return Regex.Match(s, "AppId: ([0-9a-f]+)").Groups[1].Value;
		}

		static ServerHarness Http() => new ServerHarness(options: "--firms F1=Firm");

		/// <summary>
		/// Self-signed RSA 2048 certificate whose validity starts one day back, so it is already
		/// valid at the current clock, and ends nine days ahead.
		/// </summary>
		static X509Certificate2 Cert(string name) =>
			new CertificateRequest("CN=" + name, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(9));

		string Downloaded(string name) => Path.Combine(dir, "external", "files", "Download", name);

		[Fact]
		public void PageOpensMarksConnectedBackReturnsAndKillEndsIt()
		{
			using (var srv = Http())
			{
				Boot(("Web", srv));
				var id = Open(0);
				Assert.Contains("WebViewKarat page " + srv.Url + "/", phone.Screen());
				Do("js OSWrapper runCommandOnWrapper appId " + id);
				Do("js OSWrapper runCommandOnWrapper appId " + id); // the page names its session twice: kept once
				Assert.StartsWith("[UserConnectionList]", Do("back"));
				// @user_manage2 is the connected mark set on the row after the page opened.
				Assert.Contains("imgUserStatus @user_manage2", Do("tap btnAdminList"));
				Do("tap btnKill");
				var s = phone.WaitFor("imgUserStatus @user_manage;");
				Assert.StartsWith("[WebSettingsLight]", s);
				Assert.Contains("imgUserStatus @user_manage;", s);
				Assert.DoesNotContain("MainActivity", s);
				// Waits up to 50 × 100 ms for the logoff request to show in the server log.
				for (int i = 0; i < 50 && !srv.Output.Contains("logof/" + id); i++) Thread.Sleep(100);
				// Assert.Single proves logoff was sent exactly once, even though the page reported
				// its session twice.
				Assert.Single(Regex.Matches(srv.Output, "GET /logof/" + id + " -> 200 Terminated: session " + id + " ended"));
			}
		}

		[Fact]
		public void SslDialogRefusedLeavesAcceptedLoadsAndIsRemembered()
		{
			using (var srv = new ServerHarness(https: true, options: "--firms F1=Firm"))
			{
				Boot(("Sec", srv), ("Sec2", srv));
				Do("item 0");
				Assert.Contains("untrusted authority", Wait("dialog \"Error\""));
				// Refusing the dialog returns to the list without reaching MainActivity.
				Do("dialog negative");
				At("UserConnectionList");
				Assert.DoesNotContain("MainActivity", phone.Screen());
				// The refusal is not remembered, so the dialog appears again and is accepted this
				// time.
				Open(0, sslDialog: true);
				Do("back");
				// Sec2 points at the same server, so no dialog shows here: the earlier acceptance
				// carries over to it.
				Open(1);
				Assert.DoesNotContain("dialog", phone.Screen());
			}
		}

		[Fact]
		public void ClientCertificateFromAppKeychain()
		{
			// Created up front because the pfx and config files are written before any device
			// exists.
			Directory.CreateDirectory(dir);
			string pfx = Path.Combine(dir, "tester.pfx"), cfg = Path.Combine(dir, "config.xml");
			using (var web = new ServerHarness(https: true, options: "--firms F1=Firm --client-cert"))
			{
				File.WriteAllBytes(pfx, Cert("Tester").Export(X509ContentType.Pfx, "pw"));
				// Served by the second ServerHarness via --config. Its certsAlias "mycert" matches
				// the name typed when the pfx is imported below.
				File.WriteAllText(cfg, $"<configuration><connection index=\"0\" description=\"App\" certsAlias=\"mycert\" https=\"true\" host=\"127.0.0.1\" port=\"{web.Port}\" appName=\"karat\" firmName=\"Firm\" userName=\"user\" userPass=\"\"><firmList><firm name=\"Firm\" logo=\"\" id=\"F1\"/></firmList></connection></configuration>");
				using (var config = new ServerHarness(options: "--config " + cfg))
				{
					phone = new DeviceHarness(dir);
					Do("dialog positive");
					Do("type configHost 127.0.0.1");
					Do("type configPort " + config.Port);
					Do("tap configHttps");
					Do("tap btnConfigLoad");
					// Importing the pfx asks for an alias and for the "pw" password the export
					// used.
					Do("open " + pfx);
					Do("dialog positive");
					Do("type etCertName mycert");
					Do("type etCertPass pw");
					Assert.Contains("Certificate added", Do("dialog positive"));
					At("UserConnectionList");
					Open(0, sslDialog: true);
					Assert.Contains("Client certificate: CN=Tester", phone.Screen());
				}
			}
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void ClientCertificateFromSystemKeyChain(bool select)
		{
			using (var srv = new ServerHarness(https: true, options: "--firms F1=Firm --client-cert"))
			{
				Boot(("Sec", srv));
				var device = phone.Device;
				((IDictionary)device.GetType().GetField("InstalledCertificates").GetValue(device))["sys"] = Cert("Installed");
				Do("item 0");
				Wait("dialog \"Error\"");
				Do("dialog positive");
				Assert.Contains("(*) sys", Wait("dialog \"Choose certificate\""));
				Do(select ? "dialog positive" : "dialog negative");
				// Without a chosen certificate the https server refuses with its
				// client-certificate message.
				Wait(select ? "Client certificate: CN=Installed" : "a client certificate is required");
				// Only a chosen certificate is saved to the connection's config, under its alias.
				if (select) Assert.Contains("certsAlias=\"sys\"", File.ReadAllText(Path.Combine(dir, "files", "ZendaLiaConfig.xml")));
			}
		}

		[Fact]
		public void JsBridgeCommandsAndPageCalls()
		{
			using (var srv = Http())
			{
				Boot(("Web", srv));
				var id = Open(0);
				Assert.DoesNotContain("error", Do("js OSWrapper runCommandOnWrapper nothing x"));
				Wait("runCommandOnJs(\"RestartScheduled\", \"404|terminated\");"); // the server does not know the page's session yet
				Do("js OSWrapper runCommandOnWrapper appId " + id);
				Wait("\"appId\": \"" + id + "\"");
				Assert.Contains("script: runCommandOnJs(\"StillAlive\", {", phone.Screen());
				// passwordInvalid opens PIN creation titled with the connection name and user.
				Assert.StartsWith("[PinCreate] title \"Password for Web\\user\"", Do("js OSWrapper runCommandOnWrapper passwordInvalid x"));
				Do("type passwordOne secret1");
				Do("type passwordTwo secret1");
				Do("tap sPin");
				At("MainActivity");
				// Polls for a second successful GET of the root page after the PIN is set.
				for (int i = 0; i < 50 && Regex.Matches(srv.Output, "GET / -> 200").Count < 2; i++) Thread.Sleep(100);
				Assert.Equal(2, Regex.Matches(srv.Output, "GET / -> 200").Count); // the page is loaded again
				// Arms the keyboard scanner for the DRV reader, so the typed keys 42 come back as
				// a scan result marked hwKeyBoard.
				Do("js OSWrapper runCommandOnWrapper scanner DRV|100");
				Do("keys 42");
				Wait("runCommandOnJs(\"hardwareBarReaderResult\", \"DRV|42|hwKeyBoard\");");
				Assert.DoesNotContain("log: E/", seen);
			}
		}

		[Fact]
		public void DownloadsFromPageLinkAndBlobWithInvalidUrlDialog()
		{
			using (var srv = Http())
			{
				Boot(("Web", srv));
				Open(0);
				Do("tap report.pdf");
				// Polls up to 5 s for the downloaded file.
				for (int i = 0; i < 50 && !File.Exists(Downloaded("report.pdf")); i++) Thread.Sleep(100);
				Assert.StartsWith("report.pdf: a file from the Karat server", File.ReadAllText(Downloaded("report.pdf")));
				// the file cannot be written (a folder of that name): the app goes on
				File.Delete(Downloaded("report.pdf"));
				Directory.CreateDirectory(Downloaded("report.pdf"));
				Do("tap report.pdf");
				Do("wait 1000");
				// The crash check reads the logcat file the harness writes into the folder.
				Assert.DoesNotContain("E/AndroidRuntime", File.ReadAllText(Path.Combine(dir, "logcat.txt")));
				// A URL containing a space is rejected with a dialog instead of a download.
				Assert.Contains("dialog \"Download failed\": Invalid download address [ht tp://bad] [negative: OK]", Do("js OSWrapper runCommandOnWrapper download \"ht tp://bad\""));
				Do("dialog negative");
				Do("js OSWrapper runCommandOnWrapper download files/data.txt");
				var s = Wait("other app:");
				Assert.Contains("toast: Download complete", s);
				Assert.Contains("act=android.intent.action.VIEW dat=content://ZendaLia.Droid.fileprovider/root" + Downloaded("data.txt") + " typ=text/plain", s);
				// A data URL is saved as blob.plain, the extension taken from the text/plain
				// subtype, then handed to a viewer.
				Do("js OSWrapper runCommandOnWrapper getBlobData data:text/plain;base64,SGVsbG8=");
				Assert.Contains("dat=content://ZendaLia.Droid.fileprovider/root" + Downloaded("blob.plain"), Wait("other app:"));
				Assert.Equal("Hello", File.ReadAllText(Downloaded("blob.plain")));
			}
		}

		/// <summary>
		/// send saves into a Karat subfolder of Download; sendByEmail saves directly into Download
		/// and targets the email package.
		/// </summary>
		[Theory]
		[InlineData("send", "Karat/data.txt", "act=android.intent.action.SEND typ=text/plain", "android.intent.extra.STREAM=content://")]
		[InlineData("sendByEmail", "data.txt", "act=android.intent.action.SEND typ=text/plain pkg=com.android.email", "android.intent.extra.STREAM=content://")]
		public void DownloadHandsTheFileToOtherApps(string command, string file, string intent, string content)
		{
			using (var srv = Http())
			{
				Boot(("Web", srv));
				Open(0);
				Do("js OSWrapper runCommandOnWrapper " + command + " files/" + Path.GetFileName(file));
				var s = Wait("other app:");
				Assert.Contains(intent, s);
				Assert.Contains(content, s);
				Assert.True(File.Exists(Downloaded(file)));
			}
		}

		// The editor returns the file: unchanged (checksum) the page hears nothing, changed it hears "fileEdited".
		[Fact]
		public void EditedFileComesBackToThePage()
		{
			using (var srv = Http())
			{
				Boot(("Web", srv));
				Open(0);
				Do("js OSWrapper runCommandOnWrapper edit files/note.txt");
				Assert.Contains("act=android.intent.action.EDIT dat=content://", Wait("other app:"));
				Assert.DoesNotContain("fileEdited", Do("return ok"));
				Do("js OSWrapper runCommandOnWrapper edit files/note.txt");
				Wait("other app:");
				// Appending text changes the checksum, so this return counts as an edit.
				File.AppendAllText(Downloaded("note.txt"), "changed");
				Do("return ok");
				Wait("script: runCommandOnJs(\"fileEdited\", \"note.txt\");");
			}
		}

		[Fact]
		public void PrintWritesThePageAndTellsThePage()
		{
			using (var srv = Http())
			{
				Boot(("Web", srv));
				var id = Open(0);
				Do("js OSWrapper runCommandOnWrapper print x");
				Wait("script: runCommandOnJs(\"PrintJobDone\", null);");
				// The first print job writes Document-1.txt, holding the page text with its AppId.
				Assert.Contains("AppId: " + id, File.ReadAllText(Path.Combine(dir, "print", "Document-1.txt")));
			}
		}

		[Fact]
		public void HardwareScannersReachThePageAndBeep()
		{
			using (var srv = Http())
			{
				Boot(("Web", srv));
				Open(0);
				// Five vendor broadcast formats, each with its own extras. A | in the Zebra data
				// arrives as ~, since | separates the fields of the result.
				Do("broadcast com.symbol.datawedge.karat com.symbol.datawedge.data_string=A|B com.symbol.datawedge.label_type=EAN13");
				Do("broadcast com.honeywell.sample.action.BARCODE_DATA data=H1 charset=UTF8");
				Do("broadcast com.android.serial.BARCODEPORT_RECEIVEDDATA_ACTION DATA=ALPS1");
				Do("broadcast device.scanner.EVENT EXTRA_EVENT_DECODE_VALUE:bytes=PM1 EXTRA_EVENT_SYMBOL_NAME=QR");
				Do("broadcast com.android.server.scannerservice.broadcast scannerdata=SUP1 codetype=EAN");
				Do("broadcast device.scanner.EVENT"); // no data: an empty code, no crash
				// No Wait has run since these commands, so their output is in seen, joined with
				// the current screen.
				var s = seen + phone.Screen();
				foreach (var code in new[] { "EAN13|A~B", "UTF8|H1", "unknown|ALPS1", "QR|PM1", "EAN|SUP1" })
					Assert.Contains("runCommandOnJs(\"hardwareBarReaderResult\", \"" + code + "|hwScanner\");", s);
				// Six broadcasts, the empty one included, give six beeps.
				Assert.Contains("sounds played: 6", s);
				Assert.DoesNotContain("log: E/", seen);
				// Keys typed before the scanner is armed never reach the page.
				Do("keys 777");
				Do("js OSWrapper runCommandOnWrapper scanner DRV|2500");
				Do("keys 4567");
				// Straight after typing, the code is not yet on screen; it arrives later through
				// Wait.
				Assert.DoesNotContain("|4567|", phone.Screen());
				Assert.DoesNotContain("|777|", Wait("\"DRV|4567|hwKeyBoard\""));
			}
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void CameraScanWithTorchAndBackCancel(bool torch)
		{
			using (var srv = Http())
			{
				Boot(("Web", srv));
				if (!torch)
				{
					// Unticking chkFlash in settings makes the camera scan run without the torch.
					Do("tap btnSettings");
					Do("tap chkFlash");
					Do("tap btnSaveSettings");
					Do("back");
				}
				Open(0);
				var s = Do("js OSWrapper runCommandOnWrapper scan x");
				Assert.StartsWith("[QrActivity]", s);
				// The newline ensures no torch suffix follows "scanning".
				Assert.Contains(torch ? "camera: scanning (torch on)" : "camera: scanning\n", s);
				Do("back");
				// Pressing back cancels the scan, and the page gets no scanResult.
				Assert.DoesNotContain("scanResult", At("MainActivity") + seen);
				Do("js OSWrapper runCommandOnWrapper scan x");
				// Simulates the camera reading a code, which returns to the page as scanResult.
				Do("camera QR-TEXT");
				Assert.Contains("script: runCommandOnJs(\"scanResult\", \"QR-TEXT\");", At("MainActivity"));
			}
		}
	}
}
