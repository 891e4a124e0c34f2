using System;
using System.Collections.Generic;

namespace ZendaLia
{
	// Rows of the JSON lists AppService posts (Newtonsoft): the member names are the wire names.

	/// <summary>
	/// The two rows sent for one connection open in the main view (ConnectedFirmsInMain value).
	/// </summary>
	public class FirmRequest
	{
		public NotificationRequestItemFirm NotificationRequest { get; set; }
		public AliveRequestItemFirm AliveRequest { get; set; }
	}

	public class AliveRequestItem
	{
		public string rowType;
	}

	public class AliveRequestHeader : AliveRequestItem
	{
		public string hwId, token, name, Platform;
		public int NotificationServersCount;

		public AliveRequestHeader()
		{
			rowType = "header";
		}
	}

	public class AliveRequestItemFirm : AliveRequestItem
	{
		// firmName holds the firm ID.
		public string applicationID, firmName, webviewstate, windowstate;
		public int firmIndex;

		public AliveRequestItemFirm()
		{
			rowType = "firm";
		}
	}

	public class NotificationRequestItem
	{
		public string rowType;
	}

	public class NotificationRequestHeader : NotificationRequestItem
	{
		public string hwId, regtoken, name, Platform;
		public int checkedId, reason, NotificationServersCount;

		public NotificationRequestHeader()
		{
			rowType = "header";
		}
	}

	public class NotificationRequestItemFirm : NotificationRequestItem
	{
		// firmName holds the firm ID; doNotify is "true"/"false".
		public string firmName, password, userId, doNotify = "false";
		public int firmIndex;

		/// <summary>
		/// Servers from this version on take the password as "crypted:" + Crypto(password).
		/// </summary>
		public static readonly Version CryptedPassMinServerVersion = new Version(3, 0);

		public NotificationRequestItemFirm()
		{
			rowType = "firm";
		}

		/// <summary>
		/// The password in the form the server version expects: "crypted:" + Crypto(pass) from
		/// CryptedPassMinServerVersion on; "" (send it plain) below it or for an unknown version.
		/// </summary>
		public static string CryptingPassByServerVersion(string pass, KaratCrypt.ISymmetric symmetric, Version serverVersion)
		{
			return serverVersion != null && serverVersion >= CryptedPassMinServerVersion ? "crypted:" + symmetric.Crypto(pass) : "";
		}
	}

	/// <summary>
	/// The still-alive reply (JSON) of a server.
	/// </summary>
	public class KaratStillAlive
	{
		public string serverID;
		public List<AliveFirm> aliveFirms = new List<AliveFirm>();

		public class AliveFirm
		{
			public string appId, refreshToken = "";
			public ResponseContent responseContent = new ResponseContent();
		}

		public class ResponseContent
		{
			public string restartMessage;
			public int intervalToRestart;
		}
	}

	/// <summary>
	/// One push notification to show (IUtilsPortable.RunNotification).
	/// </summary>
	public class NotificationItem
	{
		public NotificationActionType ActionType { get; set; } = NotificationActionType.ShowActivity;
		// -1: no connection.
		public int FirmIndex { get; set; } = -1;
		public string MiniAppID { get; set; }
		public string FirmID { get; set; }
		public string Header { get; set; }
		// Text, a Base64 image (BigPictureStyle) or "\r\n"-separated lines (InboxStyle).
		public string Content { get; set; }
		public NotificationViewStyle ViewStyle { get; set; }
		public int NotificationID { get; set; }
	}
}
