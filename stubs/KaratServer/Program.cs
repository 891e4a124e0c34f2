// Stands in for the Karat server the app talks to (firm list test, web app page and sessions, notification
// registration, still-alive, log-off, configuration server). Binds 127.0.0.1 only; see README.md.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using KaratServer;

var opt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
for (int i = 0; i < args.Length; i++)
{
	if (!args[i].StartsWith("--")) { Console.Error.WriteLine("unexpected argument: " + args[i]); return 2; }
	opt[args[i].Substring(2)] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";
}
List<Uri> urls;
try { urls = opt.GetValueOrDefault("urls", "http://127.0.0.1:5080").Split(';', StringSplitOptions.RemoveEmptyEntries).Select(u => new Uri(u)).ToList(); }
catch (UriFormatException e) { Console.Error.WriteLine("--urls: " + e.Message); return 2; }
if (urls.Any(u => u.Host != "127.0.0.1" || (u.Scheme != "http" && u.Scheme != "https")))
{
	Console.Error.WriteLine("refused: only http(s)://127.0.0.1:<port> may be bound");
	return 2;
}
var state = new State(opt);
string clientCert = opt.GetValueOrDefault("client-cert");
X509Certificate2 cert = urls.Any(u => u.Scheme == "https") ? SelfSigned() : null;
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k =>
{
	foreach (var u in urls)
		k.Listen(IPAddress.Loopback, u.Port, l =>
		{
			if (u.Scheme != "https") return;
			l.UseHttps(h =>
			{
				h.ServerCertificate = cert;
				if (clientCert == null) return;
				h.ClientCertificateMode = clientCert == "require" ? ClientCertificateMode.RequireCertificate : ClientCertificateMode.AllowCertificate;
				h.AllowAnyClientCertificate();
			});
		});
});
var app = builder.Build();
app.Run(state.Handle);
Console.WriteLine("Karat server stand-in, serverID " + state.ServerId + ", firms " + string.Join(", ", state.Firms.Select(f => f.Key + "=" + f.Value)));
if (cert != null) Console.WriteLine("self-signed certificate " + cert.Subject + " SHA256 " + cert.GetCertHashString(HashAlgorithmName.SHA256));
app.Start();
Console.WriteLine("listening on " + string.Join(" ", urls.Select(u => u.GetLeftPart(UriPartial.Authority))));
app.WaitForShutdown();
return 0;

static X509Certificate2 SelfSigned()
{
	using var rsa = RSA.Create(2048);
	var req = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
	var san = new SubjectAlternativeNameBuilder();
	san.AddIpAddress(IPAddress.Loopback);
	san.AddDnsName("localhost");
	req.CertificateExtensions.Add(san.Build());
	req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
	using var c = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
	return X509CertificateLoader.LoadPkcs12(c.Export(X509ContentType.Pfx), null);
}
