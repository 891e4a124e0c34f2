// URL shape: <base> = scheme://host:port/appName (GetUrlFromParts), requests go to <base>/<request>; the README lists them.
using System;
using System.Collections.Generic;

namespace ZendaLia
{
	/// <summary>
	/// One configured connection to a firm on a Karat server.
	/// </summary>
	public class FirmConnectionItem
	{
		/// <summary>
		/// Position in the connection list; the detail screen sets it from IndexOf when it saves.
		/// </summary>
		public int Index { get; set; }
		public string Description { get; set; }
		public string CertsAlias { get; set; }
		public string ServerID { get; set; }
		public bool IsHttps { get; set; }
		public string HostAddress { get; set; }
		public int HostPort { get; set; }
		public string HostAddressBackup { get; set; }
		public int HostPortBackup { get; set; }
		public string ApplicationName { get; set; }
		public string FirmName { get; set; }
		public string UserName { get; set; }
		public string UserPass { get; set; } = "";
		public bool IsDefault { get; set; }
		public bool IsAutoStart { get; set; }
		public bool LoginDialog { get; set; }
		public bool IsOauth2 { get; set; }
		public bool ClearOauth2Cookies { get; set; }
		public bool DoNotify { get; set; }
		public bool IsDebugMode { get; set; }
		public Version ASNETServerVersion { get; set; }
		// '!'-joined ids of the app sessions opened on the server; the last one is current.
		public string ApplicationID { get; set; } = "";
		// Keyed by FirmLicenceItem.FirmName.
		public Dictionary<string, FirmLicenceItem> FirmList { get; set; } = new Dictionary<string, FirmLicenceItem>();

		// Runtime only (not in the configuration file).
		public bool IsConnected { get; set; }
		public bool DataReady { get; set; }
		public bool HasConnectError { get; set; }
		public DateTime DisconnectTime { get; set; } = DateTime.MinValue;
		public DateTime FirstStartTime { get; set; } = DateTime.MinValue;
		// Seconds between still-alive requests.
		public int AliveTimeFirmPeriod { get; set; } = 60;
		public NotificationRegisterReason Reason { get; set; } = NotificationRegisterReason.Unknown;

		public string FirmID
		{
			get
			{
				FirmLicenceItem fli;
				// Gives the id of the firm whose name matches FirmName in FirmList, or an empty
				// string when either is null or the name is missing.
				return FirmName != null && FirmList != null && FirmList.TryGetValue(FirmName, out fli) ? fli.FirmID : "";
			}
		}

		public string NotificUrl
		{
			get { return GetUrlString() + "notification"; }
		}

		public string GetUrlString()
		{
			return this.GetUrlFromParts() + "/";
		}

		public string GetAliveUrlString()
		{
			return GetUrlString() + "stillalive";
		}

		/// <summary>
		/// Collects every problem instead of stopping at the first, joined by CRLF. A port of 0
		/// adds "Port 0 is out of range". When all checks pass, error is an empty string.
		/// </summary>
		public bool IsValid(out string error)
		{
			List<string> errors = new List<string>();
			if (String.IsNullOrEmpty(Description))
				errors.Add("Description is empty");
			if (String.IsNullOrEmpty(HostAddress))
				errors.Add("Host address is empty");
			if (HostPort < 1 || HostPort > 65535)
				errors.Add("Port " + HostPort + " is out of range");
			if (String.IsNullOrEmpty(FirmName))
				errors.Add("Firm name is empty");
			error = String.Join("\r\n", errors);
			return errors.Count == 0;
		}
	}

	public static class FirmConnectionItemExtentions
	{
		public static string GetUrlFromParts(this FirmConnectionItem fci)
		{
			return UrlFromParts(fci.IsHttps, fci.HostAddress, fci.HostPort, fci.ApplicationName);
		}

		/// <summary>
		/// The backup address uses the primary's scheme and application name, with only the host
		/// and port taken from the backup fields.
		/// </summary>
		public static string GetUrlFromPartsB(this FirmConnectionItem fci)
		{
			return UrlFromParts(fci.IsHttps, fci.HostAddressBackup, fci.HostPortBackup, fci.ApplicationName);
		}

		static string UrlFromParts(bool https, string host, int port, string appName)
		{
			host = (host ?? "").Trim().TrimEnd('/');
			int slash = host.IndexOf('/');
			string path = slash > -1 ? host.Substring(slash) : "";
			string url = (https ? "https://" : "http://") + (slash > -1 ? host.Substring(0, slash) : host) + (port > 0 ? ":" + port : "") + path;
			return String.IsNullOrEmpty(appName) ? url : url + "/" + appName.Trim('/');
		}
	}

	public class FirmLicenceItem
	{
		public string FirmID { get; set; }
		public string FirmName { get; set; }
		// Base64 image.
		public string FirmLogo { get; set; }
	}

	/// <summary>
	/// A client certificate kept in KaratCompactClient.KaratKeyChain.
	/// </summary>
	public class KaratCertificate
	{
		public string Alias { get; set; }
		public string Pass { get; set; }
		// Base64 of the PKCS#12 bytes.
		public string CertContent { get; set; }
	}
}
