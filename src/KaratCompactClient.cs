/*
 * Keeps one process-wide client object that loads, holds and saves the app's settings in two XML
 * files: a configuration file and a state file. The configuration file holds general settings,
 * firm connections and certificate entries. The state file holds a token, positions, notification
 * counts and connected or disconnected firms. KaratCompactClientInitial must run first: it builds
 * the instance from the injected hardware, file, utility, logger and cipher services, then reads
 * the config file and then the state file. KaratCompactClientReadStateOnly,
 * GetMessagesCountDistinct, SaveCurrentState and SaveConfiguration later re-read or rewrite these
 * files, and SaveStringXmlAsConfiguration imports an encrypted config string and then saves it.
 * SyncRoot serialises initialisation and imports, FileLock pairs file reads with rewrites, and
 * secrets are stored with a "crypted:" prefix through PlatformSymmetric.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading;
using System.Globalization;

namespace ZendaLia
{
	/// <summary>
	/// Sealed singleton with a private constructor, so the only way to obtain an instance is
	/// KaratCompactClientInitial. That method replaces the instance on every call, and Instance
	/// stays null until it has run.
	/// </summary>
	public sealed class KaratCompactClient
	{

		/// <summary>
		/// Guards the two XML files. Every reader in this class holds the read lock while parsing.
		/// SaveConfiguration and SaveCurrentState take the write lock only around
		/// FilePort.WriteFile, after the XML has been built in memory. Because it is an instance
		/// field, a new KaratCompactClientInitial call also brings a new lock.
		/// </summary>
		public ReaderWriterLockSlim FileLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Static monitor held by KaratCompactClientInitial, KaratCompactClientReadStateOnly, the
        /// parse step of SaveStringXmlAsConfiguration and the WebClientHW getter. It is separate
        /// from FileLock, and the save methods do not take it, so a save can run while it is held.
        /// </summary>
        public static object SyncRoot = new Object();

        /// <summary>
        /// Private so that instances come only from KaratCompactClientInitial; the field
        /// initialisers supply the defaults that the file readers later overwrite.
        /// </summary>
        private KaratCompactClient()
        {
        }

		/// <summary>
		/// Returns the volatile static field without locking and without creating anything, so
		/// callers get null before initialisation.
		/// </summary>
		public static KaratCompactClient Instance
		{
			get
			{
				return instance;
			}
		}

		/// <summary>
		/// Builds a fresh instance, wires in the services, then loads the config file and
		/// afterwards the state file, all under SyncRoot. The order matters: the state reader looks
		/// up connections in firmConnectionsList by Index, so connections must already be in place.
		/// Neither file is required, and a read error in either is logged rather than thrown.
		/// </summary>
		public static void KaratCompactClientInitial(IKaratCompactHardware clientHW, IFilePortable fPort, IUtilsPortable utils, ILoggerPortable logger, KaratCrypt.ISymmetric _platformSymmetric)
		{
			lock (SyncRoot)
			{
                // The new object replaces any earlier instance outright; none of the earlier
                // object's data is carried over.
                instance = new KaratCompactClient();
                instance.FilePort = fPort;
				instance.PortableUtils = utils;
				instance.PortableLogger = logger;
				instance.webClientHW = clientHW;
				instance.PlatformSymmetric = _platformSymmetric;
				// Both paths are resolved before either file is touched, and every later read or
				// save in this class uses these same two paths.
				instance.configFilePath = instance.FilePort.FullPathConfig(@"ZendaLiaConfig.xml",false);
                instance.stateFilePath = instance.FilePort.FullPathState(@"ZendaLiaState.xml", false);
                // Without a config file no XML is parsed here. The connection list stays the empty
                // list from the field initialiser, and currentShowingPosition keeps its default of
                // 0 unless the state file supplies one.
                if (!instance.FilePort.Exists(instance.configFilePath))
                {
                    // there is no config xml file
                    instance.webConfigNeeded = true;
                    instance.hardwareID = instance.webClientHW.GetDeviceID();
                    instance.phoneNumber1 = instance.webClientHW.GetPhoneNumber1();
                }
                else
                {
					// The read lock is taken before the marker fix-up and released only in the
					// finally after parsing, so a save on another thread waits until the whole
					// config has been read.
					instance.FileLock.EnterReadLock();
                    XmlReader xr = null;

                    try
                    {
                        // A failure here is only logged, and the file is still handed to XmlReader
                        // below in whatever form it has.
                        correctingBOMInConfigFile(instance.configFilePath);
                    }
                    catch (Exception ex)
                    {
                        instance.PortableLogger.WriteMessageTime("ERROR correctingBOMInConfigFile [{0}] with exception [{1}]", LogType.ERROR, new Object[] { instance.configFilePath, ex.ToString() });
                    }
                    
                    try
                    {
                        xr = XmlReader.Create(instance.configFilePath);
                        // idx counts only connections that are kept, meaning those with a
                        // description. It serves as the fallback Index and as the position
                        // compared with defaultPosition when choosing the default connection.
                        Int32 idx = 0;
                        // Assumed undefined until a configuration element carries a
                        // defaultPosition that parses to something other than -1.
                        instance.undefinedDefPosition = true;
                        // One flat pass over all nodes, matching elements by name wherever they
                        // sit. MoveToAttribute leaves the reader on an attribute, and the next
                        // Read continues after the owning element.
                        while ( xr.Read())
                        {
                            // The configuration element replaces firmConnectionsList with a new
                            // list, so connections read before a second such element would be
                            // discarded. Each attribute is optional; a missing one leaves the
                            // field's current value.
                            if (xr.Name == "configuration" &&
                                xr.NodeType == XmlNodeType.Element)
                            {
								// initializes firm connection list
								instance.firmConnectionsList = new List<FirmConnectionItem>();
                                if (xr.MoveToAttribute("hardware"))
                                {
                                    instance.hardwareID = xr.Value;
                                }
                                if (xr.MoveToAttribute("phone"))
                                {
									instance.phoneNumber1 = xr.Value;
                                }
                                if (xr.MoveToAttribute("locale"))
                                {
                                    instance.strLocale = xr.Value.ToLowerInvariant();
                                }
                                // Worked cases: defaultPosition="2" gives position 2 and defined;
                                // "-1" gives -1 and undefined; "abc" or a missing attribute also
                                // gives -1 and undefined.
                                if (xr.MoveToAttribute("defaultPosition"))
                                {
                                    Int32 idd = -1;
                                    if (Int32.TryParse(xr.Value, out idd))
                                    {
                                        instance.defaultFirmConnectionPosition = idd;
                                        instance.undefinedDefPosition = (idd == -1);
                                    }
                                    else
                                    {
                                        instance.defaultFirmConnectionPosition = -1;
                                        instance.undefinedDefPosition = true;
                                    }
                                }
                                else
                                {
                                    instance.defaultFirmConnectionPosition = -1;
                                    instance.undefinedDefPosition = true;
                                }
								if (xr.MoveToAttribute("configprotocol"))
								{
									instance.defaultConfigFirmProtocol = xr.Value;
								}
								if (xr.MoveToAttribute("configurl"))
								{
									instance.defaultConfigFirmUrl = xr.Value;
								}
								// A configport that does not parse becomes 99. A missing attribute
								// leaves the field at its default of 0.
								if (xr.MoveToAttribute("configport"))
								{
									Int32 idd = 99;
									if (Int32.TryParse(xr.Value, out idd))
									{
										instance.defaultConfigFirmPort = idd;
									}
									else
									{
										instance.defaultConfigFirmPort = 99;
									}
								}
								if (xr.MoveToAttribute("configappname"))
								{
									instance.defaultConfigFirmAppName = xr.Value;
								}
								// Configuration-level flags are compared ignoring case because
								// SaveConfiguration writes them with Boolean.ToString, which gives
								// "True" or "False".
								if (xr.MoveToAttribute("configoauth"))
								{
									instance.defaultConfigFirmOauth = String.Equals( xr.Value, "true", StringComparison.OrdinalIgnoreCase );
								}
								// Unlike the passwords, userPin is stored and read without the
								// "crypted:" prefix.
								if (xr.MoveToAttribute("userPin"))
								{
                                    instance.userPin= xr.Value;
								}
                                if (xr.MoveToAttribute("useUserPin"))
                                {
                                    instance.bUseUserPinFromServer = String.Equals(xr.Value, "true", StringComparison.OrdinalIgnoreCase);
                                }
                                if (xr.MoveToAttribute("configadminpass"))
								{
									// SaveConfiguration writes it as "crypted:" + PlatformSymmetric.Crypto;
									// a value without the prefix is taken as plain text.
									instance.defaultConfigFirmAdminPass = xr.Value.StartsWith("crypted:", StringComparison.Ordinal) ? instance.PlatformSymmetric.Decode(xr.Value.Remove(0, 8)) : xr.Value;
								}
								// A non-numeric userPinLength leaves the previous value, which is
								// 0 by default.
								if (xr.MoveToAttribute("userPinLength"))
								{
									Int32 iup = 0;
									if (Int32.TryParse(xr.Value, out iup))
									{
										instance.userPinLengthServer = iup;
									}
								}
								if (xr.MoveToAttribute("preferFingerPrint"))
								{
									instance.preferFingerPrintAuthentication = String.Equals(xr.Value, "true", StringComparison.OrdinalIgnoreCase);
								}
                                if (xr.MoveToAttribute("allowImplementMode"))
                                {
                                    instance.bAllowImplementMode = String.Equals(xr.Value, "true", StringComparison.OrdinalIgnoreCase);
                                }
                                // These display flags start as true in their field initialisers,
                                // so only an attribute that is present and not "true" turns one
                                // off.
                                if (xr.MoveToAttribute("isFullScreenMode"))
                                {
                                    instance.isFullScreenMode = String.Equals(xr.Value, "true", StringComparison.OrdinalIgnoreCase);
                                }
                                if (xr.MoveToAttribute("isLightFlashOn"))
                                {
                                    instance.isLightFlashOn = String.Equals(xr.Value, "true", StringComparison.OrdinalIgnoreCase);
                                }
                                if (xr.MoveToAttribute("isBeepOn"))
                                {
                                    instance.isBeepOn = String.Equals(xr.Value, "true", StringComparison.OrdinalIgnoreCase);
                                }
                            }

                            // Each connection element becomes a FirmConnectionItem with its own
                            // empty FirmList, keyed by firm name.
                            if (xr.Name == "connection" &&
                                xr.NodeType == XmlNodeType.Element)
                            {
                                FirmConnectionItem fci = new FirmConnectionItem();
                                fci.FirmList = new Dictionary<String, FirmLicenceItem>();
                                // An index attribute that parses wins; otherwise the running idx
                                // is used. Example: with no index attributes, the first two kept
                                // connections get Index 0 and 1.
                                if (xr.MoveToAttribute("index"))
                                {
                                    Int32 idd = 0;
                                    if (Int32.TryParse(xr.Value, out idd))
                                    {
                                        fci.Index = idd;
                                    }
                                    else
                                    {
                                        fci.Index = idx;
                                    }
                                }
                                else
                                {
                                    fci.Index = idx;
                                }
                                if (xr.MoveToAttribute("description"))
                                {
                                    fci.Description = xr.Value;
                                }
                                if (xr.MoveToAttribute("certsAlias"))
                                {
                                    fci.CertsAlias = xr.Value;
                                }
                                if (xr.MoveToAttribute("serverID"))
                                {
                                    fci.ServerID= xr.Value;
                                }
                                // Connection-level flags are written by SaveConfiguration as
                                // lowercase "true"/"false" and compared exactly here, so a value
                                // of "True" reads as false.
                                if (xr.MoveToAttribute("https"))
                                {
                                    fci.IsHttps = ((xr.Value == "true") ? true : false);
                                }
                                if (xr.MoveToAttribute("host"))
                                {
                                    fci.HostAddress = xr.Value;
                                }
                                // A port that does not parse leaves HostPort as FirmConnectionItem
                                // initialised it; the backup port below follows the same rule.
                                if (xr.MoveToAttribute("port"))
                                {
                                    Int32 iport = 0;
                                    if (Int32.TryParse(xr.Value, out iport))
                                    {
                                        fci.HostPort = iport;
                                    }
                                }
                                if (xr.MoveToAttribute("hostB"))
                                {
                                    fci.HostAddressBackup = xr.Value;
                                }
                                if (xr.MoveToAttribute("portB"))
                                {
                                    Int32 iport = 0;
                                    if (Int32.TryParse(xr.Value, out iport))
                                    {
                                        fci.HostPortBackup = iport;
                                    }
                                }
                                if (xr.MoveToAttribute("appName"))
                                {
                                    fci.ApplicationName = xr.Value;
                                }
                                if (xr.MoveToAttribute("firmName"))
                                {
                                    fci.FirmName = xr.Value;
                                }
                                if (xr.MoveToAttribute("userName"))
                                {
                                    fci.UserName = xr.Value.Replace("\\", "\\");
                                }
                                // A value containing "crypted:" has its first eight characters,
                                // the length of that prefix, removed and the rest decoded with
                                // PlatformSymmetric. An empty remainder gives an empty password
                                // without calling Decode, and a value without the prefix is used
                                // as plain text.
                                if (xr.MoveToAttribute("userPass"))
                                {
									String sAccessLicencePass = xr.Value;
                                    if (sAccessLicencePass.IndexOf("crypted:") > -1)
									{
										sAccessLicencePass = sAccessLicencePass.Remove(0, 8);
                                        if (!String.IsNullOrEmpty(sAccessLicencePass))
										{
											fci.UserPass = instance.PlatformSymmetric.Decode(sAccessLicencePass);
										}
										else
										{
											fci.UserPass = "";
										}                                        
									}
									else
									{
                                        fci.UserPass = xr.Value;
									}
                                }
                                if (xr.MoveToAttribute("isDefault"))
                                {
                                    fci.IsDefault = ((xr.Value == "true") ? true : false);
                                }
                                if (xr.MoveToAttribute("isAutoStart"))
                                {
                                    fci.IsAutoStart = ((xr.Value == "true") ? true : false);
                                }
                                if (xr.MoveToAttribute("LoginDialog"))
                                {
                                    fci.LoginDialog = ((xr.Value == "true") ? true : false);
                                }
								if (xr.MoveToAttribute("LoginOauth2"))
								{
									fci.IsOauth2 = ((xr.Value == "true") ? true : false);
								}
								if (xr.MoveToAttribute("ClearOauth2"))
								{
									fci.ClearOauth2Cookies = ((xr.Value == "true") ? true : false);
								}
								if (xr.MoveToAttribute("notify"))
                                {
                                    fci.DoNotify = ((xr.Value == "true") ? true : false);
                                }
                                if (xr.MoveToAttribute("debugMode"))
                                {
                                    fci.IsDebugMode = ((xr.Value == "true") ? true : false);
                                }
								// A non-empty asnet value is parsed by System.Version, which
								// throws on malformed text. The exception goes to the catch below
								// and ends parsing of the file. The version is used later when the
								// state file's passwords are handled.
								if (xr.MoveToAttribute("asnet"))
								{
									if (!String.IsNullOrEmpty(xr.Value))
									{
                                        fci.ASNETServerVersion = new Version(xr.Value);
									}
									else
									{
                                        fci.ASNETServerVersion = null;
									}
								}
								// appID is only taken when non-empty, so an empty attribute leaves
								// ApplicationID as initialised.
								if (xr.MoveToAttribute("appID"))
								{
                                    if (!String.IsNullOrEmpty(xr.Value))
									{
                                        fci.ApplicationID= xr.Value;
									}
								}
								// read List of Firms
								if (xr.ReadToFollowing("firmList"))
								{
									if (xr.ReadToDescendant("firm"))
									{
										do
										{
											String sFirmName = "";
											String sFirmLogo = "";
											String sFirmID= "";
											if (xr.MoveToAttribute("name"))
											{
												sFirmName = xr.Value;
											}
											if (xr.MoveToAttribute("logo"))
											{
												sFirmLogo = xr.Value;
											}
											if (xr.MoveToAttribute("id"))
											{
												sFirmID = xr.Value;
											}
                                            fci.FirmList.Add(sFirmName, new FirmLicenceItem() { FirmID = sFirmID, FirmName = sFirmName, FirmLogo= sFirmLogo });
										}
										while (xr.ReadToNextSibling("firm"));
									}
								}
                                // Connections without a description are dropped and do not advance
                                // idx.
                                if (!(String.IsNullOrEmpty(fci.Description)))
                                {
									instance.firmConnectionsList.Add(fci);
                                    // A connection keeps IsDefault only if it sits at the defined
                                    // default position, counted by idx among kept connections
                                    // rather than by its Index. Example: defaultPosition="1" and
                                    // three described connections all marked isDefault. The first
                                    // (idx 0) is cleared, the second (idx 1) becomes
                                    // DefaultFirmConnection, and the third (idx 2) is cleared.
                                    // When the position is undefined, no default is chosen and
                                    // every isDefault flag stays as read.
                                    if (fci.IsDefault && !instance.undefinedDefPosition && idx == instance.defaultFirmConnectionPosition)
                                    {
										instance.defaultFirmConnection = fci;
										instance.defaultFirmConnectionPosition = idx;
                                    }
									else if (fci.IsDefault && !instance.undefinedDefPosition && idx != instance.defaultFirmConnectionPosition)
									{
										fci.IsDefault = false;
									}
                                    idx += 1;
                                }
                            }
                            // Each certAlias element becomes a key-chain entry. Its password
                            // follows the same prefix rule as userPass.
                            if (xr.Name == "certAlias" && xr.NodeType == XmlNodeType.Element)
                            {
                                KaratCertificate karatCrt = new KaratCertificate();
                                if (xr.MoveToAttribute("alias"))
                                {
                                    karatCrt.Alias = xr.Value;
                                }
                                if (xr.MoveToAttribute("pwd"))
                                {
                                    String sAccessLicencePass = xr.Value;
                                    if (sAccessLicencePass.IndexOf("crypted:") > -1)
                                    {
                                        sAccessLicencePass = sAccessLicencePass.Remove(0, 8);
                                        karatCrt.Pass = instance.PlatformSymmetric.Decode(sAccessLicencePass);
                                    }
                                    else
                                    {
                                        karatCrt.Pass = xr.Value;
                                    }
                                }
                                // Only the node right after the start tag is examined, and it is
                                // taken as certificate content only if it is CDATA.
                                if (xr.Read())
                                {
                                    if (xr.NodeType == XmlNodeType.CDATA)
                                    {
                                        karatCrt.CertContent = xr.Value;
                                    }
                                }
                                // Indexer assignment, so a later certAlias with the same alias
                                // replaces the earlier entry.
                                instance.karatKeyChain[karatCrt.Alias] = karatCrt;
                            }
                        }
                    }
                    catch (Exception _e)
                    {
						// Any parse error is logged and stops reading, but everything read up to
						// that point stays on the instance. Unlike the state file, the config file
						// is not deleted on failure.
						instance.PortableLogger.WriteMessageTime("ERROR reading ConfigFile [{0}] with exception [{1}]", LogType.ERROR, new Object[] { instance.configFilePath, _e.ToString() });
						if (xr != null)
						{
							xr.Dispose();
							xr = null;
						}
					}
					finally
					{
						if (xr != null)
						{
							xr.Dispose();
							xr = null;
						}
						// Released whether parsing succeeded or failed, matching the EnterReadLock
						// taken before the fix-up.
						instance.FileLock.ExitReadLock();
					}
					// Identifiers missing from the file are filled from the hardware, as in the
					// branch with no config file.
					if(String.IsNullOrEmpty(instance.hardwareID))
					{
                        instance.hardwareID = instance.webClientHW.GetDeviceID();
                    }
                    if (String.IsNullOrEmpty(instance.phoneNumber1))
                    {
                        instance.phoneNumber1 = instance.webClientHW.GetPhoneNumber1();
                    }
                    // A config file that yields no described connection is treated like a missing
                    // one.
                    if (instance.firmConnectionsList.Count == 0)
                    {
                        instance.webConfigNeeded = true;
                    }

                    // Start by showing the default position; a currentShowingPosition in the state
                    // file, read next, overrides it.
                    instance.currentShowingPosition = instance.defaultFirmConnectionPosition;
                }
				

                // state file
				if (instance.FilePort.Exists(instance.stateFilePath))
				{
					// The state file is read whether or not a config file exists. Its lookups into
					// firmConnectionsList simply find nothing when that list is empty.
					instance.FileLock.EnterReadLock();
                    try
					{
                        correctingBOMInConfigFile(instance.stateFilePath);
                    }
					catch (Exception ex)
					{
						instance.PortableLogger.WriteMessageTime("ERROR correctingBOMInConfigFile_STATE [{0}] with exception [{1}]", LogType.ERROR, new Object[] { instance.stateFilePath, ex.ToString() });
					}
					XmlReader xrs = null;
                    try
                    {
                        xrs = XmlReader.Create(instance.stateFilePath);
                        while (xrs.Read())
                        {
                            // The status element carries scalar state. Each attribute is optional,
                            // and a value that does not parse leaves the current field value.
                            if (xrs.Name == "status" &&
                                xrs.NodeType == XmlNodeType.Element)
                            {
                                if (xrs.MoveToAttribute("fcmtoken"))
                                {
                                    instance.fcmToken = xrs.Value;
                                }
                                if (xrs.MoveToAttribute("currentShowingPosition"))
                                {
                                    Int32 idd = 0;
                                    if (Int32.TryParse(xrs.Value, out idd))
                                    {
                                        instance.currentShowingPosition = idd;
                                    }
                                }
                                if (xrs.MoveToAttribute("undefinedDefPosition"))
                                {
                                    // This overrides the undefinedDefPosition derived from the
                                    // config's defaultPosition above.
                                    instance.undefinedDefPosition = ((xrs.Value == "true") ? true : false);
                                }
                                if (xrs.MoveToAttribute("netType"))
                                {
                                    Int32 idd = 0;
                                    if (Int32.TryParse(xrs.Value, out idd))
                                    {
                                        // The integer written by SaveCurrentState is cast straight
                                        // back to NetworkType.
                                        instance.netType = (NetworkType)idd;
                                    }
                                }
                                if (xrs.MoveToAttribute("isScreenLocked"))
                                {
                                    instance.isScreenLocked = ((xrs.Value == "true") ? true : false);
                                }
                            }

                            if (xrs.Name == "notificationsCountList" && xrs.NodeType == XmlNodeType.Element)
                            {
                                // A fresh dictionary is created here, and Add throws on a repeated
                                // key, which leads to the catch that deletes the state file. An
                                // entry needs a non-empty key and a count of 0 or more; count="-3"
                                // or count="x" is skipped.
                                instance.notificationsCount = new Dictionary<String, Int32>();
                                if (xrs.ReadToDescendant("notificationCount"))
                                {
                                    do
                                    {
                                        String keyValue = "";
                                        Int32 intValue = -1;
                                        if (xrs.MoveToAttribute("key"))
                                        {
                                            keyValue = xrs.Value;
                                        }
                                        if (xrs.MoveToAttribute("count"))
                                        {
                                            Int32 t = 0;
                                            if (Int32.TryParse(xrs.Value, out t))
                                            {
                                                intValue = t;
                                            }
                                        }
                                        if (!String.IsNullOrEmpty(keyValue) && intValue > -1)
                                        {
                                            instance.notificationsCount.Add(keyValue, intValue);
                                        }
                                    }
                                    while (xrs.ReadToNextSibling("notificationCount"));
                                }
                            }

                            if (xrs.Name == "connectedFirmsInMain" && xrs.NodeType == XmlNodeType.Element)
                            {
                                // initializes connected firms
                                instance.connectedFirmsInMain = new Dictionary<string, FirmRequest>();
                                if (xrs.ReadToDescendant("connectedFirm"))
                                {
                                    do
                                    {
                                        // Each connectedFirm yields a FirmRequest pairing a
                                        // notification item and an alive item that share firmId
                                        // and cdx.
                                        FirmRequest fR = new FirmRequest();
                                        NotificationRequestItemFirm nrif = new NotificationRequestItemFirm();
                                        AliveRequestItemFirm arif = new AliveRequestItemFirm();

                                        nrif.rowType = "firm";

                                        String sKeyValue = "";
                                        if (xrs.MoveToAttribute("key"))
                                        {
                                            sKeyValue = xrs.Value;
                                        }
                                        if (xrs.MoveToAttribute("appId"))
                                        {
                                            arif.applicationID = xrs.Value;
                                        }
                                        if (xrs.MoveToAttribute("firmId"))
                                        {
                                            nrif.firmName = xrs.Value;
                                            arif.firmName = xrs.Value;
                                        }
                                        if (xrs.MoveToAttribute("p"))
                                        {
                                            nrif.password = xrs.Value;
                                        }
                                        if (xrs.MoveToAttribute("u"))
                                        {
                                            nrif.userId = xrs.Value;
                                        }
                                        if (xrs.MoveToAttribute("cdx"))
                                        {
                                            Int32 i = 0;
                                            if (Int32.TryParse(xrs.Value, out i))
                                            {
                                                nrif.firmIndex= i;
                                                arif.firmIndex = i;
                                            }
                                        }

                                        // The matching connection is the one whose Index equals
                                        // cdx. When none matches, the stored password is left
                                        // exactly as read.
                                        FirmConnectionItem firmci = instance.firmConnectionsList.Where(f => f.Index == nrif.firmIndex).FirstOrDefault();

                                        if (firmci != null)
                                        {
                                            if (firmci.ASNETServerVersion!=null)
                                            { 
                                                // CryptingPassByServerVersion is given the
                                                // connection's UserPass and server version. When it
                                                // yields nothing or only the bare prefix, a prefixed
                                                // state password is decoded to plain text; otherwise
                                                // it stays in its stored, possibly prefixed, form.
                                                string crPass = NotificationRequestItemFirm.CryptingPassByServerVersion(firmci.UserPass, instance.PlatformSymmetric, firmci.ASNETServerVersion);
                                                if (String.IsNullOrEmpty(crPass) || crPass == "crypted:")
                                                {
                                                    if (nrif.password != null && nrif.password.StartsWith("crypted:", StringComparison.Ordinal))
                                                    {
                                                        String pwd = nrif.password.Remove(0, 8);
                                                        nrif.password = instance.PlatformSymmetric.Decode(pwd);
                                                    }
                                                }
                                            }
                                        }

                                        if (xrs.MoveToAttribute("vs"))
                                        {
                                            arif.webviewstate = xrs.Value;
                                        }
                                        if (xrs.MoveToAttribute("ws"))
                                        {
                                            arif.windowstate = xrs.Value;
                                        }
                                        if (xrs.MoveToAttribute("doNotify"))
                                        {
                                            nrif.doNotify = xrs.Value;
                                        }

                                        fR.NotificationRequest = nrif;
                                        fR.AliveRequest = arif;

                                        // An entry needs both a key and an appId. Add throws on a
                                        // duplicate key, which deletes the state file through the
                                        // catch, whereas KaratCompactClientReadStateOnly
                                        // overwrites duplicates instead.
                                        if (!String.IsNullOrEmpty(sKeyValue) && !String.IsNullOrEmpty(arif.applicationID))
                                        {
                                            instance.connectedFirmsInMain.Add(sKeyValue, fR);
                                        }
                                    }
                                    while (xrs.ReadToNextSibling("connectedFirm"));
                                }
                            }

                            // Each disconnectedFirm sets DisconnectTime on the connection with the
                            // same Index. Unknown indexes and times that do not match the exact
                            // format are ignored silently.
                            if (xrs.Name == "disconnectedFirms" && xrs.NodeType == XmlNodeType.Element)
                            {
                                if (xrs.ReadToDescendant("disconnectedFirm"))
                                {
                                    do
                                    {
                                        FirmConnectionItem fci = null;
                                        if (xrs.MoveToAttribute("index"))
                                        {
                                            Int32 iv = 0;
                                            if (Int32.TryParse(xrs.Value, out iv))
                                            {
                                                FirmConnectionItem fi = instance.firmConnectionsList.Where(f => f.Index == iv).FirstOrDefault();
                                                if (fi != null)
                                                {
                                                    fci = fi;
                                                }
                                            }
                                        }
                                        if (xrs.MoveToAttribute("disTime"))
                                        {
                                            //04.08.2018 10:23:31
                                            DateTime dt = DateTime.MinValue;
                                            // This is the same invariant-culture format
                                            // SaveCurrentState writes, so a saved time reads back
                                            // unchanged at one-second precision.
                                            if (DateTime.TryParseExact(xrs.Value, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                                            {
                                                if (fci != null)
                                                {
                                                    fci.DisconnectTime = dt;
                                                }
                                            }
                                        }
                                    }
                                    while (xrs.ReadToNextSibling("disconnectedFirm"));
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any error while reading the state is logged and the state file deleted,
                        // so the next load starts without it. Values already read stay on the
                        // instance.
                        instance.PortableLogger.WriteMessageTime("ERROR reading ConfigStateFile [{0}] with exception [{1}]", LogType.ERROR, new Object[] { instance.stateFilePath, ex.ToString() });
						if (xrs != null)
						{
							xrs.Dispose();
							xrs = null;
						}
						try
                        {
                            instance.FilePort.DeleteFile(instance.stateFilePath);
                        }
                        catch (Exception exx)
                        {
                            instance.PortableLogger.WriteMessageTime("ERROR DeleteFile [{0}] in KaratCompactClientInitial with exception [{1}]", LogType.ERROR, new Object[] { instance.stateFilePath, exx.ToString() });
                        }

					}
					finally
					{
						if (xrs != null)
						{
							xrs.Dispose();
							xrs = null;
						}
						// Released after the reader is disposed, whether reading succeeded or not.
						instance.FileLock.ExitReadLock();
					}
				}                
            }
        }

        /// <summary>
        /// Re-reads only the state file into the existing instance under SyncRoot, without touching
        /// the config or replacing the connection list. It returns at once when there is no
        /// instance, and leaves in-memory state unchanged when the state file is missing.
        /// </summary>
        public static void KaratCompactClientReadStateOnly()
        {
            if (instance == null)
            {
                return;
            }
            lock (SyncRoot)
            {
                if (instance.FilePort.Exists(instance.stateFilePath))
                {
                    instance.FileLock.EnterReadLock();
                    try
                    {
                        correctingBOMInConfigFile(instance.stateFilePath);
                    }
                    catch (Exception ex)
                    {
                        instance.PortableLogger.WriteMessageTime("ERROR correctingBOMInConfigFile_STATE [{0}] with exception [{1}]", LogType.ERROR, new Object[] { instance.stateFilePath, ex.ToString() });
                    }
                    XmlReader xrs = null;
                    try
                    {
                        xrs = XmlReader.Create(instance.stateFilePath);
                        while (xrs.Read())
                        {
                            if (xrs.Name == "status" &&
                                xrs.NodeType == XmlNodeType.Element)
                            {
                                if (xrs.MoveToAttribute("fcmtoken"))
                                {
                                    instance.fcmToken = xrs.Value;
                                }
                                if (xrs.MoveToAttribute("currentShowingPosition"))
                                {
                                    Int32 idd = 0;
                                    if (Int32.TryParse(xrs.Value, out idd))
                                    {
                                        instance.currentShowingPosition = idd;
                                    }
                                }
                                if (xrs.MoveToAttribute("undefinedDefPosition"))
                                {
                                    instance.undefinedDefPosition = ((xrs.Value == "true") ? true : false);
                                }
                                if (xrs.MoveToAttribute("netType"))
                                {
                                    Int32 idd = 0;
                                    if (Int32.TryParse(xrs.Value, out idd))
                                    {
                                        instance.netType = (NetworkType)idd;
                                    }
                                }
                                if (xrs.MoveToAttribute("isScreenLocked"))
                                {
                                    instance.isScreenLocked = ((xrs.Value == "true") ? true : false);
                                }
                            }

                            if (xrs.Name == "notificationsCountList" && xrs.NodeType == XmlNodeType.Element)
                            {
                                // Counts are merged rather than replaced. Keys in the file
                                // overwrite their counts through the indexer, and keys absent from
                                // the file keep their current values.
                                if (instance.notificationsCount == null)
                                {
                                    instance.notificationsCount = new Dictionary<String, Int32>();
                                }
                                if (xrs.ReadToDescendant("notificationCount"))
                                {
                                    do
                                    {
                                        String keyValue = "";
                                        Int32 intValue = -1;
                                        if (xrs.MoveToAttribute("key"))
                                        {
                                            keyValue = xrs.Value;
                                        }
                                        if (xrs.MoveToAttribute("count"))
                                        {
                                            Int32 t = 0;
                                            if (Int32.TryParse(xrs.Value, out t))
                                            {
                                                intValue = t;
                                            }
                                        }
                                        if (!String.IsNullOrEmpty(keyValue) && intValue > -1)
                                        {
                                            instance.notificationsCount[keyValue] = intValue;
                                        }
                                    }
                                    while (xrs.ReadToNextSibling("notificationCount"));
                                }
                            }

                            if (xrs.Name == "connectedFirmsInMain" && xrs.NodeType == XmlNodeType.Element)
                            {
                                // re-initializes connected firms
                                instance.connectedFirmsInMain = new Dictionary<string, FirmRequest>();
                                // Unlike the initial load, duplicate keys overwrite through the
                                // indexer. A matching connection that has a server version is also
                                // marked IsConnected.
                                if (xrs.ReadToDescendant("connectedFirm"))
                                {
                                    do
                                    {
                                        FirmRequest fR = new FirmRequest();
                                        NotificationRequestItemFirm nrif = new NotificationRequestItemFirm();
                                        AliveRequestItemFirm arif = new AliveRequestItemFirm();

                                        nrif.rowType = "firm";

                                        String sKeyValue = "";
                                        if (xrs.MoveToAttribute("key"))
                                        {
                                            sKeyValue = xrs.Value;
                                        }
                                        if (xrs.MoveToAttribute("appId"))
                                        {
                                            arif.applicationID = xrs.Value;
                                        }
                                        if (xrs.MoveToAttribute("firmId"))
                                        {
                                            nrif.firmName = xrs.Value;
                                            arif.firmName = xrs.Value;
                                        }
                                        if (xrs.MoveToAttribute("p"))
                                        {
                                            nrif.password = xrs.Value;
                                        }
                                        if (xrs.MoveToAttribute("u"))
                                        {
                                            nrif.userId = xrs.Value;
                                        }
                                        if (xrs.MoveToAttribute("cdx"))
                                        {
                                            Int32 i = 0;
                                            if (Int32.TryParse(xrs.Value, out i))
                                            {
                                                nrif.firmIndex = i;
                                                arif.firmIndex = i;
                                            }
                                        }

                                        FirmConnectionItem firmci = instance.firmConnectionsList.Where(f => f.Index == nrif.firmIndex).FirstOrDefault();

                                        if (firmci != null)
                                        {
                                            if (firmci.ASNETServerVersion != null)
                                            {
                                                // IsConnected is set only here and is not reset
                                                // anywhere in this class, so a connection marked
                                                // once stays marked across later re-reads.
                                                firmci.IsConnected = true;
                                                string crPass = NotificationRequestItemFirm.CryptingPassByServerVersion(firmci.UserPass, instance.PlatformSymmetric, firmci.ASNETServerVersion);
                                                if (String.IsNullOrEmpty(crPass) || crPass == "crypted:")
                                                {
                                                    if (nrif.password != null && nrif.password.StartsWith("crypted:", StringComparison.Ordinal))
                                                    {
                                                        String pwd = nrif.password.Remove(0, 8);
                                                        nrif.password = instance.PlatformSymmetric.Decode(pwd);
                                                    }
                                                }
                                            }
                                        }

                                        if (xrs.MoveToAttribute("vs"))
                                        {
                                            arif.webviewstate = xrs.Value;
                                        }
                                        if (xrs.MoveToAttribute("ws"))
                                        {
                                            arif.windowstate = xrs.Value;
                                        }
                                        if (xrs.MoveToAttribute("doNotify"))
                                        {
                                            nrif.doNotify = xrs.Value;
                                        }

                                        fR.NotificationRequest = nrif;
                                        fR.AliveRequest = arif;

                                        if (!String.IsNullOrEmpty(sKeyValue) && !String.IsNullOrEmpty(arif.applicationID))
                                        {
                                            // Indexer assignment: a repeated key keeps the last
                                            // entry instead of throwing.
                                            instance.connectedFirmsInMain[sKeyValue] = fR;
                                        }
                                    }
                                    while (xrs.ReadToNextSibling("connectedFirm"));
                                }
                            }

                            // As in the initial load, connectedFirmsInMain is not reset here, so
                            // the connected entries just read are kept.
                            if (xrs.Name == "disconnectedFirms" && xrs.NodeType == XmlNodeType.Element)
                            {
                                if (xrs.ReadToDescendant("disconnectedFirm"))
                                {
                                    do
                                    {
                                        FirmConnectionItem fci = null;
                                        if (xrs.MoveToAttribute("index"))
                                        {
                                            Int32 iv = 0;
                                            if (Int32.TryParse(xrs.Value, out iv))
                                            {
                                                FirmConnectionItem fi = instance.firmConnectionsList.Where(f => f.Index == iv).FirstOrDefault();
                                                if (fi != null)
                                                {
                                                    fci = fi;
                                                }
                                            }
                                        }
                                        if (xrs.MoveToAttribute("disTime"))
                                        {
                                            //04.08.2018 10:23:31
                                            DateTime dt = DateTime.MinValue;
                                            if (DateTime.TryParseExact(xrs.Value, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                                            {
                                                if (fci != null)
                                                {
                                                    fci.DisconnectTime = dt;
                                                }
                                            }
                                        }
                                    }
                                    while (xrs.ReadToNextSibling("disconnectedFirm"));
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Same failure rule as the initial load: log the error, then delete the
                        // state file.
                        instance.PortableLogger.WriteMessageTime("ERROR reading ConfigStateFile [{0}] with exception [{1}]", LogType.ERROR, new Object[] { instance.stateFilePath, ex.ToString() });
                        if (xrs != null)
                        {
                            xrs.Dispose();
                            xrs = null;
                        }
                        try
                        {
                            instance.FilePort.DeleteFile(instance.stateFilePath);
                        }
                        catch (Exception exx)
                        {
                            instance.PortableLogger.WriteMessageTime("ERROR DeleteFile [{0}] in KaratCompactClientInitial with exception [{1}]", LogType.ERROR, new Object[] { instance.stateFilePath, exx.ToString() });
                        }

                    }
                    finally
                    {
                        if (xrs != null)
                        {
                            xrs.Dispose();
                            xrs = null;
                        }
                        instance.FileLock.ExitReadLock();
                    }
                }
            }
        }

        /// <summary>
        /// Makes sure the file at fPath begins with the three bytes EF BB BF. A file already
        /// starting with them is left alone; any other file is rewritten as those bytes followed by
        /// its old content. Example: a 10-byte file without them becomes 13 bytes, and an empty
        /// file becomes just the 3 bytes. Exceptions go to the caller, and every caller logs them
        /// and continues.
        /// </summary>
        private static void correctingBOMInConfigFile(string fPath)
		{
			Byte[] newByteData = null;
			using (FileStream fs = new FileStream(fPath, FileMode.Open))
			{
				// The whole file is loaded at once, so the check and the copy work on its full
				// length.
				Byte[] byteData = new Byte[fs.Length];
				fs.Read(byteData, 0, byteData.Length);
				if (byteData.Length >= 3 && byteData[0] == 0xef && byteData[1] == 0xbb && byteData[2] == 0xbf)
				{
					// Returning inside using still closes the stream, and newByteData stays null,
					// so no write follows.
					return;
				}
				else
				{
					newByteData = new byte[byteData.Length + 3];
					newByteData[0] = 0xef;
					newByteData[1] = 0xbb;
					newByteData[2] = 0xbf;
					Array.Copy(byteData, 0, newByteData, 3, byteData.Length);
				}
			}

			if (newByteData != null)
			{
				// FileMode.Create truncates the file, which is then rewritten in full after the
				// reading stream has been closed.
				using (FileStream fs = new FileStream(fPath, FileMode.Create))
				{
					fs.Write(newByteData, 0, newByteData.Length);
				}
			}
		}

        /// <summary>
        /// Serialises the settings, connections and key chain to XML in memory and writes the bytes
        /// to ConfigFilePath. It takes no SyncRoot and catches nothing. Any exception from the
        /// writer, the cipher or FilePort reaches the caller after the finally has disposed the
        /// writer and released the write lock if held.
        /// </summary>
        public void SaveConfiguration()
		{
            MemoryStream ms = null;
            XmlWriter xw = null;
            try
            {
                if (String.IsNullOrEmpty(instance.hardwareID))
                {
                    instance.hardwareID = instance.webClientHW.GetDeviceID();
                }
                // hardwareID is fetched only when empty, but the phone number is refreshed from
                // the hardware on every save.
                instance.phoneNumber1 = instance.webClientHW.GetPhoneNumber1();
				ms = new MemoryStream();
                // Unlike the state file, an XML declaration is written; the indent and CRLF
                // settings only shape the text.
                xw = XmlWriter.Create(ms, new XmlWriterSettings
                {
                    Encoding = Encoding.UTF8,
                    CheckCharacters = false,
                    Indent = true,
                    IndentChars = " ",
                    NewLineChars = "\r\n",
                    OmitXmlDeclaration = false
                });


				xw.WriteStartElement("configuration");
				xw.WriteAttributeString("hardware", instance.HardwareID);
				xw.WriteAttributeString("phone", instance.PhoneNumber1);
				xw.WriteAttributeString("locale", instance.strLocale.ToLowerInvariant());
				xw.WriteAttributeString("defaultPosition", instance.defaultFirmConnectionPosition.ToString());
				xw.WriteAttributeString("configprotocol", instance.defaultConfigFirmProtocol);
				xw.WriteAttributeString("configurl", instance.defaultConfigFirmUrl);
				xw.WriteAttributeString("configport", instance.defaultConfigFirmPort.ToString());
				xw.WriteAttributeString("configappname", instance.defaultConfigFirmAppName);
				// Boolean.ToString writes "True" or "False" here, which the reader's
				// case-insensitive comparison turns back into the same values.
				xw.WriteAttributeString("configoauth", instance.defaultConfigFirmOauth.ToString());
				xw.WriteAttributeString("userPin", instance.userPin);
				xw.WriteAttributeString("useUserPin", instance.bUseUserPinFromServer.ToString());
				// Secrets are written as "crypted:" plus the output of PlatformSymmetric.Crypto,
				// which is the form the config reader decodes. The admin password is held in plain
				// text only in memory.
				xw.WriteAttributeString("configadminpass", "crypted:" + PlatformSymmetric.Crypto(instance.defaultConfigFirmAdminPass));
				xw.WriteAttributeString("userPinLength", instance.userPinLengthServer.ToString());
				xw.WriteAttributeString("preferFingerPrint", instance.preferFingerPrintAuthentication.ToString());
                xw.WriteAttributeString("allowImplementMode", instance.bAllowImplementMode.ToString());
                xw.WriteAttributeString("isFullScreenMode", instance.isFullScreenMode.ToString());
                xw.WriteAttributeString("isLightFlashOn", instance.isLightFlashOn.ToString());
                xw.WriteAttributeString("isBeepOn", instance.isBeepOn.ToString());

                if (instance.firmConnectionsList != null)
				{
                    foreach (FirmConnectionItem fci in instance.firmConnectionsList)
                    {
                        xw.WriteStartElement("connection");
                            // Connection flags are written as lowercase literals because the
                            // reader compares them exactly with "true".
                            xw.WriteAttributeString("index", fci.Index.ToString());
                            xw.WriteAttributeString("description", fci.Description);
                            xw.WriteAttributeString("certsAlias", fci.CertsAlias);
							xw.WriteAttributeString("serverID", fci.ServerID);
                            xw.WriteAttributeString("https", ((fci.IsHttps == true) ? "true" : "false"));
                            xw.WriteAttributeString("host", fci.HostAddress);
                            xw.WriteAttributeString("port", fci.HostPort.ToString());
                            xw.WriteAttributeString("hostB", fci.HostAddressBackup);
                            xw.WriteAttributeString("portB", fci.HostPortBackup.ToString());
                            xw.WriteAttributeString("appName", fci.ApplicationName);
                            xw.WriteAttributeString("firmName", fci.FirmName);
                            xw.WriteAttributeString("userName", fci.UserName);

							xw.WriteAttributeString("userPass", "crypted:" + PlatformSymmetric.Crypto(fci.UserPass));

                            xw.WriteAttributeString("isDefault", ((fci.IsDefault == true) ? "true" : "false"));
                            xw.WriteAttributeString("isAutoStart", ((fci.IsAutoStart == true) ? "true" : "false"));
                            xw.WriteAttributeString("LoginDialog", ((fci.LoginDialog == true) ? "true" : "false"));
							xw.WriteAttributeString("LoginOauth2", ((fci.IsOauth2 == true) ? "true" : "false"));
							xw.WriteAttributeString("ClearOauth2", ((fci.ClearOauth2Cookies == true) ? "true" : "false"));
							xw.WriteAttributeString("notify", ((fci.DoNotify == true) ? "true" : "false"));
                            xw.WriteAttributeString("debugMode", ((fci.IsDebugMode == true) ? "true" : "false"));
							// A null server version is written as an empty asnet, which the reader
							// turns back into null.
							xw.WriteAttributeString("asnet", ((fci.ASNETServerVersion == null) ? "" : fci.ASNETServerVersion.ToString()));
                            xw.WriteAttributeString("appID", fci.ApplicationID);
                        // list of firms
							xw.WriteStartElement("firmList");
							foreach (String keyFirm in fci.FirmList.Keys)
							{
								FirmLicenceItem fli = fci.FirmList[keyFirm];
								xw.WriteStartElement("firm");
								xw.WriteAttributeString("name", fli.FirmName);
								xw.WriteAttributeString("logo", fli.FirmLogo);
								xw.WriteAttributeString("id", fli.FirmID);
								xw.WriteEndElement();
							}
							// firmList is written even when it has no firms; the reader then finds
							// no firm children and leaves FirmList empty.
							xw.WriteEndElement();
						xw.WriteEndElement();
                    }
                }
                if (instance.karatKeyChain != null)
                {
                    // Certificate passwords are prefixed and encrypted like userPass. The content
                    // goes into CDATA, which the reader picks up as the node right after the start
                    // tag.
                    foreach (KeyValuePair<String, KaratCertificate> keyValue in instance.karatKeyChain)
                    {
                        xw.WriteStartElement("certAlias");
                        xw.WriteAttributeString("alias", keyValue.Key);
                        xw.WriteAttributeString("pwd", "crypted:" + PlatformSymmetric.Crypto(keyValue.Value.Pass));
                        xw.WriteCData(keyValue.Value.CertContent);
                        xw.WriteEndElement();
                    }
                }

                xw.WriteEndElement();
                xw.Flush();
				Byte[] arr = ms.ToArray();
				// The write lock is taken only after the XML is complete, so readers are blocked
				// just for the file write itself.
				FileLock.EnterWriteLock();
				FilePort.WriteFile(instance.ConfigFilePath, arr);
            }
			finally
			{
				if (xw != null)
				{
					xw.Dispose();
					xw = null;
				}
				if (ms != null)
				{
					ms.Flush();
					ms.Dispose();
					ms = null;
				}
				// Checked first because an exception before EnterWriteLock would leave the lock
				// unheld, and ExitWriteLock throws when the lock is not held.
				if (FileLock.IsWriteLockHeld)
				{
					FileLock.ExitWriteLock();
				}
			}
		}

		/// <summary>
		/// Imports a configuration sent as an encrypted base64 string. It decrypts the string,
		/// parses it into the instance under SyncRoot, then calls SaveConfiguration after releasing
		/// the lock. Only the configuration element's settings and the connections are taken;
		/// hardware ID, phone, userPin, certificates and the default-connection choice stay as they
		/// were. Errors from decryption or parsing propagate and skip the save, but settings parsed
		/// before the error remain changed.
		/// </summary>
		public void SaveStringXmlAsConfiguration(KaratCrypt.ISymmetric platformSymmetric, string xmlConfig, string hwid)
		{
			lock(SyncRoot)
			{
				// Decryption uses the cipher and hwid passed in, not PlatformSymmetric; the same
				// passed cipher also decodes the connection passwords below.
				String sDecryptedConfig = KaratCrypt.DecryptStringFromBase64(platformSymmetric, xmlConfig, hwid, Encoding.UTF8);

				StringReader sr = null;
				XmlReader xr = null;
				try
				{
					sr = new StringReader(sDecryptedConfig);
					// Comments and whitespace-only nodes are skipped, unlike the file readers,
					// which use default settings.
					xr = XmlReader.Create(sr, new XmlReaderSettings
					{
						IgnoreComments = true,
						IgnoreWhitespace = true,
						CheckCharacters = false,
					});

					Int32 idx = 0;
					while (xr.Read())
					{
						if (xr.Name == "configuration" &&
							xr.NodeType == XmlNodeType.Element)
						{
							// initializes firm connection list
							instance.firmConnectionsList = new List<FirmConnectionItem>();

							// An empty locale keeps the current one, whereas the file reader would
							// take the empty value.
							if (xr.MoveToAttribute("locale"))
							{
								if (!String.IsNullOrEmpty(xr.Value))
								{
									instance.strLocale = xr.Value.ToLowerInvariant();
								}
							}
							// defaultPosition is set, but undefinedDefPosition and
							// DefaultFirmConnection are not recomputed, so they keep their values
							// from the last load.
							if (xr.MoveToAttribute("defaultPosition"))
							{
								Int32 idd = -1;
								if (Int32.TryParse(xr.Value, out idd))
								{
									instance.defaultFirmConnectionPosition = idd;
								}
								else
								{
									instance.defaultFirmConnectionPosition = -1;
								}
							}
							else
							{
								instance.defaultFirmConnectionPosition = -1;
							}
							if (xr.MoveToAttribute("configprotocol"))
							{
								instance.defaultConfigFirmProtocol = xr.Value;
							}
							if (xr.MoveToAttribute("configurl"))
							{
								instance.defaultConfigFirmUrl = xr.Value;
							}
							// Here a non-numeric configport gives 0, not the 99 used when reading
							// the file.
							if (xr.MoveToAttribute("configport"))
							{
								Int32 idd = -1;
								if (Int32.TryParse(xr.Value, out idd))
								{
									instance.defaultConfigFirmPort = idd;
								}
								else
								{
									instance.defaultConfigFirmPort = 0;
								}
							}
							if (xr.MoveToAttribute("configappname"))
							{
								instance.defaultConfigFirmAppName = xr.Value;
							}
							if (xr.MoveToAttribute("configoauth"))
							{
								instance.defaultConfigFirmOauth = String.Equals(xr.Value, "true", StringComparison.OrdinalIgnoreCase);
							}
							if (xr.MoveToAttribute("useUserPin"))
							{
								instance.bUseUserPinFromServer = String.Equals(xr.Value, "true", StringComparison.OrdinalIgnoreCase);
							}
							// The admin password is taken as sent, without stripping a prefix, and
							// SaveConfiguration then encrypts and prefixes it on write.
							if (xr.MoveToAttribute("configadminpass"))
							{
								instance.defaultConfigFirmAdminPass = xr.Value;
							}
							if (xr.MoveToAttribute("userPinLength"))
							{
								Int32 iup = 0;
								if (Int32.TryParse(xr.Value, out iup))
								{
									instance.userPinLengthServer = iup;
								}
							}
							if (xr.MoveToAttribute("preferFingerPrint"))
							{
								instance.preferFingerPrintAuthentication = String.Equals(xr.Value, "true", StringComparison.OrdinalIgnoreCase);
							}
							if (xr.MoveToAttribute("allowImplementMode"))
							{
								instance.bAllowImplementMode = String.Equals(xr.Value, "true", StringComparison.OrdinalIgnoreCase);
							}
                            if (xr.MoveToAttribute("isFullScreenMode"))
                            {
                                instance.isFullScreenMode = String.Equals(xr.Value, "true", StringComparison.OrdinalIgnoreCase);
                            }
                            if (xr.MoveToAttribute("isLightFlashOn"))
                            {
                                instance.isLightFlashOn = String.Equals(xr.Value, "true", StringComparison.OrdinalIgnoreCase);
                            }
                            if (xr.MoveToAttribute("isBeepOn"))
                            {
                                instance.isBeepOn = String.Equals(xr.Value, "true", StringComparison.OrdinalIgnoreCase);
                            }
                        }

						if (xr.Name == "connection" &&
							xr.NodeType == XmlNodeType.Element)
						{
							FirmConnectionItem fci = new FirmConnectionItem();
							fci.FirmList = new Dictionary<String, FirmLicenceItem>();
							if (xr.MoveToAttribute("index"))
							{
								Int32 idd = 0;
								if (Int32.TryParse(xr.Value, out idd))
								{
									fci.Index = idd;
								}
								else
								{
									fci.Index = idx;
								}
							}
							else
							{
								fci.Index = idx;
							}
							if (xr.MoveToAttribute("description"))
							{
								fci.Description = xr.Value;
							}
							if (xr.MoveToAttribute("certsAlias"))
							{
								fci.CertsAlias = xr.Value;
							}
                            if (xr.MoveToAttribute("serverID"))
                            {
                                fci.ServerID = xr.Value;
                            }
                            if (xr.MoveToAttribute("https"))
							{
								fci.IsHttps = ((xr.Value == "true") ? true : false);
							}
							if (xr.MoveToAttribute("host"))
							{
								fci.HostAddress = xr.Value;
							}
							if (xr.MoveToAttribute("port"))
							{
								Int32 iport = 0;
								if (Int32.TryParse(xr.Value, out iport))
								{
									fci.HostPort = iport;
								}
							}
							if (xr.MoveToAttribute("hostB"))
							{
								fci.HostAddressBackup = xr.Value;
							}
							if (xr.MoveToAttribute("portB"))
							{
								Int32 iport = 0;
								if (Int32.TryParse(xr.Value, out iport))
								{
									fci.HostPortBackup = iport;
								}
							}
							if (xr.MoveToAttribute("appName"))
							{
								fci.ApplicationName = xr.Value;
							}
							if (xr.MoveToAttribute("firmName"))
							{
								fci.FirmName = xr.Value;
							}
							if (xr.MoveToAttribute("userName"))
							{
								fci.UserName = xr.Value.Replace("\\", "\\");
							}
							if (xr.MoveToAttribute("userPass"))
							{
								String sAccessLicencePass = xr.Value;
								if (sAccessLicencePass.IndexOf("crypted:") > -1)
								{
									sAccessLicencePass = sAccessLicencePass.Remove(0, 8);
									// Prefixed passwords are decoded with the platformSymmetric
									// argument, after removing the eight characters of "crypted:".
									fci.UserPass = platformSymmetric.Decode(sAccessLicencePass);
								}
								else
								{
									fci.UserPass = xr.Value;
								}
							}
							if (xr.MoveToAttribute("isDefault"))
							{
								fci.IsDefault = ((xr.Value == "true") ? true : false);
							}
							if (xr.MoveToAttribute("isAutoStart"))
							{
								fci.IsAutoStart = ((xr.Value == "true") ? true : false);
							}
							if (xr.MoveToAttribute("LoginDialog"))
							{
								fci.LoginDialog = ((xr.Value == "true") ? true : false);
							}
							if (xr.MoveToAttribute("LoginOauth2"))
							{
								fci.IsOauth2 = ((xr.Value == "true") ? true : false);
							}
							if (xr.MoveToAttribute("ClearOauth2"))
							{
								fci.ClearOauth2Cookies = ((xr.Value == "true") ? true : false);
							}
							if (xr.MoveToAttribute("notify"))
							{
								fci.DoNotify = ((xr.Value == "true") ? true : false);
							}
							if (xr.MoveToAttribute("debugMode"))
							{
								fci.IsDebugMode = ((xr.Value == "true") ? true : false);
							}
							if (xr.MoveToAttribute("asnet"))
							{
								if (!String.IsNullOrEmpty(xr.Value))
								{
                                    fci.ASNETServerVersion = new Version(xr.Value);
								}
								else
								{
                                    fci.ASNETServerVersion = null;
								}
							}
							if (xr.MoveToAttribute("appID"))
							{
                                // appID is taken even when empty, unlike the file reader.
                                fci.ApplicationID = xr.Value;
							}
							// read List of Firms
							if (xr.ReadToFollowing("firmList"))
							{
								if (xr.ReadToDescendant("firm"))
								{
									do
									{
										String sFirmName = "";
										String sFirmLogo = "";
										String sFirmID = "";
										if (xr.MoveToAttribute("name"))
										{
											sFirmName = xr.Value;
										}
										if (xr.MoveToAttribute("logo"))
										{
											sFirmLogo = xr.Value;
										}
										if (xr.MoveToAttribute("id"))
										{
											sFirmID = xr.Value;
										}
                                        fci.FirmList.Add(sFirmName, new FirmLicenceItem() { FirmID = sFirmID, FirmName = sFirmName, FirmLogo = sFirmLogo });
									}
									while (xr.ReadToNextSibling("firm"));
								}
							}
							// Only described connections are kept and counted, and no IsDefault
							// flag is changed during an import.
							if (!(String.IsNullOrEmpty(fci.Description)))
							{
								instance.firmConnectionsList.Add(fci);
								idx += 1;
							}
						}
					}
				}
				finally
				{
					if (xr != null)
					{
						xr.Dispose();
						xr = null;
					}
					if (sr != null)
					{
						sr.Dispose();
						sr = null;
					}
				}
			}
			// Runs outside the lock, and also when the string had no configuration element,
			// writing whatever the instance now holds.
			this.SaveConfiguration();
		}

		/// <summary>
		/// Builds the configuration as an XML string without a declaration. Unlike the file written
		/// by SaveConfiguration, it includes fcmtoken and leaves out appID on each connection.
		/// </summary>
		public string GetConfigurationXmlString()
		{
			StringBuilder sb = null;
			XmlWriter xw = null;
			try
			{
				sb = new StringBuilder();
				// The writer produces text into the StringBuilder rather than bytes, and no
				// declaration is emitted.
				xw = XmlWriter.Create(sb, new XmlWriterSettings
				{
					Encoding = Encoding.UTF8,
					CheckCharacters = false,
					Indent = true,
					IndentChars = " ",
					NewLineChars = "\r\n",
					OmitXmlDeclaration = true
				});
				xw.WriteStartElement("configuration");
				// The HardwareID and PhoneNumber1 getters fetch from the hardware when empty and
				// cache the result.
				xw.WriteAttributeString("hardware", instance.HardwareID);
				xw.WriteAttributeString("phone", instance.PhoneNumber1);
				xw.WriteAttributeString("fcmtoken", instance.fcmToken);
				xw.WriteAttributeString("locale", instance.strLocale.ToLowerInvariant());
				xw.WriteAttributeString("defaultPosition", instance.defaultFirmConnectionPosition.ToString());
				xw.WriteAttributeString("configprotocol", instance.defaultConfigFirmProtocol);
				xw.WriteAttributeString("configurl", instance.defaultConfigFirmUrl);
				xw.WriteAttributeString("configport", instance.defaultConfigFirmPort.ToString());
				xw.WriteAttributeString("configappname", instance.defaultConfigFirmAppName);
				xw.WriteAttributeString("configoauth", instance.defaultConfigFirmOauth.ToString());
				xw.WriteAttributeString("userPin", instance.userPin);
				xw.WriteAttributeString("useUserPin", instance.bUseUserPinFromServer.ToString());
				// configadminpass goes out as held in memory, without the prefix, while userPass
				// and certificate passwords below are prefixed and encrypted.
				xw.WriteAttributeString("configadminpass", instance.defaultConfigFirmAdminPass);
				xw.WriteAttributeString("userPinLength", instance.userPinLengthServer.ToString());
				xw.WriteAttributeString("preferFingerPrint", instance.preferFingerPrintAuthentication.ToString());
				xw.WriteAttributeString("allowImplementMode", instance.bAllowImplementMode.ToString());
                xw.WriteAttributeString("isFullScreenMode", instance.isFullScreenMode.ToString());
                xw.WriteAttributeString("isLightFlashOn", instance.isLightFlashOn.ToString());
                xw.WriteAttributeString("isBeepOn", instance.isBeepOn.ToString());

                if (instance.firmConnectionsList != null)
				{
					foreach (FirmConnectionItem fci in instance.firmConnectionsList)
					{
						xw.WriteStartElement("connection");
							xw.WriteAttributeString("index", fci.Index.ToString());
							xw.WriteAttributeString("description", fci.Description);
							xw.WriteAttributeString("certsAlias", fci.CertsAlias);
                            xw.WriteAttributeString("serverID", fci.ServerID);
                            xw.WriteAttributeString("https", ((fci.IsHttps == true) ? "true" : "false"));
							xw.WriteAttributeString("host", fci.HostAddress);
							xw.WriteAttributeString("port", fci.HostPort.ToString());
							xw.WriteAttributeString("hostB", fci.HostAddressBackup);
							xw.WriteAttributeString("portB", fci.HostPortBackup.ToString());
							xw.WriteAttributeString("appName", fci.ApplicationName);
							xw.WriteAttributeString("firmName", fci.FirmName);
							xw.WriteAttributeString("userName", fci.UserName);

							xw.WriteAttributeString("userPass", "crypted:" + instance.PlatformSymmetric.Crypto(fci.UserPass));

							xw.WriteAttributeString("isDefault", ((fci.IsDefault == true) ? "true" : "false"));
							xw.WriteAttributeString("isAutoStart", ((fci.IsAutoStart == true) ? "true" : "false"));
							xw.WriteAttributeString("LoginDialog", ((fci.LoginDialog == true) ? "true" : "false"));
							xw.WriteAttributeString("LoginOauth2", ((fci.IsOauth2 == true) ? "true" : "false"));
							xw.WriteAttributeString("ClearOauth2", ((fci.ClearOauth2Cookies == true) ? "true" : "false"));
							xw.WriteAttributeString("notify", ((fci.DoNotify == true) ? "true" : "false"));
							xw.WriteAttributeString("debugMode", ((fci.IsDebugMode == true) ? "true" : "false"));
							xw.WriteAttributeString("asnet", ((fci.ASNETServerVersion == null) ? "" : fci.ASNETServerVersion.ToString()));

							// list of firms
							xw.WriteStartElement("firmList");
							foreach (String keyFirm in fci.FirmList.Keys)
							{
								FirmLicenceItem fli = fci.FirmList[keyFirm];
								xw.WriteStartElement("firm");
								xw.WriteAttributeString("name", fli.FirmName);
								xw.WriteAttributeString("logo", fli.FirmLogo);
								xw.WriteAttributeString("id", fli.FirmID);
								xw.WriteEndElement();
							}
							xw.WriteEndElement();
						xw.WriteEndElement();
					}
				}
                if (instance.karatKeyChain != null)
                {
                    foreach (KeyValuePair<String, KaratCertificate> keyValue in instance.karatKeyChain)
                    {
                        xw.WriteStartElement("certAlias");
                        xw.WriteAttributeString("alias", keyValue.Key);
                        xw.WriteAttributeString("pwd", "crypted:" + instance.PlatformSymmetric.Crypto(keyValue.Value.Pass));
                        xw.WriteCData(keyValue.Value.CertContent);
                        xw.WriteEndElement();
                    }
                }
                xw.WriteEndElement();
				xw.Flush();
				// The string is taken before the finally runs, so clearing sb there does not
				// change the returned value.
				return sb.ToString();
			}
			finally
			{
				if (xw != null)
				{
					xw.Dispose();
					xw = null;
				}
				if (sb != null)
				{
					sb.Clear();
					sb = null;
				}
			}
		}

		/// <summary>
		/// Writes the runtime state as a status element to StateFilePath, in the layout both state
		/// readers parse. This covers the token, positions, network type, lock flag, notification
		/// counts, connected firms and disconnect times. No declaration is written. Exceptions are
		/// not caught, but the finally blocks release the write lock and dispose the writer.
		/// </summary>
		public void SaveCurrentState()
		{
            if (instance == null)
            {
                return;
            }
            using (MemoryStream ms = new MemoryStream())
            {
                XmlWriter xw = XmlWriter.Create(ms, new XmlWriterSettings
                {
                    Encoding = Encoding.UTF8,
                    CheckCharacters = false,
                    Indent = true,
                    IndentChars = " ",
                    NewLineChars = "\r\n",
                    OmitXmlDeclaration = true
                });
                try
                {
                    xw.WriteStartElement("status");

                    if (String.IsNullOrEmpty(instance.fcmToken))
                    {
                        // An empty token is filled from PortableUtils and kept on the instance
                        // before it is written.
                        instance.fcmToken = PortableUtils.GetSavedFcmToken();
                    }
                    xw.WriteAttributeString("fcmtoken", instance.fcmToken);
                    xw.WriteAttributeString("currentShowingPosition", instance.currentShowingPosition.ToString());
                    // Persisted so that the next load can override the value derived from the
                    // config's defaultPosition.
                    xw.WriteAttributeString("undefinedDefPosition", ((instance.undefinedDefPosition == true) ? "true" : "false"));
                    // Written as the enum's integer value, which both readers cast back.
                    xw.WriteAttributeString("netType", ((Int32)instance.netType).ToString());
                    xw.WriteAttributeString("isScreenLocked", ((instance.isScreenLocked == true) ? "true" : "false"));

                    xw.WriteStartElement("notificationsCountList");
                    if (instance.notificationsCount != null)
                    {
                        if (instance.notificationsCount.Count > 0)
                        {
                            foreach (KeyValuePair<String, Int32> kv in instance.notificationsCount)
                            {
                                // Entries with empty keys are skipped, which matches the readers,
                                // since they drop such entries anyway.
                                if (!String.IsNullOrEmpty(kv.Key))
                                {
                                    xw.WriteStartElement("notificationCount");
                                    xw.WriteAttributeString("key", kv.Key);
                                    xw.WriteAttributeString("count", kv.Value.ToString());
                                    xw.WriteEndElement();
                                }
                            }
                        }
                    }
                    xw.WriteEndElement();

                    xw.WriteStartElement("connectedFirmsInMain");
                    // status about connected firms
                    if (instance.connectedFirmsInMain != null)
                    {
                        if (instance.connectedFirmsInMain.Count > 0)
                        {
                            foreach (KeyValuePair<string, FirmRequest> d in instance.connectedFirmsInMain)
                            {
                                if (!String.IsNullOrEmpty(d.Key))
                                {
                                    xw.WriteStartElement("connectedFirm");
                                    xw.WriteAttributeString("key", d.Key);
                                    xw.WriteAttributeString("appId", d.Value.AliveRequest.applicationID);
                                    xw.WriteAttributeString("firmId", d.Value.NotificationRequest.firmName);

                                    // A non-empty password that is not yet prefixed is encrypted
                                    // and prefixed; one already prefixed is written unchanged, so
                                    // it is not encrypted a second time. A null or empty password
                                    // leaves out the p attribute, and the readers then leave the
                                    // password unset.
                                    String sPasswordState = d.Value.NotificationRequest.password;
                                    if (!String.IsNullOrEmpty(sPasswordState))
                                    {
                                        if (!sPasswordState.StartsWith("crypted:", StringComparison.Ordinal))
                                        {
                                            // save crypted password
                                            sPasswordState = String.Format("crypted:{0}", instance.PlatformSymmetric.Crypto(sPasswordState));
                                        }
                                        xw.WriteAttributeString("p", sPasswordState);
                                    }

                                    xw.WriteAttributeString("u", d.Value.NotificationRequest.userId);
                                    xw.WriteAttributeString("cdx", d.Value.AliveRequest.firmIndex.ToString());
                                    xw.WriteAttributeString("vs", d.Value.AliveRequest.webviewstate);
                                    xw.WriteAttributeString("ws", d.Value.AliveRequest.windowstate);
                                    // doNotify is lowercased on write, and the readers copy it
                                    // back as text.
                                    xw.WriteAttributeString("doNotify", d.Value.NotificationRequest.doNotify.ToLowerInvariant());
                                    xw.WriteEndElement();
                                }
                            }
                        }
                    }
                    xw.WriteEndElement();

                    xw.WriteStartElement("disconnectedFirms");

                    // Only connections whose DisconnectTime differs from DateTime.MinValue are
                    // listed.
                    IEnumerable<FirmConnectionItem> disconnectedItems = instance.firmConnectionsList.Where(fi => fi.DisconnectTime != DateTime.MinValue);
                    if (disconnectedItems.Any())
                    {
                        foreach (FirmConnectionItem fci in disconnectedItems)
                        {
                            xw.WriteStartElement("disconnectedFirm");
                            xw.WriteAttributeString("index", fci.Index.ToString());
                            // The same exact invariant format the readers parse, so any precision
                            // below one second is dropped.
                            xw.WriteAttributeString("disTime", fci.DisconnectTime.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture));
                            xw.WriteEndElement();
                        }
                    }

                    xw.WriteEndElement();

                    xw.WriteEndElement();
                    xw.Flush();
                    Byte[] arr = ms.ToArray();
                    // The lock covers only FilePort.WriteFile, and its own try/finally releases it
                    // before the writer is disposed.
                    FileLock.EnterWriteLock();
                    try
                    {
                        FilePort.WriteFile(instance.StateFilePath, arr);
                    }
                    finally
                    {
                        if (FileLock.IsWriteLockHeld)
                        {
                            FileLock.ExitWriteLock();
                        }
                    }
                }
                finally
                {
                    if (xw != null)
                    {
                        xw.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Reloads only the notification counts from the state file and returns their total; for
        /// example, counts 2 and 3 under two keys give 5. A file without a notificationsCountList
        /// element yields 0.
        /// </summary>
        public Int32 GetMessagesCountDistinct()
        {
            Int32 result = 0;
            // Cleared before the file check, so a missing state file leaves no stale counts behind
            // and the method returns 0.
            instance.notificationsCount.Clear();

            // Besides returning 0, a missing state file marks WebConfigNeeded.
            if (!instance.FilePort.Exists(instance.stateFilePath))
            {
                // there is no state XML file
                instance.webConfigNeeded = true;
            }
            else
            {
                instance.FileLock.EnterReadLock();
                XmlReader xrs = null;

                try
                {
                    correctingBOMInConfigFile(instance.stateFilePath);
                }
                catch (Exception ex)
                {
                    instance.PortableLogger.WriteMessageTime("ERROR correctingBOMInConfigFile [{0}] with exception [{1}]", LogType.ERROR, new Object[] { instance.stateFilePath, ex.ToString() });
                }

                try
                {
                    xrs = XmlReader.Create(instance.stateFilePath);
                    
                    while (xrs.Read())
                    {
                        // A repeated key makes Add throw. The catch then logs the error and
                        // deletes the state file, and the result becomes the sum of the entries
                        // read before the error.
                        if (xrs.Name == "notificationsCountList" && xrs.NodeType == XmlNodeType.Element)
                        {
                            instance.notificationsCount = new Dictionary<String, Int32>();
                            if (xrs.ReadToDescendant("notificationCount"))
                            {
                                do
                                {
                                    String keyValue = "";
                                    Int32 intValue = -1;
                                    if (xrs.MoveToAttribute("key"))
                                    {
                                        keyValue = xrs.Value;
                                    }
                                    if (xrs.MoveToAttribute("count"))
                                    {
                                        Int32 t = 0;
                                        if (Int32.TryParse(xrs.Value, out t))
                                        {
                                            intValue = t;
                                        }
                                    }
                                    if (!String.IsNullOrEmpty(keyValue) && intValue > -1)
                                    {
                                        instance.notificationsCount.Add(keyValue, intValue);
                                    }
                                }
                                while (xrs.ReadToNextSibling("notificationCount"));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    instance.PortableLogger.WriteMessageTime("ERROR reading ConfigStateFile [{0}] with exception [{1}]", LogType.ERROR, new Object[] { instance.stateFilePath, ex.ToString() });
                    if (xrs != null)
                    {
                        xrs.Dispose();
                        xrs = null;
                    }
                    try
                    {
                        instance.FilePort.DeleteFile(instance.stateFilePath);
                    }
                    catch (Exception exx)
                    {
                        instance.PortableLogger.WriteMessageTime("ERROR DeleteFile [{0}] in GetMessagesCountDistinct with exception [{1}]", LogType.ERROR, new Object[] { instance.stateFilePath, exx.ToString() });
                    }
                }
                finally
                {
                    if (xrs != null)
                    {
                        xrs.Dispose();
                        xrs = null;
                    }
                    instance.FileLock.ExitReadLock();
                }
                // The sum is taken after the read lock is released. Enumerable.Sum over Int32 is
                // checked, so a total above Int32.MaxValue throws OverflowException to the caller.
                result = instance.notificationsCount.Values.Sum();
            }

            return result;
        }

        #region INSTANCE_FIELDS

        /// <summary>
        /// Reads webClientHW under SyncRoot, so it waits while KaratCompactClientInitial or another
        /// SyncRoot holder is running.
        /// </summary>
        public IKaratCompactHardware WebClientHW
		{
			get
			{
				IKaratCompactHardware result;
				lock (SyncRoot)
				{
					result = webClientHW;
				}
				return result;
			}
		}

		/// <summary>
		/// Read-only; its backing field is set only by its initialiser.
		/// </summary>
		public String StartUrlAddress
		{
			get
			{
				return this.startUrlAddress;
			}
		}

		/// <summary>
		/// The loaders set it to true when no config file exists or the file yields no connection,
		/// and GetMessagesCountDistinct sets it when the state file is missing. Only this setter
		/// sets it back to false.
		/// </summary>
		public Boolean WebConfigNeeded
		{
			get
			{
				return this.webConfigNeeded;
			}
			set
			{
				this.webConfigNeeded = value;
			}
		}

		/// <summary>
		/// Fills an empty ID from the hardware on first read and caches it; SaveConfiguration
		/// persists whatever value is held.
		/// </summary>
		public string HardwareID
		{
			get
			{
				if (String.IsNullOrEmpty(hardwareID))
				{
					hardwareID = webClientHW.GetDeviceID();
				}
				return this.hardwareID;
			}
			set
			{
				this.hardwareID = value;
			}
		}

		/// <summary>
		/// Read-only lazy lookup like HardwareID, although SaveConfiguration refreshes the field
		/// from the hardware on every save anyway.
		/// </summary>
		public string PhoneNumber1
		{
			get
			{
				if (String.IsNullOrEmpty(phoneNumber1))
				{
					phoneNumber1 = webClientHW.GetPhoneNumber1();
				}
				return this.phoneNumber1;
			}
		}

		/// <summary>
		/// Kept and persisted as plain text in the config file.
		/// </summary>
		public string UserPin
		{
			get
			{
				return this.userPin;
			}
			set
			{
                userPin = value;
			}
		}

		public string ConfigFilePath
		{
			get
			{
				return this.configFilePath;
			}
		}

		public string StateFilePath
		{
			get
			{
				return this.stateFilePath;
			}
		}

		/// <summary>
		/// Replacing the list changes what the state readers match cdx and index values against,
		/// and what SaveCurrentState lists as disconnected.
		/// </summary>
		public List<FirmConnectionItem> FirmConnectionsList
		{
			get
			{
				return this.firmConnectionsList;
			}
			set
			{
				this.firmConnectionsList = value;
			}
		}

		/// <summary>
		/// The config load sets this only when the connection at the defined default position is
		/// flagged default; otherwise it keeps its previous value.
		/// </summary>
		public FirmConnectionItem DefaultFirmConnection
		{
			get
			{
				return this.defaultFirmConnection;
			}
			set
			{
				this.defaultFirmConnection = value;
			}
		}

		public FirmConnectionItem CurrentFirmConnection
		{
			get
			{
				return this.currentFirmConnection;
			}
			set
			{
				this.currentFirmConnection = value;
			}
		}

		/// <summary>
		/// -1 means no default; SaveConfiguration writes it back as defaultPosition.
		/// </summary>
		public Int32 DefaultFirmConnectionPosition
		{
			get
			{
				return this.defaultFirmConnectionPosition;
			}
			set
			{
				this.defaultFirmConnectionPosition = value;
			}
		}

		/// <summary>
		/// Starts from the config's default position, is overridden by the state file, and is
		/// persisted by SaveCurrentState.
		/// </summary>
		public Int32 CurrentShowingPosition
		{
			get
			{
				return this.currentShowingPosition;
			}
			set
			{
				this.currentShowingPosition = value;
			}
		}

        /// <summary>
        /// Lower-cases on every read, so a mixed-case value set here is still returned and saved in
        /// lower case; null is returned as null.
        /// </summary>
        public String StrLocale
        {
            get
            {
                return (this.strLocale != null) ? this.strLocale.ToLowerInvariant() : this.strLocale;
            }
            set
            {
                this.strLocale = value;
            }
        }

		public String StrSystemLocale
		{
			get
			{
				return this.strSystemLocale;
			}
			set
			{
				this.strSystemLocale = value;
			}
		}

		public Int32 AliveTimerPeriod
		{
			get
			{
				return this.aliveTimerPeriod;
			}
			set
			{
				this.aliveTimerPeriod = value;
			}
		}

		/// <summary>
		/// True when defaultPosition was missing, invalid or -1; the state file's value can
		/// override it.
		/// </summary>
		public Boolean UndefinedDefPosition
		{
			get
			{
				return this.undefinedDefPosition;
			}
			set
			{
				this.undefinedDefPosition = value;
			}
		}

		public Timer InternalStatusTimer
		{
			get
			{
				return this.internalStatusTimer;
			}
			set
			{
				this.internalStatusTimer = value;
			}
		}

		public Object ServiceReceiver
		{
			get
			{
				return this.serviceReceiver;
			}
			set
			{
				this.serviceReceiver = value;
			}
		}

        /// <summary>
        /// Persisted in the state file as an integer.
        /// </summary>
        public NetworkType NetType
        {
            get
            {
                return this.netType;
            }
            set
            {
                this.netType = value;
            }
        }

        /// <summary>
        /// Persisted in the state file as lowercase "true" or "false".
        /// </summary>
        public Boolean IsScreenLocked
        {
            get
            {
                return this.isScreenLocked;
            }
            set
            {
                this.isScreenLocked = value;
            }
        }

        /// <summary>
        /// Keyed by the state file's key attribute, and SaveCurrentState writes every entry with a
        /// non-empty key.
        /// </summary>
        public Dictionary<String, FirmRequest> ConnectedFirmsInMain
        {
            get
            {
                return this.connectedFirmsInMain;
            }
            set
            {
                this.connectedFirmsInMain = value;
            }
        }

        /// <summary>
        /// Held in memory only; neither file stores it.
        /// </summary>
        public String LastStillAliveMsg
        { 
            get
            {
                return this.lastStiilSliveString;
            }
            set
            {
                this.lastStiilSliveString= value;
            }
        }
        /// <summary>
        /// Read from and written to the state file, and also included by GetConfigurationXmlString.
        /// </summary>
        public String FcmToken
        {
            get
            {
                return this.fcmToken;
            }
            set
            {
                this.fcmToken = value;
            }
        }
		public String DefaultConfigFirmProtocol
		{
			get
			{
				return this.defaultConfigFirmProtocol;
			}
			set
			{
				this.defaultConfigFirmProtocol = value;
			}
		}
		/// <summary>
		/// Held in plain text in memory, and encrypted with the prefix only when SaveConfiguration
		/// writes it.
		/// </summary>
		public String DefaultConfigFirmAdminPass
		{
			get
			{
				return this.defaultConfigFirmAdminPass;
			}
			set
			{
				this.defaultConfigFirmAdminPass = value;
			}
		}
		public String DefaultConfigFirmUrl
		{
			get
			{
				return this.defaultConfigFirmUrl;
			}
			set
			{
				this.defaultConfigFirmUrl = value;
			}
		}
		/// <summary>
		/// 0 unless the config gives configport. A value that does not parse becomes 99 on file
		/// load and 0 on import.
		/// </summary>
		public Int32 DefaultConfigFirmPort
		{
			get
			{
				return this.defaultConfigFirmPort;
			}
			set
			{
				this.defaultConfigFirmPort = value;
			}
		}
		public String DefaultConfigFirmAppName
		{
			get
			{
				return this.defaultConfigFirmAppName;
			}
			set
			{
				this.defaultConfigFirmAppName = value;
			}
		}
		public Boolean DefaultConfigFirmOauth
		{
			get
			{
				return this.defaultConfigFirmOauth;
			}
			set
			{
				this.defaultConfigFirmOauth = value;
			}
		}
		/// <summary>
		/// Held in memory only; neither file reads or writes it.
		/// </summary>
		public Boolean RepeatRegistration
		{
			get
			{
				return this.repeatRegistration;
			}
			set
			{
				this.repeatRegistration = value;
			}
		}
        public Boolean BUseUserPinFromServer
        {
            get
            {
                return this.bUseUserPinFromServer;
            }
            set
            {
                this.bUseUserPinFromServer = value;
            }
        }
        public Boolean BAllowImplementMode
		{
			get
			{
				return this.bAllowImplementMode;
			}
			set
			{
				this.bAllowImplementMode = value;
			}
		}
		public Int32 UserPinLengthServer
		{
			get
			{
				return this.userPinLengthServer;
			}
			set
			{
                this.userPinLengthServer = value;
			}
		}
		/// <summary>
		/// Held in memory only; neither file reads or writes it.
		/// </summary>
		public List<FirmConnectionItem> RepeatRegistrationFirms
		{
			get
			{
				return this.repeatRegistrationFirms;
			}
			set
			{
				this.repeatRegistrationFirms = value;
			}
		}
        /// <summary>
        /// GetMessagesCountDistinct calls Clear on this dictionary first, so it must not be set to
        /// null before that runs.
        /// </summary>
        public Dictionary<String, Int32> NotificationsCount
        {
            get
            {
                return this.notificationsCount;
            }
            set
            {
                this.notificationsCount = value;
            }
        }
        /// <summary>
        /// Keyed by alias and written to the config with encrypted passwords and CDATA content.
        /// </summary>
        public Dictionary<String, KaratCertificate> KaratKeyChain
        {
            get
            {
                return this.karatKeyChain;
            }
            set
            {
                this.karatKeyChain = value;
            }
        }

		public Boolean PreferFingerPrintAuthentication
		{
			get
			{
				return this.preferFingerPrintAuthentication;
			}
			set
			{
				this.preferFingerPrintAuthentication = value;
			}
		}

        /// <summary>
        /// This and the two flags after it default to true and are persisted as configuration
        /// attributes.
        /// </summary>
        public Boolean IsFullScreenMode
        {
            get
            {
                return this.isFullScreenMode;
            }
            set
            {
                this.isFullScreenMode = value;
            }
        }

        public Boolean IsLightFlashOn
        {
            get
            {
                return this.isLightFlashOn;
            }
            set
            {
                this.isLightFlashOn = value;
            }
        }

        public Boolean IsBeepOn
        {
            get
            {
                return this.isBeepOn;
            }
            set
            {
                this.isBeepOn = value;
            }
        }

        /// <summary>
        /// Public field not read or written by any method here and not saved in either file.
        /// </summary>
        public Boolean AdminAlreadyVerifed;
        #endregion INSTANCE_FIELDS

        /// <summary>
        /// These services are set by KaratCompactClientInitial right after construction, and every
        /// file access in this class goes through FilePort.
        /// </summary>
        public IFilePortable FilePort;
        public IUtilsPortable PortableUtils;
        public ILoggerPortable PortableLogger;
        /// <summary>
        /// Encrypts and decodes each prefixed secret, except during SaveStringXmlAsConfiguration's
        /// parse, which decodes with the cipher passed in.
        /// </summary>
        public KaratCrypt.ISymmetric PlatformSymmetric;

        /// <summary>
        /// volatile, so Instance reads without SyncRoot still see the latest reference assigned in
        /// KaratCompactClientInitial.
        /// </summary>
        static volatile KaratCompactClient instance;

        FirmConnectionItem defaultFirmConnection;
        FirmConnectionItem currentFirmConnection;
        Int32 defaultFirmConnectionPosition;
        Int32 currentShowingPosition;

        Timer internalStatusTimer;
        Object serviceReceiver;
        NetworkType netType;
        Boolean isScreenLocked;

        IKaratCompactHardware webClientHW;

        /// <summary>
        /// Empty until KaratCompactClientInitial resolves both paths through FilePort.
        /// </summary>
        String configFilePath = "";
        String stateFilePath = "";
        String startUrlAddress = "http://portal.example:98/app/";

        String hardwareID = "";
        String phoneNumber1 = "";
        String userPin = "";
        String strLocale = "";
        String strSystemLocale = "";

        Boolean webConfigNeeded;

        private String lastStiilSliveString;

        /// <summary>
        /// Starts as an empty list, so the state readers and SaveCurrentState can query it even
        /// when no config file exists.
        /// </summary>
        List<FirmConnectionItem> firmConnectionsList = new List<FirmConnectionItem>();
        /// <summary>
        /// Starting value for AliveTimerPeriod.
        /// </summary>
        Int32 aliveTimerPeriod = 60;

        /// <summary>
        /// Starts undefined, and the config's defaultPosition or the state file decides it.
        /// </summary>
        Boolean undefinedDefPosition = true;

        private Dictionary<String, FirmRequest> connectedFirmsInMain = new Dictionary<String, FirmRequest>();
        private String fcmToken;

		/// <summary>
		/// Defaults used when the config gives no value for these settings.
		/// </summary>
		private String defaultConfigFirmProtocol = "https";
		private Boolean defaultConfigFirmOauth;
		private String defaultConfigFirmUrl;
		private Int32 defaultConfigFirmPort;
		private String defaultConfigFirmAdminPass;
		private String defaultConfigFirmAppName = "karat";
        private Boolean bUseUserPinFromServer;
		private Boolean repeatRegistration;
		private Boolean bAllowImplementMode;
		private Int32 userPinLengthServer;
		private List<FirmConnectionItem> repeatRegistrationFirms;
        /// <summary>
        /// Both dictionaries start empty rather than null, so the save loops and
        /// GetMessagesCountDistinct can use them before any file is read.
        /// </summary>
        private Dictionary<String, Int32> notificationsCount = new Dictionary<String, Int32>();
        private Dictionary<String, KaratCertificate> karatKeyChain = new Dictionary<String, KaratCertificate>();
        private Boolean preferFingerPrintAuthentication;
        private Boolean isFullScreenMode = true;
        private Boolean isLightFlashOn = true;
        private Boolean isBeepOn = true;
    }
}
