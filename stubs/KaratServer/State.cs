// Stands in for the Karat server: its in-memory state and the answers it computes from each request.
using System.Net;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.StaticFiles;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KaratServer;

public class State
{
	class Session { public string Id, Client, Query, HwId, Firm, WebView, Window; public DateTime Created, LastAlive; }
	class Reg { public string Token, Name, Platform; public int Reason; public DateTime Time; public Dictionary<string, JObject> Firms = new(); }

	public readonly string ServerId;
	public readonly List<KeyValuePair<string, string>> Firms = new();
	readonly string configXml, adminPass, version;
	readonly int pinLength;
	readonly bool implementMode, certNeeded;
	readonly Dictionary<string, Session> sessions = new();
	readonly Dictionary<string, Reg> regs = new();
	readonly object sync = new();

	public State(Dictionary<string, string> o)
	{
		ServerId = o.GetValueOrDefault("server-id", Guid.NewGuid().ToString());
		string firms = o.GetValueOrDefault("firms", "F1=Firm One");
		foreach (var f in (firms.StartsWith("@") ? File.ReadAllText(firms.Substring(1)) : firms).Split(',', '\n'))
		{
			var kv = f.Split('=', 2, StringSplitOptions.TrimEntries);
			if (kv[0].Length > 0) Firms.Add(new(kv[0], kv.Length > 1 ? kv[1] : kv[0]));
		}
		if (o.TryGetValue("config", out var cf)) configXml = File.ReadAllText(cf);
		adminPass = o.GetValueOrDefault("admin-pass", "");
		version = o.GetValueOrDefault("version", "");
		pinLength = int.Parse(o.GetValueOrDefault("user-pin", "0"));
		implementMode = o.ContainsKey("implement-mode");
		certNeeded = o.ContainsKey("client-cert");
	}

	public async Task Handle(HttpContext ctx)
	{
		var rq = ctx.Request;
		string path = rq.Path.Value ?? "/", body = await new StreamReader(rq.Body).ReadToEndAsync();
		var seg = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
		string last = seg.LastOrDefault() ?? "", prev = seg.Length > 1 ? seg[^2] : "";
		JArray rows = null;
		try { rows = body.TrimStart().StartsWith("[") ? JArray.Parse(body) : null; } catch (JsonException) { }
		var head = rows?.FirstOrDefault() as JObject;
		int code = 200;
		string type = "text/plain; charset=utf-8", answer;
		lock (sync)
		{
			if (last.Equals("test", StringComparison.OrdinalIgnoreCase))
				answer = "Firms:" + string.Join(";", Firms.Select(f => f.Key + "^" + f.Value));
			else if (prev.Equals("logof", StringComparison.OrdinalIgnoreCase))
				answer = "Terminated: session " + last + (sessions.Remove(last) ? " ended" : " was not active");
			else if (last.Equals("stillalive", StringComparison.OrdinalIgnoreCase) && head != null)
				(answer, type) = (Alive(head, rows), "application/json; charset=utf-8");
			else if (last.Equals("notification", StringComparison.OrdinalIgnoreCase) && head != null)
				answer = Register(head, rows);
			else if (last.Equals("settings", StringComparison.OrdinalIgnoreCase))
				answer = $"UseUserPin:{(pinLength > 0 ? "true" : "false")};UserPinLength:{pinLength};AdminPass:{adminPass};AllowImplementMode:{(implementMode ? "true" : "false")};";
			else if (seg.Contains("configuration", StringComparer.OrdinalIgnoreCase))
				(answer, code) = Configuration(ctx, seg, body);
			else if (last == "_state")
				(answer, type) = (JsonConvert.SerializeObject(new { ServerId, Firms, sessions = sessions.Values, registrations = regs }, Formatting.Indented), "application/json; charset=utf-8");
			else if (prev == "files")
			{
				new FileExtensionContentTypeProvider().TryGetContentType(last, out type);
				type ??= "application/octet-stream";
				ctx.Response.Headers.ContentDisposition = "attachment; filename=\"" + last + "\"";
				answer = $"{last}: a file from the Karat server stand-in, {DateTime.Now:O}\n";
			}
			else if (path.EndsWith("/") && rq.Method == "GET")
				(answer, code, type) = Page(ctx);
			else
				(answer, code) = ("ERROR:NotFound " + path, 404);
		}
		string shown = string.Join(" ", answer.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
		Console.WriteLine($"{DateTime.Now:HH:mm:ss} {rq.Method} {path}{rq.QueryString} -> {code} {(shown.Length > 160 ? shown[..160] + "..." : shown)}");
		ctx.Response.StatusCode = code;
		ctx.Response.ContentType = type;
		await ctx.Response.WriteAsync(answer);
	}

	(string, int, string) Page(HttpContext ctx)
	{
		string subject = ctx.Connection.ClientCertificate?.Subject;
		if (certNeeded && subject == null) return ("ERROR: a client certificate is required", 403, "text/plain; charset=utf-8");
		string id = Guid.NewGuid().ToString("N").Substring(0, 12);
		sessions[id] = new Session { Id = id, Client = subject, Query = ctx.Request.QueryString.Value, Created = DateTime.Now };
		string e(string s) => WebUtility.HtmlEncode(s);
		return ($@"<!DOCTYPE html>
<html><head><meta charset=""utf-8""><title>Karat AppId {id}</title></head><body>
<h1>Karat web application</h1>
<p>AppId: {id}</p>
<p>Firms: {e(string.Join(", ", Firms.Select(f => f.Key + " " + f.Value)))}</p>
<p>Client certificate: {e(subject ?? "none")}</p>
<p><a href=""files/report.pdf"">report.pdf</a></p>
<script>if (window.OSWrapper) window.OSWrapper.runCommandOnWrapper('appId', '{id}');</script>
</body></html>
", 200, "text/html; charset=utf-8");
	}

	string Alive(JObject head, JArray rows)
	{
		string hw = (string)head["hwId"] ?? "", token = (string)head["token"] ?? "";
		bool refresh = regs.TryGetValue(hw, out var reg) && reg.Token != token;
		var firms = new JArray();
		foreach (var r in rows.Skip(1).OfType<JObject>())
		{
			string appId = (string)r["applicationID"] ?? "";
			bool known = sessions.TryGetValue(appId.Split('!').Last(), out var s);
			if (known)
			{
				s.LastAlive = DateTime.Now;
				(s.HwId, s.Firm, s.WebView, s.Window) = (hw, (string)r["firmName"], (string)r["webviewstate"], (string)r["windowstate"]);
			}
			firms.Add(new JObject
			{
				["appId"] = appId,
				["refreshToken"] = refresh ? "true" : "false",
				["responseContent"] = new JObject { ["restartMessage"] = known ? "" : "terminated", ["intervalToRestart"] = known ? 0 : 404 }
			});
		}
		return new JObject { ["serverID"] = ServerId, ["aliveFirms"] = firms }.ToString(Formatting.Indented);
	}

	string Register(JObject head, JArray rows)
	{
		string hw = (string)head["hwId"];
		if (string.IsNullOrEmpty(hw)) return "error: the header names no hwId";
		if (!regs.TryGetValue(hw, out var reg)) regs[hw] = reg = new Reg();
		(reg.Token, reg.Name, reg.Platform, reg.Reason, reg.Time) = ((string)head["regtoken"], (string)head["name"], (string)head["Platform"], (int?)head["reason"] ?? 3, DateTime.Now);
		foreach (var r in rows.Skip(1).OfType<JObject>().Where(r => (string)r["rowType"] == "firm"))
		{
			r.Remove("password");
			reg.Firms[r["firmIndex"] + "/" + r["firmName"]] = r;
		}
		return "ok|" + ServerId;
	}

	(string, int) Configuration(HttpContext ctx, string[] seg, string body)
	{
		var q = ctx.Request.Query;
		int at = Array.FindIndex(seg, s => s.Equals("configuration", StringComparison.OrdinalIgnoreCase));
		string hw = q["hwid"].FirstOrDefault() ?? (at + 1 < seg.Length ? seg[at + 1] : null);
		if (hw == null && body.Length > 0)
			try { hw = (string)JObject.Parse(body)["hwId"]; } catch (JsonException) { hw = body.Trim(); }
		if (string.IsNullOrEmpty(hw)) return ("ERROR: no hardware id", 400);
		string xml = configXml ?? OwnConfiguration(ctx, hw, at > 0 ? seg[at - 1] : "karat");
		return (Encrypt(xml, hw), 200);
	}

	string OwnConfiguration(HttpContext ctx, string hw, string appName)
	{
		string https = ctx.Request.IsHttps ? "true" : "false", port = ctx.Connection.LocalPort.ToString(), on = "true";
		XAttribute a(string n, object v) => new XAttribute(n, v ?? "");
		return new XElement("configuration", a("hardware", hw), a("defaultPosition", 0), a("configprotocol", ctx.Request.Scheme),
			a("configurl", "127.0.0.1"), a("configport", port), a("configappname", appName), a("useUserPin", pinLength > 0 ? on : "false"),
			a("userPinLength", pinLength), a("configadminpass", adminPass), a("allowImplementMode", implementMode ? on : "false"),
			new XElement("connection", a("index", 0), a("description", "Karat 127.0.0.1:" + port), a("serverID", ServerId), a("https", https),
				a("host", "127.0.0.1"), a("port", port), a("appName", appName), a("firmName", Firms.FirstOrDefault().Value),
				a("userName", "user"), a("userPass", ""),
				a("isDefault", on), a("notify", on), a("asnet", version),
				new XElement("firmList", Firms.Select(f => new XElement("firm", a("name", f.Value), a("logo", ""), a("id", f.Key))))))
			.ToString();
	}

	static string Encrypt(string xml, string hw) => ZendaLia.KaratCrypt.EncryptStringToBase64(new ZendaLia.Symmetric(ZendaLia.Symmetric.Provider.DES), xml, hw, Encoding.UTF8);
}
