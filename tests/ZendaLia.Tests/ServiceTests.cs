using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ZendaLia.Tests
{
	// The background service (AppService) and the notifications, on the console phone against the server stand-in.
	public class ServiceTests
	{
		// One connection "Main" to the server; extra connection rows may follow.
		static DeviceHarness Boot(ServerHarness srv, string appId = "", string more = "")
		{
			var dir = Path.Combine(Path.GetTempPath(), "zendalia-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(dir, "files"));
			File.WriteAllText(Path.Combine(dir, "files", "ZendaLiaConfig.xml"), $@"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration locale=""EN-us"" defaultPosition=""0"">
 <connection index=""0"" description=""Main"" serverID=""SRV-OLD"" https=""false"" host=""127.0.0.1"" port=""{srv.Port}"" appName=""karat"" firmName=""Firm One"" userName=""jdoe"" userPass=""pw"" notify=""true"" appID=""{appId}"">
  <firmList><firm name=""Firm One"" logo="""" id=""F1"" /></firmList>
 </connection>{more}
</configuration>");
			return new DeviceHarness(dir);
		}

		static ServerHarness Server() => new ServerHarness(options: "--firms F1=Firm --server-id SRV-T");

		static string Get(ServerHarness srv, string path)
		{
			for (int i = 0; ; i++)
				try { return new HttpClient().GetStringAsync(srv.Url + path).Result; }
				catch (AggregateException) when (i < 20) { Thread.Sleep(100); }
		}
		static JObject State(ServerHarness srv) => JObject.Parse(Get(srv, "/x/_state"));
		static JObject Registration(ServerHarness srv) => (JObject)((JObject)State(srv)["registrations"]).Properties().FirstOrDefault()?.Value;

		static bool Until(Func<bool> ok, int ms = 10000)
		{
			var end = DateTime.UtcNow.AddMilliseconds(ms);
			while (!ok() && DateTime.UtcNow < end) Thread.Sleep(100);
			return ok();
		}

		static int Count(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;

		// The app's own types and statics, in the phone's load context.
		static Assembly Asm(DeviceHarness p, string name) => AssemblyLoadContext.GetLoadContext(p.Device.GetType().Assembly).Assemblies.First(a => a.GetName().Name == name);
		static object Ctx(DeviceHarness p) => p.Device.GetType().GetProperty("Application").GetValue(p.Device);
		static object Client(DeviceHarness p) => Asm(p, "ZendaLia").GetType("ZendaLia.KaratCompactClient").GetProperty("Instance").GetValue(null);
		static object Prop(object o, string name) => o.GetType().GetProperty(name).GetValue(o);
		static object Conn(DeviceHarness p, int i) => ((IList)Prop(Client(p), "FirmConnectionsList"))[i];

		// Starts AppService with these extras, as the screens, the token service or a push do.
		static void Service(DeviceHarness p, params object[] extras)
		{
			var intentType = p.Device.GetType().Assembly.GetType("Android.Content.Intent");
			var app = Asm(p, "ZendaLia.Droid");
			var intent = Activator.CreateInstance(intentType, Ctx(p), app.GetType("ZendaLia.Droid.AppService"));
			for (int i = 0; i < extras.Length; i += 2)
				intentType.GetMethod("PutExtra", new[] { typeof(string), extras[i + 1].GetType() }).Invoke(intent, new[] { extras[i], extras[i + 1] });
			app.GetType("ZendaLia.Droid.WakefulIntentService").GetMethod("sendWakefulWork").Invoke(null, new[] { Ctx(p), intent });
		}

		// First start: each valid connection is registered with header and firm rows, the server's new id is saved;
		// a connection without firm name (mistake) sends no row, one whose server is down is queued for repetition.
		[Fact]
		public void FirstStartRegistersConnectionsAndQueuesTheUnreachableOne()
		{
			using var srv = Server();
			var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			probe.Start();
			int closed = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port; // nothing listens there once stopped
			probe.Stop();
			using var phone = Boot(srv, more: $@"
 <connection index=""1"" description=""NoFirm"" https=""false"" host=""127.0.0.1"" port=""{srv.Port}"" appName=""karat"" firmName="""" notify=""true""><firmList/></connection>
 <connection index=""2"" description=""Down"" https=""false"" host=""127.0.0.1"" port=""{closed}"" appName=""karat"" firmName=""Firm One"" notify=""true""><firmList/></connection>");
			Assert.True(Until(() => Registration(srv) != null), srv.Output);
			var reg = Registration(srv);
			Assert.Equal(9, (int)reg["Reason"]);
			Assert.Equal(new[] { "0/F1" }, ((JObject)reg["Firms"]).Properties().Select(x => x.Name));
			Assert.True(Until(() => File.ReadAllText(Path.Combine(phone.DataDir, "files", "ZendaLiaConfig.xml")).Contains("serverID=\"SRV-T\"")));
			Assert.True(Until(() => (bool)Prop(Client(phone), "RepeatRegistration")));
			Assert.Equal(new[] { "Down" }, ((IEnumerable)Prop(Client(phone), "RepeatRegistrationFirms")).Cast<object>().Select(f => (string)Prop(f, "Description")));
			// half a minute later the alarm's run repeats the queued registration
			var service = Asm(phone, "ZendaLia.Droid").GetType("ZendaLia.Droid.AppService");
			service.GetField("repeatRegistrationAtTime", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 1L);
			service.GetMethod("Alarm_Elapsed").Invoke(null, new[] { Ctx(phone) });
			Assert.True(Until(() => File.ReadAllText(Path.Combine(phone.DataDir, "files", "ZendaLia.log")).Contains("updateNotificationRegistration started params = servers:[^Down]")));
			Assert.True(Until(() => (int)phone.Device.GetType().GetField("WakeLocksHeld").GetValue(phone.Device) == 0));
		}

		// Each trigger the service reads registers with its reason; a wake-up or an activity message alone does not.
		[Theory]
		[InlineData(2, "tokenmsg", "NEW-TOKEN")]
		[InlineData(0, "newNotifyConnection", true, "register_server", "SRV-T^Main")]
		[InlineData(5, "saveConfigurations", true)]
		[InlineData(9, "push", "register_wakeup=true")]
		[InlineData(9, "imsg", "Resumed;")]
		public void EachTriggerRegistersWithItsReason(int reason, params object[] extras)
		{
			using var srv = Server();
			using var phone = Boot(srv);
			Assert.True(Until(() => Registration(srv) != null), srv.Output);
			Thread.Sleep(300);
			if ((string)extras[0] == "push") phone.Run("push " + extras[1]);
			else Service(phone, extras);
			phone.Run("wait 1500");
			Assert.Equal(reason == 9 ? 1 : 2, Count(srv.Output, "POST /karat/notification"));
			Assert.Equal(reason, (int)Registration(srv)["Reason"]);
		}

		// A page is open: the alive request goes out and its answer reaches the page; an app id the server does not
		// know (mistake), after a known one, is terminated and cleared; a token the server no longer has is refreshed
		// and registered again, each connection of the server with its own row.
		[Fact]
		public void StillAliveReachesThePageAndRefreshesTheToken()
		{
			using var srv = Server();
			using var phone = Boot(srv, more: $@"
 <connection index=""1"" description=""Other"" https=""false"" host=""127.0.0.1"" port=""{srv.Port}"" appName=""karat"" firmName=""Two"" userName=""u2"" notify=""true""><firmList><firm name=""Two"" logo="""" id=""F2"" /></firmList></connection>");
			Assert.True(Until(() => Registration(srv) != null), srv.Output);
			phone.Run("dialog positive");
			phone.Run("item 0");
			var id = System.Text.RegularExpressions.Regex.Match(phone.WaitFor("AppId: "), @"AppId: (\w+)").Groups[1].Value;
			phone.Run("js OSWrapper runCommandOnWrapper appId " + id);
			phone.Run("js OSWrapper runCommandOnWrapper appId nosuch");
			Assert.True(Until(() => (string)Prop(Conn(phone, 0), "ApplicationID") == ""), phone.Screen());
			phone.Run("js OSWrapper runCommandOnWrapper appId " + id);
			Assert.Contains("\"appId\": \"" + id + "\",      \"refreshToken\": \"false\",      \"responseContent\": {        \"restartMessage\": \"\"", phone.WaitFor("\"appId\": \"" + id + "\""));
			var hw = ((JObject)State(srv)["registrations"]).Properties().First().Name;
			new HttpClient().PostAsync(srv.Url + "/karat/notification", new StringContent($"[{{\"rowType\":\"header\",\"hwId\":\"{hw}\",\"regtoken\":\"stale\",\"reason\":3}}]")).Wait();
			// the status timer asks the page for its firms again within seconds; the next alive answer asks for a new token
			Assert.True(Until(() => (int)Registration(srv)["Reason"] == 2, 15000), srv.Output);
			Assert.NotEqual("stale", (string)Registration(srv)["Token"]);
			Assert.Equal(new[] { "0/F1", "1/F2" }, ((JObject)Registration(srv)["Firms"]).Properties().Select(x => x.Name).OrderBy(x => x));
			Assert.True(Count(srv.Output, "POST /karat/stillalive") >= 3);
		}

		// The app's task is gone: the alarm's run logs each app session of the connection off and saves the configuration.
		[Fact]
		public void AlarmLogsSessionsOffWhenTheAppIsClosed()
		{
			using var srv = Server();
			var page = Get(srv, "/karat/");
			var id = page.Substring(page.IndexOf("AppId: ") + 7, 12);
			using var phone = Boot(srv, appId: id + "!gone");
			Assert.True(Until(() => Registration(srv) != null), srv.Output);
			phone.Run("dialog positive");
			Assert.StartsWith("[no activity]", phone.Run("back"));
			Asm(phone, "ZendaLia.Droid").GetType("ZendaLia.Droid.AppService").GetMethod("Alarm_Elapsed").Invoke(null, new[] { Ctx(phone) });
			Assert.True(Until(() => File.ReadAllText(Path.Combine(phone.DataDir, "files", "ZendaLiaConfig.xml")).Contains("appID=\"\"")), srv.Output);
			Assert.Contains("GET /karat/logof/" + id + " -> 200 Terminated: session " + id + " ended", srv.Output);
			Assert.Contains("GET /karat/logof/gone -> 200 Terminated: session gone was not active", srv.Output);
			Assert.Empty(State(srv)["sessions"]);
		}

		// A notification push shows and is counted on its connection's row and the launcher badge, and opens that
		// connection's page; a server-restart push re-registers the connections of its server id, one naming a server
		// id that no connection has (mistake) registers nothing.
		[Fact]
		public void PushesShowCountAndRegister()
		{
			using var srv = Server();
			using var phone = Boot(srv);
			Assert.True(Until(() => Registration(srv) != null), srv.Output);
			phone.Run("dialog positive");
			var s = phone.Run("push NotificationID=7 Header=Hello Content=\"Invoice 12\" FirmIndex=0 FirmID=F1");
			Assert.Matches("notification 0: \"Firm One [0-9. :]+\" Invoice 12", s);
			Assert.Contains("userItemCount \"1\"", s);
			Assert.Contains("badge: 1", s);
			Assert.Contains("page http://127.0.0.1:" + srv.Port + "/karat/", phone.Run("notification 0"));
			phone.Run("push register_notifications=true register_server=NOSUCH");
			phone.Run("wait 1000");
			Assert.Equal(1, Count(srv.Output, "POST /karat/notification"));
			phone.Run("push register_notifications=true register_server=SRV-T");
			Assert.True(Until(() => Count(srv.Output, "POST /karat/notification") == 2), srv.Output);
			Assert.Equal(1, (int)Registration(srv)["Reason"]);
		}

		// A push in each view style shows a notification; opening one starts the settings;
		// swiping one away, after a push with its id replaced it, writes the shown one to the notification log.
		[Fact]
		public void NotificationsShowOpenAndLogTheirDismissal()
		{
			using var srv = Server();
			using var phone = Boot(srv);
			phone.Run("dialog positive");
			phone.Run("push NotificationID=2 ViewStyle=BigTextStyle Header=Long Content=\"a long text\"");
			phone.Run("push NotificationID=3 ViewStyle=BigPictureStyle Header=Pic Content=\"not base64!\"");
			phone.Run("push NotificationID=4 ViewStyle=InboxStyle ActionType=ShowSettings Header=Box Content=l1\\r\\nl2\\r\\nl3\\r\\nl4\\r\\nl5");
			var s = phone.Screen();
			Assert.Contains("a long text (Long)", s);
			Assert.Contains("| picture (Pic)", s);
			Assert.Contains("l1 | l2 / l3 (+2 more)", s);
			Assert.Contains("notification 1: \"Again", phone.Run("push NotificationID=3 Header=Again Content=again"));
			phone.Run("notification 1 dismiss");
			Assert.True(Until(() => File.Exists(Path.Combine(phone.DataDir, "files", "ZendaLiaNotifications.log"))));
			Assert.Contains("with title [Again ", File.ReadAllText(Path.Combine(phone.DataDir, "files", "ZendaLiaNotifications.log")));
			Assert.StartsWith("[WebSettings]", phone.Run("notification 1"));
		}
	}
}
