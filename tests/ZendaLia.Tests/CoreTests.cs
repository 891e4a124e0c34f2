/*
 * Tests the KaratCompactClient singleton against real configuration and state XML files in a fresh
 * temp folder. Each test writes the files it needs, then calls Init, which points the Platform
 * double at that folder and rebuilds the singleton from disk. Save methods write back to the same
 * folder, so a later Init() with no arguments reloads whatever was saved. Describe flattens every
 * connection and certificate into text, so one string comparison checks a whole load or round
 * trip. The Platform double records ERROR log lines and throws on any platform call the core is
 * not expected to make.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace ZendaLia.Tests
{
	// The core calls through KaratCompactClient (a process-wide singleton) on real files in a temp folder.
	[Collection("KaratCompactClient")]
	public class CoreTests : IDisposable
	{
		/// <summary>
		/// Two connections: index 1 carries isDefault and also matches defaultPosition 1, so both
		/// point at Branch. Its certsAlias names the certAlias element at the end, and its userPass
		/// is the bare crypted prefix with no cipher after it.
		/// </summary>
		const string Config = @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration hardware=""HW-1"" locale=""EN-us"" defaultPosition=""1"" configurl=""cfg.example"" configport=""443"" userPin=""1234"" isBeepOn=""False"">
 <connection index=""0"" description=""Main"" serverID=""srv-1"" https=""true"" host=""erp.example"" port=""443"" hostB=""erp2.example"" portB=""8443"" appName=""karat"" firmName=""ACME"" userName=""jdoe"" userPass=""secret1"" notify=""true"" asnet=""3.1.0.0"" appID=""app-7!app-8"">
  <firmList><firm name=""ACME"" logo="""" id=""F001"" /><firm name=""ACME Sub"" logo=""iVBO"" id=""F002"" /></firmList>
 </connection>
 <connection index=""1"" description=""Branch"" certsAlias=""bc"" https=""false"" host=""branch.example"" port=""8080"" appName=""karat"" firmName=""BETA"" userName=""u2"" userPass=""crypted:"" isDefault=""true"" asnet="""">
  <firmList><firm name=""BETA"" logo="""" id=""F100"" /></firmList>
 </connection>
 <certAlias alias=""bc"" pwd=""certpass""><![CDATA[MIIJqQ==]]></certAlias>
</configuration>";

		// In the order SaveCurrentState writes it: connected firms before disconnected ones.
		const string State = @"<status fcmtoken=""tok"" currentShowingPosition=""0"" undefinedDefPosition=""false"" netType=""1"" isScreenLocked=""false"">
 <notificationsCountList><notificationCount key=""0_F001_m1"" count=""2"" /><notificationCount key=""0_F002_m7"" count=""3"" /><notificationCount key=""1_F100_m9"" count=""1"" /></notificationsCountList>
 <connectedFirmsInMain><connectedFirm key=""Main"" appId=""app-8"" firmId=""F001"" p=""secret1"" u=""jdoe"" cdx=""0"" vs=""Visible"" ws=""Resumed"" doNotify=""true"" /></connectedFirmsInMain>
 <disconnectedFirms><disconnectedFirm index=""1"" disTime=""04.08.2018 10:23:31"" /></disconnectedFirms>
</status>";

		/// <summary>
		/// DES instance shared with the core, so tests can build expected ciphers with Sym.Crypto
		/// and read them back with Sym.Decode.
		/// </summary>
		static readonly Symmetric Sym = new Symmetric(Symmetric.Provider.DES);
		/// <summary>
		/// xUnit builds a new class instance for every test, so each test gets its own folder;
		/// Dispose removes it with everything the core wrote into it.
		/// </summary>
		readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zl-core-" + Guid.NewGuid())).FullName;
		readonly Platform platform = new Platform();

		string ConfigPath => Path.Combine(dir, "ZendaLiaConfig.xml");
		string StatePath => Path.Combine(dir, "ZendaLiaState.xml");

		public void Dispose() => Directory.Delete(dir, true);

		/// <summary>
		/// A null argument leaves any file already in the folder as it is, which is how the
		/// round-trip tests reload what the core saved.
		/// </summary>
		KaratCompactClient Init(string config = null, string state = null)
		{
			if (config != null) File.WriteAllText(ConfigPath, config);
			if (state != null) File.WriteAllText(StatePath, state);
			platform.Dir = dir;
			KaratCompactClient.KaratCompactClientInitial(platform, platform, platform, platform, Sym);
			return KaratCompactClient.Instance;
		}

		/// <summary>
		/// One line per connection, pipe-separated, with its firm list as name=id/logo; then one
		/// line per keychain certificate. A field that is lost or altered on save or import changes
		/// this string.
		/// </summary>
		static string Describe(KaratCompactClient k) => string.Join("\n", k.FirmConnectionsList.Select(f =>
			$"{f.Index}|{f.Description}|{f.IsHttps}|{f.HostAddress}:{f.HostPort}|{f.HostAddressBackup}:{f.HostPortBackup}|{f.ApplicationName}|{f.FirmName}|{f.UserName}|{f.UserPass}|{f.IsDefault}|{f.DoNotify}|{f.ASNETServerVersion}|{f.ApplicationID}|"
			+ string.Join(",", f.FirmList.Values.Select(l => l.FirmName + "=" + l.FirmID + "/" + l.FirmLogo)))
			.Concat(k.KaratKeyChain.Values.Select(c => $"{c.Alias}|{c.Pass}|{c.CertContent}")));

		[Fact]
		public void LoadConfigurationAndState()
		{
			var k = Init(Config, State);
			Assert.Empty(platform.Errors);
			// Branch shows a password decoded to empty from the bare prefix, ':0' because it has
			// no backup host, and DoNotify False because it has no notify attribute.
			Assert.Equal("0|Main|True|erp.example:443|erp2.example:8443|karat|ACME|jdoe|secret1|False|True|3.1.0.0|app-7!app-8|ACME=F001/,ACME Sub=F002/iVBO\n"
				+ "1|Branch|False|branch.example:8080|:0|karat|BETA|u2||True|False|||BETA=F100/\nbc|certpass|MIIJqQ==", Describe(k));
			// The locale is lowercased, and the hardware id comes from the config file instead of
			// the platform's GetDeviceID; the phone number does come from the platform.
			Assert.Equal(("Branch", "en-us", false, "HW-1", "+100"), (k.DefaultFirmConnection.Description, k.StrLocale, k.IsBeepOn, k.HardwareID, k.PhoneNumber1));
			// netType 1 in the state file maps to WiFi; the three notificationCount entries all
			// load.
			Assert.Equal(("tok", 0, NetworkType.WiFi, 3), (k.FcmToken, k.CurrentShowingPosition, k.NetType, k.NotificationsCount.Count));
			// Connection 0's FirmID comes from the firmId of its connectedFirm entry in the state
			// file.
			Assert.Equal("F001", k.FirmConnectionsList[0].FirmID);
			Assert.Equal("app-8", k.ConnectedFirmsInMain["Main"].AliveRequest.applicationID);
			Assert.Equal(new DateTime(2018, 8, 4, 10, 23, 31), k.FirmConnectionsList[1].DisconnectTime);
		}

		[Fact]
		public void ReloadStateOnlyMergesCountsAndMarksConnected()
		{
			// Without a state file nothing is connected.
			var k = Init(Config);
			Assert.True(k.ConnectedFirmsInMain.Count == 0 && !k.FirmConnectionsList[0].IsConnected);
			k.NotificationsCount["9_X_1"] = 5;
			File.WriteAllText(StatePath, State);
			KaratCompactClient.KaratCompactClientReadStateOnly();
			// The reload merges rather than replaces: the three loaded counts (2 + 3 + 1) plus the
			// injected 5 give 4 entries summing to 11, and the stored password reaches the
			// notification request.
			Assert.Equal((4, 11, "secret1"), (k.NotificationsCount.Count, k.NotificationsCount.Values.Sum(), k.ConnectedFirmsInMain["Main"].NotificationRequest.password));
			Assert.True(k.FirmConnectionsList[0].IsConnected);
			Assert.Equal(new DateTime(2018, 8, 4, 10, 23, 31), k.FirmConnectionsList[1].DisconnectTime);
		}

		[Fact]
		public void SaveConfigurationAndLoadItAgain()
		{
			var k = Init(Config);
			k.FirmConnectionsList[1].UserPass = "p@ss";
			k.KaratKeyChain["c2"] = new KaratCertificate { Alias = "c2", Pass = "cp2", CertContent = "QUJD" };
			(k.DefaultConfigFirmAdminPass, k.DefaultConfigFirmAppName, k.DefaultConfigFirmOauth) = ("adm1", "erp", true);
			k.SaveConfiguration();
			string xml = File.ReadAllText(ConfigPath);
			// Plain passwords for connections, certificates and the admin must not appear in the
			// saved file.
			Assert.DoesNotContain("secret1", xml);
			Assert.DoesNotContain("cp2", xml);
			Assert.DoesNotContain("adm1", xml);
			// Certificate passwords are written as the crypted: prefix followed by the Sym cipher.
			Assert.Contains("pwd=\"crypted:" + Sym.Crypto("cp2") + "\"", xml);
			string before = Describe(k);
			// Re-initializing replaces the singleton, so the reload is checked on a new object
			// read only from disk.
			var r = Init();
			Assert.NotSame(k, r);
			Assert.Equal(before, Describe(r));
			Assert.Contains("|p@ss|", before);
			Assert.Equal(("Branch", "1234", "cfg.example", 443), (r.DefaultFirmConnection.Description, r.UserPin, r.DefaultConfigFirmUrl, r.DefaultConfigFirmPort));
			Assert.Equal(("adm1", "erp", true), (r.DefaultConfigFirmAdminPass, r.DefaultConfigFirmAppName, r.DefaultConfigFirmOauth));
		}

		[Fact]
		public void SaveCurrentStateWritesTheStateFile()
		{
			// No state file is written here, so the saved fcmtoken can only come from the
			// platform's GetSavedFcmToken.
			var k = Init(Config);
			k.NotificationsCount["0_F001_a"] = 4;
			k.ConnectedFirmsInMain["Main"] = new FirmRequest
			{
				NotificationRequest = new NotificationRequestItemFirm { firmName = "F001", password = "pw", userId = "jdoe", firmIndex = 0, doNotify = "True" },
				AliveRequest = new AliveRequestItemFirm { applicationID = "app-8", firmName = "F001", firmIndex = 0, webviewstate = "Visible", windowstate = "Resumed" }
			};
			k.FirmConnectionsList[1].DisconnectTime = new DateTime(2020, 1, 2, 3, 4, 5);
			k.SaveCurrentState();
			var s = XElement.Load(StatePath);
			var cf = s.Element("connectedFirmsInMain").Element("connectedFirm");
			// doNotify True is written lowercased, and the password goes out crypted.
			Assert.Equal(("saved-tok", "4", "app-8", "crypted:" + Sym.Crypto("pw"), "true"), ((string)s.Attribute("fcmtoken"),
				(string)s.Element("notificationsCountList").Element("notificationCount").Attribute("count"),
				(string)cf.Attribute("appId"), (string)cf.Attribute("p"), (string)cf.Attribute("doNotify")));
			// Disconnect times are written day first, as dd.MM.yyyy HH:mm:ss.
			Assert.Equal("02.01.2020 03:04:05", (string)s.Element("disconnectedFirms").Element("disconnectedFirm").Attribute("disTime"));
		}

		[Fact]
		public void ImportEncryptedConfiguration()
		{
			var k = Init(Config);
			string xml = $@"<configuration locale="""" defaultPosition=""0"" configappname=""erp"" userPin=""9""><!-- from server -->
 <connection index=""0"" description=""Imported"" https=""true"" host=""h.example"" port=""5443"" appName=""karat"" firmName=""X"" userPass=""crypted:{Sym.Crypto("imp")}"" appID=""a1"">
  <firmList><firm name=""X"" logo="""" id=""FX"" /></firmList>
 </connection>
 <certAlias alias=""ignored"" pwd=""""><![CDATA[QQ==]]></certAlias>
</configuration>";
			string cipher = KaratCrypt.EncryptStringToBase64(Sym, xml, k.HardwareID, Encoding.UTF8);
			k.SaveStringXmlAsConfiguration(Sym, cipher, k.HardwareID);
			// The imported connections replace the old ones, while the existing keychain stays and
			// the imported certAlias is not added.
			Assert.Equal("0|Imported|True|h.example:5443|:0|karat|X||imp|False|False||a1|X=FX/\nbc|certpass|MIIJqQ==", Describe(k));
			// configappname is taken from the import, but the empty locale and the imported
			// userPin do not replace the current values.
			Assert.Equal(("erp", "1234", "en-us"), (k.DefaultConfigFirmAppName, k.UserPin, k.StrLocale));
			// The import is also persisted: a fresh load from disk describes the same client.
			Assert.Equal(Describe(k), Describe(Init()));
		}

		[Fact]
		public void ConfigurationXmlString()
		{
			var k = Init(Config, State);
			string x = k.GetConfigurationXmlString();
			Assert.StartsWith("<configuration ", x);
			var e = XElement.Parse(x);
			Assert.Equal(("tok", "karat", "HW-1"), ((string)e.Attribute("fcmtoken"), (string)e.Attribute("configappname"), (string)e.Attribute("hardware")));
			// appID attributes are left out of the exported connections.
			Assert.All(e.Elements("connection"), c => Assert.Null(c.Attribute("appID")));
			// Substring(8) strips the eight-character crypted: prefix before decoding.
			Assert.Equal("secret1", Sym.Decode(((string)e.Element("connection").Attribute("userPass")).Substring(8)));
		}

		[Fact]
		public void DistinctMessageCountSumsTheStateCounts()
		{
			var k = Init(Config, State);
			// Counts are read from the state file at call time: 2 + 3 + 1 gives 6, and deleting
			// the file drops the result to 0.
			Assert.Equal(6, k.GetMessagesCountDistinct());
			File.Delete(StatePath);
			Assert.Equal(0, k.GetMessagesCountDistinct());
			Assert.True(k.WebConfigNeeded);
		}

		/// <summary>
		/// The cases expect this rule: a parsable non-negative position clears isDefault on every
		/// other connection, and the connection at that position becomes the default only if it was
		/// flagged itself. Position 2 points at the unflagged C, giving no default and no flags
		/// left. A negative or unparsable position picks nothing and leaves the flags alone.
		/// </summary>
		[Theory]
		[InlineData("1", "B", "B", "B")]
		[InlineData("1", "AB", "B", "B")]
		[InlineData("2", "B", null, "")]
		[InlineData("-1", "B", null, "B")]
		[InlineData("x", "AB", null, "AB")]
		public void DefaultConnectionSelection(string position, string flagged, string expected, string flaggedAfter)
		{
			// Builds connections A, B and C, setting isDefault on those whose letters appear in
			// flagged.
			string conns = string.Concat("ABC".Select(c => $"<connection description=\"{c}\" isDefault=\"{(flagged.Contains(c) ? "true" : "false")}\"><firmList/></connection>"));
			var k = Init($"<configuration defaultPosition=\"{position}\">{conns}</configuration>");
			Assert.Equal(expected, k.DefaultFirmConnection?.Description);
			Assert.Equal(flaggedAfter, string.Concat(k.FirmConnectionsList.Where(f => f.IsDefault).Select(f => f.Description)));
		}

		[Theory]
		[InlineData("plain", "plain")]
		[InlineData("crypted:", "")]
		[InlineData("crypted:{s3}", "s3")]
		public void CryptedPasswordsAreDecodedOnRead(string stored, string expected)
		{
			// The same stored value goes into both a connection userPass and a certificate pwd, so
			// one case checks both readers.
			string v = stored.Replace("{s3}", Sym.Crypto("s3"));
			var k = Init($"<configuration><connection description=\"A\" userPass=\"{v}\"><firmList/></connection><certAlias alias=\"c\" pwd=\"{v}\"><![CDATA[QQ==]]></certAlias></configuration>");
			// A value without the prefix is kept as it is; a bare crypted: prefix reads as empty.
			Assert.Equal((expected, expected), (k.FirmConnectionsList[0].UserPass, k.KaratKeyChain["c"].Pass));
		}

		[Theory]
		[InlineData(null, false)]
		[InlineData(-1, false)]
		[InlineData(0, true)]
		[InlineData(1, true)]
		public void PasswordCryptedFromMinimumServerVersion(int? offset, bool crypted)
		{
			Version min = NotificationRequestItemFirm.CryptedPassMinServerVersion;
			// A null version, or one below the minimum major, must give an empty string; the
			// minimum itself and anything above it must give a crypted value.
			Version v = offset == null ? null : offset < 0 ? new Version(min.Major - 1, 9) : new Version(min.Major, min.Minor + offset.Value);
			string r = NotificationRequestItemFirm.CryptingPassByServerVersion("pw", Sym, v);
			Assert.Equal(crypted ? "crypted:" + Sym.Crypto("pw") : "", r);
			Assert.Equal(crypted ? "pw" : "", Sym.Decode(crypted ? r.Substring(8) : r));
		}

		// A server below the crypting version, and no password: the entry is written without "p".
		[Fact]
		public void ConnectedFirmsSurviveARestart()
		{
			// Replacing the asnet value puts the connection's server below the crypting version.
			var k = Init(Config.Replace("3.1.0.0", "2.9"));
			k.ConnectedFirmsInMain["Main"] = new FirmRequest { NotificationRequest = new NotificationRequestItemFirm(), AliveRequest = new AliveRequestItemFirm { applicationID = "app-8" } };
			k.SaveCurrentState();
			// The connected firm must come back both after a full Init and after a state-only
			// reload, without any ERROR being logged.
			Assert.Equal("app-8", Init().ConnectedFirmsInMain["Main"].AliveRequest.applicationID);
			KaratCompactClient.KaratCompactClientReadStateOnly();
			Assert.Equal("app-8", KaratCompactClient.Instance.ConnectedFirmsInMain["Main"].AliveRequest.applicationID);
			Assert.Empty(platform.Errors);
		}

		[Theory]
		[InlineData("fi-FI")]
		[InlineData("th-TH")]
		public void DisconnectTimeSurvivesAnyCulture(string culture)
		{
			// th-TH uses the Thai Buddhist calendar by default, so writing the time with
			// current-culture formatting would store a different year.
			var k = Init(Config);
			var t = new DateTime(2021, 3, 4, 5, 6, 7);
			k.FirmConnectionsList[0].DisconnectTime = t;
			var old = CultureInfo.CurrentCulture;
			try
			{
				CultureInfo.CurrentCulture = new CultureInfo(culture);
				k.SaveCurrentState();
			}
			finally
			{
				// The culture is restored even when saving throws, so the following tests run
				// under the original culture.
				CultureInfo.CurrentCulture = old;
			}
			Assert.Equal(t, Init().FirmConnectionsList[0].DisconnectTime);
		}

		/// <summary>
		/// Implements all four platform interfaces on one object. Members the core is not expected
		/// to use throw NotSupportedException, so any unexpected call fails the test.
		/// </summary>
		sealed class Platform : IKaratCompactHardware, IFilePortable, IUtilsPortable, ILoggerPortable
		{
			/// <summary>
			/// Set by Init before the core is built; both path methods resolve file names against
			/// it.
			/// </summary>
			public string Dir;
			/// <summary>
			/// Filled only by ERROR messages, formatted with their arguments; tests assert it stays
			/// empty.
			/// </summary>
			public List<string> Errors = new List<string>();
			/// <summary>
			/// Differs from the config's hardware id, so a test can tell which of the two the core
			/// used.
			/// </summary>
			public string GetDeviceID() => "HW-DEV";
			public string GetPhoneNumber1() => "+100";
			/// <summary>
			/// A value distinct from the state file's token, so it shows when the core falls back
			/// to the platform.
			/// </summary>
			public string GetSavedFcmToken() => "saved-tok";
			public string FullPathConfig(string path, bool onExtern = false) => Path.Combine(Dir, path);
			public string FullPathState(string path, bool onExtern = false) => Path.Combine(Dir, path);
			public bool Exists(string path) => File.Exists(path);
			public void DeleteFile(string path) => File.Delete(path);
			public void WriteFile(string path, IEnumerable<byte> contents) => File.WriteAllBytes(path, contents.ToArray());
			public void WriteMessageTime(string message, LogType lType = LogType.DEBUG, params object[] args)
			{
				if (lType == LogType.ERROR) Errors.Add(string.Format(message, args));
			}
			public void WriteLine(string message, LogType lType = LogType.DEBUG) => throw new NotSupportedException();
			public void WriteLineTime(string message, LogType lType = LogType.DEBUG, params object[] args) => throw new NotSupportedException();
			public void WriteNotificationTime(string text, params object[] args) => throw new NotSupportedException();
			public bool TryReadTextFile(string path, out string contents) => throw new NotSupportedException();
			public bool TryReadBinaryFile(string path, out byte[] contents) => throw new NotSupportedException();
			public bool TryReadBinaryFile(string path, Func<Stream, bool> readMethod) => throw new NotSupportedException();
			public void WriteFile(string path, string contents) => throw new NotSupportedException();
			public void WriteFile(string path, Action<Stream> writeMethod) => throw new NotSupportedException();
			public bool TryMove(string from, string to, bool deleteExistingTo) => throw new NotSupportedException();
			public bool FolderExists(string folderPath) => throw new NotSupportedException();
			public string PathCombine(string path1, string path2) => throw new NotSupportedException();
			public void EnsureFolderExists(string folderPath) => throw new NotSupportedException();
			public IEnumerable<string> GetFilesIn(string folderPath) => throw new NotSupportedException();
			public void DeleteFolder(string folderPath, bool recursive) => throw new NotSupportedException();
			public void WriteLogFileAppendLine(string line) => throw new NotSupportedException();
			public string GetFilesDir(bool onExtern = false) => throw new NotSupportedException();
			public string FullPath(string path, bool onExtern = false) => throw new NotSupportedException();
			public void WriteNotificationAppendLine(string line) => throw new NotSupportedException();
			public void RunNotification(NotificationItem notItem) => throw new NotSupportedException();
			public void ShowMessage(string title, string text, Action afterShowAction = null) => throw new NotSupportedException();
			public void ShowToast(string text) => throw new NotSupportedException();
			public bool IsServerPingable(string host, int port, int timout, out Exception except) => throw new NotSupportedException();
			public string GetLocalizedText(string key) => throw new NotSupportedException();
			public void SetWiFiEnabled(bool enabled, out string error) => throw new NotSupportedException();
			public bool IsOnline(out NetworkType nType) => throw new NotSupportedException();
			public bool IsScreenOFF() => throw new NotSupportedException();
			public void ParseServerConfigurationResponce(string responce) => throw new NotSupportedException();
		}
	}
}
