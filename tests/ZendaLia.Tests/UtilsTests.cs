/*
 * Exercises DroidUtils and related app classes in two ways. Some tests use DeviceHarness commands
 * on phones whose configuration file is written before they boot; others make typed calls on one
 * phone shared through the UtilsPhone class fixture. UtilsPhone boots a Device from the app's
 * assembly, keeps an HTTP and an HTTPS test server, and clears the KaratCompactClient singleton
 * before booting and after stopping. Calls that touch the app run on the device's main thread
 * through Main or RunOnMain. Tests that change device fields restore them in finally blocks,
 * because every test in the class sees the same phone.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Android.Content;
using Android.Widget;
using StandIn;
using Xunit;
using ZendaLia.Droid;

namespace ZendaLia.Tests
{
	// One phone booted in this load context (typed calls of the app's own classes) and two server stand-ins.
	public sealed class UtilsPhone : IDisposable
	{
		/// <summary>
		/// A unique data directory for the shared phone; Dispose removes it and ignores an
		/// IOException.
		/// </summary>
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "zendalia-utils-" + Guid.NewGuid().ToString("N"));
		public readonly Device Device;
		/// <summary>
		/// Http is started with firm F1, so its /karat/test answers "Firms:F1^Firm"; Https has no
		/// firms.
		/// </summary>
		public readonly ServerHarness Http = new ServerHarness(false, "--firms F1=Firm"), Https = new ServerHarness(true);

		// The client is one static of this load context: the phone starts unconfigured whatever ran before, and leaves none behind.
		static void Forget() => typeof(KaratCompactClient).GetField("instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);

		public UtilsPhone()
		{
			// Clearing the singleton before booting keeps state left by earlier tests in this load
			// context out of the new phone.
			Forget();
			Device = Device.Boot(typeof(MainActivity).Assembly, Dir);
			// Gives the booted app up to 5 seconds to settle before any test calls it.
			Device.WaitIdle(5000);
		}

		/// <summary>
		/// Runs f on the main thread and returns its result. The result is read after RunOnMain
		/// returns, so this relies on RunOnMain finishing f first.
		/// </summary>
		public T Main<T>(Func<T> f) { T r = default; Device.RunOnMain(() => r = f()); return r; }
		/// <summary>
		/// Each access builds a new DroidUtils on the current top activity, which is why tests keep
		/// it in a local.
		/// </summary>
		public DroidUtils Utils => Main(() => new DroidUtils(Device.TopActivity));

		public void Dispose()
		{
			// The device is stopped before the client is cleared and the servers end, so the app
			// is not left running against a missing client or a dead server.
			Device.Stop();
			Forget();
			Http.Dispose();
			Https.Dispose();
			try { Directory.Delete(Dir, true); } catch (IOException) { }
		}
	}

	/// <summary>
	/// IClassFixture gives every test in this class the same UtilsPhone, created once and disposed
	/// after the last test.
	/// </summary>
	public class UtilsTests : IClassFixture<UtilsPhone>
	{
		readonly UtilsPhone phone;
		public UtilsTests(UtilsPhone phone) { this.phone = phone; }

		/// <summary>
		/// Binds port 0 and releases it, returning a port that had no listener at that moment.
		/// </summary>
		static int ClosedPort()
		{
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int p = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return p;
		}

		// A phone whose configuration holds a connection to the server and one to a port nobody listens on, with a logo that is no Base64.
		static void Configured(ServerHarness s, Action<DeviceHarness> run, bool https = false)
		{
			var dir = Path.Combine(Path.GetTempPath(), "zendalia-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(dir, "files"));
			// The logo is the app's IconKarat.png from the output folder, Base64-encoded, so
			// connection 0 has a logo that decodes.
			string logo = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Resources", "drawable", "IconKarat.png")));
			// Builds one connection element; the https flag is written in lower case as the XML
			// expects "true" or "false".
			string Conn(int i, string name, int port, string lg) => $@"<connection index=""{i}"" description=""{name}"" https=""{https.ToString().ToLower()}"" host=""127.0.0.1"" port=""{port}"" appName=""karat"" firmName=""Firm"" userName=""user"" userPass="""" notify=""false""><firmList><firm name=""Firm"" logo=""{lg}"" id=""F1"" /></firmList></connection>";
			File.WriteAllText(Path.Combine(dir, "files", "ZendaLiaConfig.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration hardware=\"HW-1\" locale=\"EN-us\">"
				+ Conn(0, "Good", s.Port, logo) + Conn(1, "Closed", ClosedPort(), "not base64!") + "</configuration>");
			// The first start shows the help dialog, which is dismissed before run. The directory
			// is deleted in finally, even when an assertion fails.
			try { using (var h = new DeviceHarness(dir)) { h.Run("dialog positive"); run(h); } }
			finally { Directory.Delete(dir, true); }
		}

		// ---- through the device ----

		// The admin list: logos decoded (a broken one falls back), a tap pings the port and POSTs <base>/test; a closed port gives the warning.
		[Fact]
		public void AdminListDecodesLogosPingsAndTestsTheServer()
		{
			// A server of its own keeps this test's request lines apart from those of the
			// fixture's servers.
			using (var s = new ServerHarness(false, "--firms F1=Firm")) Configured(s, phone =>
			{
				var list = phone.Run("tap btnAdminList");
				// The valid logo becomes a bitmap with its size, while the broken one falls back
				// to @cb_checked.
				Assert.Matches("row 0: ImageView imgFirmLogo bitmap \\d+x\\d+", list);
				Assert.Contains("row 1: ImageView imgFirmLogo @cb_checked", list);
				Assert.Contains("Connection \"Closed\" is not reachable", phone.Run("item 1"));
				// The closed port fails the ping, so no test request reaches the server.
				Assert.DoesNotContain("/test", s.Output);
				phone.Run("dialog positive");
				Assert.StartsWith("[MainActivity]", phone.Run("item 0"));
				Assert.Contains("POST /karat/test -> 200 Firms:F1^Firm", s.Output);
			});
		}

		// Kill in the admin list GETs <base>/logof/<id> for the page's session.
		[Fact]
		public void KillLogsOffTheSession()
		{
			using (var s = new ServerHarness()) Configured(s, phone =>
			{
				// The page shows its AppId, and the regex takes the id's word characters.
				var id = System.Text.RegularExpressions.Regex.Match(phone.Run("item 0"), "AppId: (\\w+)").Groups[1].Value;
				// Passing the id through the page bridge, as the page itself does, gives the kill
				// a session to log off.
				phone.Run("js OSWrapper runCommandOnWrapper appId " + id);
				phone.Run("back");
				phone.Run("tap btnAdminList");
				phone.Run("tap btnKill 0");
				// Gives the log-off request time to reach the server before its output is read.
				phone.Run("wait 500");
				Assert.Contains("GET /karat/logof/" + id + " -> 200 Terminated: session " + id + " ended", s.Output);
			});
		}

		// ShowMessage: a .KaratConfig that is no XML shows the error with one OK button, whose action goes back to the start.
		[Fact]
		public void BrokenConfigurationImportShowsMessage()
		{
			using (var phone = new DeviceHarness())
			{
				phone.Run("dialog positive");
				var file = Path.Combine(phone.DataDir, "broken.KaratConfig");
				File.WriteAllText(file, "not xml");
				phone.Run("open " + file);
				phone.Run("dialog positive");
				// The message is the XML parser's own error for "not xml", and the dialog offers a
				// single OK on the negative button.
				Assert.Contains("\ndialog \"Error\": Data at the root level is invalid. Line 1, position 1. [negative: OK]\n", phone.Screen());
				Assert.StartsWith("[WebSettings]", phone.Run("dialog negative"));
			}
		}

		// AlerterDialogHelperStart on the first start only: Cancel goes on as OK does; the next start has no help.
		[Fact]
		public void FirstStartHelpOnlyOnce()
		{
			string dir;
			using (var phone = new DeviceHarness(Path.Combine(Path.GetTempPath(), "zendalia-test-" + Guid.NewGuid().ToString("N"))))
			{
				dir = phone.DataDir;
				Assert.Contains("dialog \"Before you start\" [positive: OK] [negative: Cancel]", phone.Screen());
				// Cancel leads to the settings screen just as OK would.
				Assert.StartsWith("[WebSettings]", phone.Run("dialog negative"));
			}
			using (var again = new DeviceHarness(dir))
				Assert.DoesNotContain("Before you start", again.WaitFor("[WebSettings]"));
			Directory.Delete(dir, true);
		}

		// AlertDialogHelper behind the SSL question: Cancel leaves the page, OK loads it.
		[Fact]
		public void SslQuestionReturnsPressedButton()
		{
			// The HTTPS connection raises a question dialog before its page loads.
			using (var s = new ServerHarness(true)) Configured(s, phone =>
			{
				phone.Run("item 0");
				var q = phone.WaitFor("[positive: ");
				// On failure the assertion message includes the server's output.
				Assert.True(q.Contains("[negative: "), q + s.Output);
				// Cancel returns to the list without loading the page.
				Assert.StartsWith("[UserConnectionList]", phone.Run("dialog negative"));
				phone.Run("item 0");
				phone.WaitFor("[positive: ");
				phone.Run("dialog positive");
				Assert.Contains("AppId:", phone.WaitFor("AppId:"));
			}, https: true);
		}

		// ---- typed calls on the fixture phone ----

		[Theory]
		[InlineData(true, "", true)]
		[InlineData(true, "/karat/app", true)]
		[InlineData(false, "", false)]
		public void ServerPing(bool listening, string path, bool reachable)
		{
			int port = listening ? phone.Http.Port : ClosedPort();
			// A host string with a path appended is expected to ping like the bare host. The out
			// error stays null in every case, including the unreachable one.
			Assert.Equal(reachable, phone.Utils.IsServerPingable("127.0.0.1" + path, port, 1500, out var e));
			Assert.Null(e);
		}

		[Theory]
		[InlineData("post", "http", "/karat/test", "Firms:F1^Firm")]
		[InlineData("post", "http", "/karat/nothing", "ERROR:FileNotFound")]
		[InlineData("post", "bad", "/x", "")]
		[InlineData("posts", "https", "/karat/test", "ERROR:SSLHandshake")]
		[InlineData("posts", "http", "/karat/test", "")]
		[InlineData("logof", "http", "/karat/logof/nobody", "Terminated: session nobody was not active")]
		[InlineData("logof", "http", "/karat/nothing", "ERROR:FileNotFound")]
		[InlineData("async", "http", "/karat/test", "Firms:F1^Firm")]
		[InlineData("asyncs", "https", "/karat/test", "")]
		public void HttpHelpers(string call, string scheme, string path, string expected)
		{
			// The "bad" scheme yields a URL without any scheme, which the helpers are expected to
			// answer with an empty string.
			string url = (scheme == "https" ? phone.Https.Url : scheme == "http" ? phone.Http.Url : "no-scheme") + path;
			var u = phone.Utils;
			var log = new DroidLogger();
			// Each case picks one helper. The async ones are awaited through Result, and the
			// default arm covers "asyncs".
			string got = call switch
			{
				"post" => u.GetResponseFromHttp(url, "", log),
				"posts" => u.GetResponseFromHttps(url, "", log),
				"logof" => u.GetResponseFromHttpLogOf(url, log),
				"async" => u.GetResponseFromHttpAsync(url, "x", log).Result,
				_ => u.GetResponseFromHttpsAsync(url, "x", log).Result,
			};
			Assert.Equal(expected, got);
		}

		[Fact]
		public void OnlineStateFollowsWifiSwitchAndMobileType()
		{
			var u = phone.Utils;
			var d = phone.Device;
			try
			{
				// With WiFi on the phone reports WiFi; with WiFi off it reports the mobile type,
				// LTE. UMTS is reported as plain Mobile, and with mobile data off the phone is
				// offline with type Unknown.
				Assert.True(u.IsOnline(out var t) && t == NetworkType.WiFi);
				u.SetWiFiEnabled(false, out var err);
				Assert.Equal("", err);
				Assert.True(u.IsOnline(out t) && t == NetworkType.LTE);
				d.MobileNetwork = Android.Telephony.NetworkType.Umts;
				Assert.True(u.IsOnline(out t) && t == NetworkType.Mobile);
				d.MobileDataOn = false;
				Assert.False(u.IsOnline(out t));
				Assert.Equal(NetworkType.Unknown, t);
			}
			finally { d.WifiOn = d.MobileDataOn = true; d.MobileNetwork = Android.Telephony.NetworkType.Lte; }
		}

		[Fact]
		public void ScreenOff()
		{
			var u = phone.Utils;
			Assert.False(u.IsScreenOFF());
			phone.Device.ScreenOn = false;
			// The screen is switched back on even when the assertion fails.
			try { Assert.True(u.IsScreenOFF()); } finally { phone.Device.ScreenOn = true; }
		}

		[Fact]
		public void ToastShows()
		{
			phone.Utils.ShowToast("hello utils");
			phone.Device.WaitIdle(2000);
			// The toast list is locked while it is read, as the device side fills it.
			lock (phone.Device.Toasts) Assert.Contains("hello utils", phone.Device.Toasts);
		}

		[Theory]
		[InlineData("button_ok", "OK")]
		[InlineData("no_such_string", "")]
		public void LocalizedText(string key, string text) => Assert.Equal(text, phone.Utils.GetLocalizedText(key));

		[Fact]
		public void SavedFcmTokenFromPreferencesElseTheClients()
		{
			var u = phone.Utils;
			var prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(phone.Device.TopActivity);
			// With no saved token, the helper falls back to the client's FcmToken; once one is
			// saved, the preference wins. The saved token stays in the shared phone's preferences.
			Assert.Null(prefs.GetString("last_firebase_token", null));
			Assert.Equal(KaratCompactClient.Instance.FcmToken, u.GetSavedFcmToken());
			prefs.Edit().PutString("last_firebase_token", "tok-1").Commit();
			Assert.Equal("tok-1", u.GetSavedFcmToken());
		}

		[Fact]
		public void BadgeSupportAndTestBadgingSwitchesLauncherAlias()
		{
			var u = phone.Utils;
			Assert.True(u.IsBadgeCounterSupported());
			Android.OS.Build.Manufacturer = "samsung";
			// One manufacturer value turns badge support off; the original value is restored in
			// finally.
			try { Assert.False(u.IsBadgeCounterSupported()); } finally { Android.OS.Build.Manufacturer = "Google"; }
			var prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(phone.Device.TopActivity);
			for (int i = 0; i < 3; i++)
			{
				// Before the first run no alias is recorded, which counts as MainActivity.
				string before = prefs.GetString("LastEnabled", "ZendaLia.Droid.MainActivity");
				u.RunTestBadging();
				string now = prefs.GetString("LastEnabled", "");
				Assert.Matches("^ZendaLia\\.Droid\\.(MainActivity|a([1-9]|10|10p))$", now);
				lock (phone.Device.ComponentStates)
				{
					Assert.Equal(Android.Content.PM.ComponentEnabledState.Enabled, phone.Device.ComponentStates[now]);
					// Each run enables the newly recorded alias and disables the previous one when
					// it changed.
					if (before != now) Assert.Equal(Android.Content.PM.ComponentEnabledState.Disabled, phone.Device.ComponentStates[before]);
				}
			}
		}

		[Fact]
		public void MiuiByPackageOrActivity()
		{
			var ctx = phone.Device.TopActivity;
			Assert.False(DroidUtils.IsMIUI(ctx));
			var miui = new Android.Content.PM.ResolveInfo("com.miui.securitycenter", "com.miui.powercenter.PowerSettings");
			phone.Device.OtherApps.Add(miui);
			// Adding one package and activity pair among the other apps makes IsMIUI true;
			// removing it restores the shared phone.
			try { Assert.True(DroidUtils.IsMIUI(ctx)); } finally { phone.Device.OtherApps.Remove(miui); }
		}

		// Errors always reach the log file, other lines only with WriteFile; notification lines only their own file.
		[Fact]
		public void LoggerFiles()
		{
			string files = phone.Device.FilesDir, mark = Guid.NewGuid().ToString("N");
			// A debug line without WriteFile is not written to the log.
			new DroidLogger().WriteLineTime("debug {0}", LogType.DEBUG, mark + "a");
			// The braces in the argument are written as they are, because only the format string
			// is formatted.
			new DroidLogger().WriteLineTime("error {0}", LogType.ERROR, "{" + mark + "b}");
			// WriteMessageTime writes the format string unformatted, followed by the method
			// marker.
			new DroidLogger { WriteFile = true }.WriteMessageTime("bad {0} {1}", LogType.DEBUG, mark + "c");
			// Notification lines go to their own file and not to the main log.
			new DroidLogger().WriteNotificationTime("note {0}", mark + "d");
			string log = File.ReadAllText(Path.Combine(files, "ZendaLia.log")), notes = File.ReadAllText(Path.Combine(files, "ZendaLiaNotifications.log"));
			Assert.DoesNotContain(mark + "a", log);
			Assert.Contains("error " + mark + "b", log);
			Assert.Contains("bad {0} {1}method WriteMessageTime->", log);
			Assert.Contains("note " + mark + "d", notes);
			Assert.DoesNotContain(mark + "d", log);
			// A format that needs more arguments than given throws FormatException instead of
			// writing.
			Assert.Throws<FormatException>(() => new DroidLogger().WriteLineTime("{0} {1}", LogType.ERROR, "one"));
		}

		[Fact]
		public void HardwareIdentity()
		{
			var hw = new DroidCompactHardware(phone.Device.TopActivity);
			// Two instances on the same phone return the same device ID.
			Assert.Equal(hw.GetDeviceID(), new DroidCompactHardware(phone.Device.TopActivity).GetDeviceID());
			// With no matching account, the text before the bar is empty and the rest is
			// manufacturer and model.
			Assert.Equal("|Google Pixel 7", hw.GetPhoneNumber1());
			var acc = new Android.Accounts.Account("jane@example.com", "com.Google");
			phone.Device.Accounts.Add(new Android.Accounts.Account("other", "com.example"));
			phone.Device.Accounts.Add(acc);
			Android.OS.Build.Manufacturer = "xiaomi";
			Android.OS.Build.Model = "xiaomi redmi note";
			// The matching account's name goes before the bar. A model that already begins with
			// the manufacturer is shown capitalised on its own, without the manufacturer repeated.
			try { Assert.Equal("jane@example.com|Xiaomi Redmi Note", hw.GetPhoneNumber1()); }
			finally { phone.Device.Accounts.Clear(); Android.OS.Build.Manufacturer = "Google"; Android.OS.Build.Model = "Pixel 7"; }
		}

		[Theory]
		[InlineData(0, 0, 1, 0, GPSUtils.DistanceUnit.Kilometers, 111.19)]
		[InlineData(0, 0, 1, 0, GPSUtils.DistanceUnit.Miles, 69.12)]
		[InlineData(0, 0, 0, 180, GPSUtils.DistanceUnit.Kilometers, 20015.09)]
		public void Haversine(double la1, double lo1, double la2, double lo2, GPSUtils.DistanceUnit unit, double km) =>
			Assert.Equal(km, GPSUtils.HaversineDistance(new LatLng(la1, lo1), new LatLng(la2, lo2), unit), 2);

		/// <summary>
		/// Completes Bound with the binder once the service connects.
		/// </summary>
		sealed class Conn : Java.Lang.Object, IServiceConnection
		{
			public readonly TaskCompletionSource<Android.OS.IBinder> Bound = new TaskCompletionSource<Android.OS.IBinder>();
			public void OnServiceConnected(ComponentName name, Android.OS.IBinder service) => Bound.TrySetResult(service);
			public void OnServiceDisconnected(ComponentName name) { }
		}

		[Fact]
		public void GpsServiceBindsItsBinder()
		{
			var ctx = phone.Device.TopActivity;
			var conn = new Conn();
			Assert.True(ctx.BindService(new Intent(ctx, typeof(GPSService)), conn, Bind.AutoCreate));
			Assert.True(conn.Bound.Task.Wait(3000));
			// The binder is the app's GPSServiceBinder, and it hands out the running GPSService.
			var b = Assert.IsType<GPSServiceBinder>(conn.Bound.Task.Result);
			Assert.IsType<GPSService>(b.Service);
			ctx.UnbindService(conn);
		}

		// Both dialog helpers with a key: the checkbox stores the answer under the key in "ProtectedApps"; the result is the button.
		[Theory]
		[InlineData(false, Android.Content.DialogButtonType.Positive, 1)]
		[InlineData(true, Android.Content.DialogButtonType.Negative, 2)]
		public void DialogHelpersReturnButtonAndStoreDoNotAsk(bool start, Android.Content.DialogButtonType button, int clicks)
		{
			var ctx = phone.Device.TopActivity;
			// A key per case keeps an answer stored by one case from affecting the other.
			string key = "ask-" + start + button;
			Task<string> result = null;
			// Both helpers are started on the main thread, and each result is turned into the
			// pressed button's name.
			phone.Device.RunOnMain(() => result = start
				? AlerterDialogHelperStart.ShowAsync(ctx, "T", "M", key).ContinueWith(t => t.Result.ToString())
				: AlertDialogHelper.ShowAsync(ctx, "T", "M", "Yes", "No", null, null, key).ContinueWith(t => t.Result.ToString()));
			phone.Device.RunOnMain(() =>
			{
				var dlg = Screen.TopDialog;
				var box = Screen.Tree(dlg.Window.DecorView).OfType<CheckBox>().Single();
				Assert.Equal("Do not ask again", box.Text);
				// One click checks the box and two leave it unchecked.
				for (int i = 0; i < clicks; i++) box.PerformClick();
				dlg.Click(button);
			});
			Assert.True(result.Wait(5000));
			Assert.Equal(button.ToString(), result.Result);
			// The default passed to GetBoolean is the opposite of the expected value, so the check
			// fails unless the helper really wrote its answer under the key.
			Assert.Equal(clicks == 1, ctx.GetSharedPreferences("ProtectedApps", FileCreationMode.Private).GetBoolean(key, clicks != 1));
		}
	}
}
