/*
 * Bundles the Android-side helpers behind IUtilsPortable: server configuration parsing, base64
 * image decoding and scaling, alert dialogs and toasts, TCP reachability checks, blocking and
 * async HTTP(S) POST/GET calls, local notifications, launcher alias switching, network, Wi-Fi and
 * screen state queries, and reading a saved token. Most UI and display work casts Context to
 * Activity, so those calls need an Activity context; notifications, preferences and system
 * services work with any Context. The reachability check shares socket, connected, socketExcept
 * and connectDone with its async callback, guarded by lockObject. Notification building reads firm
 * names from KaratCompactClient.Instance and creates that client itself when it is still null.
 */
using System;
using System.IO;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Graphics;
using System.Net.Sockets;
using Java.Net;
using Android.Preferences;
using System.Text;
using System.Threading.Tasks;
using Android.App;
using System.Threading;
using System.Collections.Generic;
using Java.IO;
using Javax.Net.Ssl;
using AndroidX.Core.App;
using Android.Media;
using Android.Net;
using Android.Telephony;
using Android.Net.Wifi;
using Android.Util;
using Android.Widget;
using System.Linq;
using Android.Hardware.Display;
using System.Diagnostics;
using XamarinShortcutBadger;
using System.Reflection;
using Socket = System.Net.Sockets.Socket;
using Activity = Android.App.Activity;

namespace ZendaLia.Droid
{
	/// <summary>
	/// Holds one Context for all calls; methods that cast it to Activity throw InvalidCastException
	/// when it is an application or service context.
	/// </summary>
	public class DroidUtils : IUtilsPortable
	{
		public Context Context;
		/// <summary>
		/// Signalled by the worker thread in GetSavedFcmToken; it is replaced with a fresh
		/// unsignalled event on every call.
		/// </summary>
		public ManualResetEvent WaitHandle;

		/// <summary>
		/// Written by the worker thread in GetSavedFcmToken and read by the caller after the wait,
		/// so it keeps its previous value when the worker fails.
		/// </summary>
		private string token;
		/// <summary>
		/// Request code for notification tap intents; static so that every instance in the process
		/// shares one counter.
		/// </summary>
		private static int pendingIntentId = 0;
		#region Comet and Server Ping

		/// <summary>
		/// Package version name, filled in by the constructor and appended to the User-Agent of
		/// every HTTP request; it stays empty when the lookup fails.
		/// </summary>
		private string wrapperVer = "";

		// ManualResetEvent instances signal completion.
		private ManualResetEvent connectDone =
			new ManualResetEvent(false);

		/// <summary>
		/// Exception raised inside ConnectCallback, copied into the caller's out parameter after
		/// the wait.
		/// </summary>
		private Exception socketExcept;
		/// <summary>
		/// Socket of the current reachability attempt; ConnectCallback compares against it to tell
		/// a current callback from a stale one.
		/// </summary>
		private Socket socket;
		/// <summary>
		/// Set only by ConnectCallback, so it stays false when the wait times out before the
		/// callback runs.
		/// </summary>
		private bool connected = false;

		/// <summary>
		/// object for locking the connection state.
		/// </summary>
		private object lockObject = new object();

		//  -------------------------------------------------------------------
		/// <summary>
		/// Constructor.
		/// </summary>
		//  -------------------------------------------------------------------
		public DroidUtils(Android.Content.Context ctx)
		{
			Context = ctx;

			try
			{
				// Flag 0 asks for no extra package details; only VersionName is needed.
				PackageInfo pInfo = ctx.PackageManager.GetPackageInfo(ctx.PackageName, 0);
				wrapperVer = pInfo.VersionName;
			}
			catch (Exception ex)
			{
				var drlog = new DroidLogger();
				drlog.WriteMessageTime(ex.ToString(), LogType.ERROR);
			}
		}

		/// <summary>
		/// Applies a semicolon-separated list of "Key:value" settings to
		/// KaratCompactClient.Instance and saves them; e.g. "UseUserPin:true;UserPinLength:4" sets
		/// the pin flag to true and the pin length to 4.
		/// </summary>
		public void ParseServerConfigurationResponce(string content)
		{
			// RemoveEmptyEntries drops blanks from doubled or trailing semicolons, so an empty or
			// all-semicolon string gives zero entries and nothing is saved.
			string[] confData = content.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);

			if (confData.Length > 0)
			{
				for (int i = 0; i < confData.Length; i++)
				{
					// Each key is matched by IndexOf, but its value is taken by removing the key's
					// own length (11 for "UseUserPin:") from the start of the segment.
					if (confData[i].IndexOf("UseUserPin:") > -1)
					{
						// Any value other than "true" (case ignored) turns the flag off.
						KaratCompactClient.Instance.BUseUserPinFromServer = string.Equals(confData[i].Remove(0, 11), "true", StringComparison.OrdinalIgnoreCase);
					}
					else if (confData[i].IndexOf("UserPinLength:") > -1)
					{
						string pinLength = confData[i].Remove(0, 14);
						int iPinLength = 0;
						// A non-numeric length leaves the previously stored server pin length
						// unchanged.
						if (Int32.TryParse(pinLength, out iPinLength))
						{
							KaratCompactClient.Instance.UserPinLengthServer = iPinLength;
						}
					}
					else if (confData[i].IndexOf("AdminPass:") > -1)
					{
						string adminPass = confData[i].Remove(0, 10);
						KaratCompactClient.Instance.DefaultConfigFirmAdminPass = adminPass;
					}
					else if (confData[i].IndexOf("AllowImplementMode:") > -1)
					{
						KaratCompactClient.Instance.BAllowImplementMode = string.Equals(confData[i].Remove(0, 19), "true", StringComparison.OrdinalIgnoreCase);
					}
				}

				// Saving happens once after all segments are applied, even when none of them
				// matched a known key.
				KaratCompactClient.Instance.SaveConfiguration();
			}
		}

		/// <summary>
		/// Decodes a base64 image and returns a Bitmap sized by scaleImageKeepAspectRatio and then
		/// enlarged by screen density, or null on any failure such as invalid base64 or data
		/// BitmapFactory cannot decode.
		/// </summary>
		public Bitmap Base64ToImage(string base64String, int width = 0, int height = 0)
		{
			Stream ms = null;
			try
			{
				byte[] bytes = System.Convert.FromBase64String(base64String);
				ms = new MemoryStream(bytes, 0, bytes.Length);

				BitmapFactory.Options opts = new BitmapFactory.Options();
				// Makes the decoder return roughly one eighth of each dimension, so a 1600x800
				// image comes back near 200x100 before any scaling.
				opts.InSampleSize = 8;
				var bmp = BitmapFactory.DecodeStream(ms, null, opts);
				bmp = scaleImageKeepAspectRatio(bmp, width, height);
				// Scales a second time by ScaledDensity; with density 2 and both sizes 0, a
				// 200x100 decoded image ends at 400x200.
				bmp = getScaledBitMapBaseOnScreenSize(bmp);

				return bmp;
			}
			catch (Exception ex)
			{
				DroidLogger drLog = new DroidLogger()
				{
					WriteFile = true
				};

				// Logs the whole input string together with the exception.
				drLog.WriteMessageTime("DroidUtils.Base64ToImage Exception:[{0}], base64String is [{1}]", LogType.ERROR, ex.ToString(), base64String);
				return null;
			}
			finally
			{
				// Runs on success and failure alike, so the memory stream is always closed.
				if (ms != null)
				{
					ms.Flush();
					ms.Close();
					ms.Dispose();
					ms = null;
				}
			}
		}

		/// <summary>
		/// Resizes a bitmap to the requested box, treating 0 as "derive from the other side" so the
		/// aspect ratio is kept.
		/// </summary>
		private Bitmap scaleImageKeepAspectRatio(Bitmap image, int newWidth, int newHeight)
		{
			int width = image.Width;
			int height = image.Height;

			DisplayMetrics metrics = new DisplayMetrics();
			((Activity)Context).WindowManager.DefaultDisplay.GetMetrics(metrics);

			// Only height given: it is multiplied by ScaledDensity and width follows
			// proportionally; image 200x100, height 50, density 2 gives height 100 and width
			// 200*100/100 = 200.
			if (newWidth == 0 && newHeight != 0)
			{
				newHeight = (int)(newHeight * metrics.ScaledDensity);
				newWidth = (width * newHeight) / height;
			}
			else if (newHeight == 0 && newWidth != 0)
			{
				newWidth = (int)(newWidth * metrics.ScaledDensity);
				newHeight = (height * newWidth) / width;
			}
			else if (newWidth == 0 && newHeight == 0)
			{
				newWidth = width;
				newHeight = height;
			}

			// When both sizes are non-zero they are used as given, without density scaling and
			// without keeping the aspect ratio.
			return Bitmap.CreateScaledBitmap(image, newWidth, newHeight, false);
		}

		/// <summary>
		/// Enlarges a bitmap by the display's ScaledDensity on both axes; returns null if scaling
		/// throws.
		/// </summary>
		private Bitmap getScaledBitMapBaseOnScreenSize(Bitmap bitmapOriginal)
		{
			Bitmap bitmapResult = null;
			try
			{
				// Get the screen's density scale
				DisplayMetrics metrics = new DisplayMetrics();
				((Activity)Context).WindowManager.DefaultDisplay.GetMetrics(metrics);

				int width = bitmapOriginal.Width;
				int height = bitmapOriginal.Height;
				float scaleWidth = metrics.ScaledDensity;
				float scaleHeight = metrics.ScaledDensity;

				// Create a matrix for the scaling and add the scaling data
				Matrix matrix = new Matrix();
				// Equal factors on both axes, so the aspect ratio is unchanged.
				matrix.PostScale(scaleWidth, scaleHeight);

				//Create a new bitmap and convert it to a format understood by the ImageView 
				bitmapResult = Bitmap.CreateBitmap(bitmapOriginal, 0, 0, width, height, matrix, true);
			}
			catch (Exception ex)
			{
				DroidLogger drLog = new DroidLogger();
				drLog.WriteMessageTime("method getScaledBitMapBaseOnScreenSize in DroidUtils generate exception:" + ex.ToString(), LogType.ERROR);
			}

			return bitmapResult;
		}

		/// <summary>
		/// Posts the dialog to the UI thread, so it can be called from background threads; Context
		/// must be an Activity.
		/// </summary>
		public void ShowMessage(string title, string text, Action afterShowAction = null)
		{
			((Activity)Context).RunOnUiThread(() => {
				droidMessage(title, text, afterShowAction);
			});
		}

		/// <summary>
		/// Builds and shows a cancelable alert with a single OK button; afterShowAction runs only
		/// when OK is pressed, not when the dialog is dismissed by cancel.
		/// </summary>
		private void droidMessage(string title, string text, Action afterShowAction = null)
		{
			AlertDialog.Builder alert = new AlertDialog.Builder(Context);
			if (!string.IsNullOrEmpty(title))
			{
				alert.SetTitle(title);
			}
			alert.SetMessage(text).SetCancelable(true);

			// The OK label comes from the button_ok string resource and is placed on the negative
			// button slot.
			alert.SetNegativeButton(Context.Resources.GetText(Resource.String.button_ok), (senderAlert, args) =>
			{
				((AlertDialog)senderAlert).Dismiss();

				if (afterShowAction != null)
				{
					afterShowAction();
				}
			});

			alert.Create().Show();
		}

		/// <param name="except">On exit - exception description</param>
		public bool IsServerPingable(string host, int port, int timout, out Exception except)
		{
			// Anything after the first slash is cut off, so "host.example/path" is checked as
			// "host.example".
			if (host.IndexOf('/') > -1)
			{
				host = host.Substring(0, host.IndexOf('/'));
			}

			// IPv6 is tried first; on failure IPv4 is tried with the same timeout, so a failing
			// host can take up to twice the timeout.
			var bIsConnect = isServerPingable(host, port, timout, AddressFamily.InterNetworkV6, out except);
			if (!bIsConnect)
			{
				// On IPv4 fallback the out exception is the one from the IPv4 attempt, replacing
				// the IPv6 one.
				bIsConnect = isServerPingable(host, port, timout, AddressFamily.InterNetwork, out except);
			}

			return bIsConnect;
		}

		/// <param name="except">On exit - exception description</param>
		private bool isServerPingable(string host, int port, int timout, AddressFamily adrFamily, out Exception except)
		{
			// Opens a TCP connection of one address family and waits up to timout milliseconds;
			// returns true only if ConnectCallback reported the socket connected within that time.
			except = null;

			// A fresh event per attempt, so a signal left from a previous attempt cannot end this
			// wait early.
			connectDone = new ManualResetEvent(false);

			// Clears the shared state under the lock before the new socket exists, so a late
			// callback from an earlier attempt sees a different socket and is ignored.
			lock (lockObject)
			{
				socketExcept = null;
				socket = null;
				connected = false;
			}

			try
			{
				lock (lockObject)
				{
					socket = new Socket(adrFamily, SocketType.Stream, ProtocolType.Tcp);
					//доказано, что иначе в Андроиде: первый запрос не проходит, вторая серия нормлаьно
					socket.LingerState = new LingerOption(true, socket.LingerState.LingerTime);
				}

				// The socket is passed as AsyncState so the callback can compare it with the
				// current socket field.
				socket.BeginConnect(host, port, new AsyncCallback(ConnectCallback), socket);

				// The return value of WaitOne is not checked; a timeout simply leaves connected at
				// false.
				connectDone.WaitOne(timout);

				// Closing and nulling the socket here makes any callback still pending for it fail
				// the identity check and change nothing.
				lock (lockObject)
				{
					if (socket != null)
					{
						socket.Close();
						socket.Dispose();
						socket = null;
					}

					except = socketExcept;
				}


				// Read after the socket is closed; only the value the callback stored before the
				// wait ended counts.
				return connected;
			}
			catch (Exception ex)
			{
				except = ex;
				return false;
			}
			finally
			{
				// Normally socket is already null here; this closes it only when an exception was
				// thrown before the close step above.
				lock (lockObject)
				{
					if (socket != null)
					{
						try
						{
							socket.Close();
						}
						catch (Exception ex)
						{
							DroidLogger drlog = new DroidLogger();
							drlog.WriteMessageTime("method isServerPingable->socket.Close() in DroidUtils generate exception:" + ex.ToString(), LogType.ERROR);
						}
					}
				}
			}
		}

		/// <summary>
		/// Async connect callback.
		/// </summary>
		private void ConnectCallback(IAsyncResult ar)
		{
			// Completes the async connect and records the result for isServerPingable, then
			// signals connectDone.
			try
			{
				// Retrieve the socket from the state object.
				Socket s = (Socket)ar.AsyncState;

				// Complete the connection.
				if (socket != null && s.Connected)
				{
					// EndConnect is called only for a connected socket; a failed connect skips it
					// and reports connected as false.
					s.EndConnect(ar);
				}

				// Identity check and write of connected happen under the same lock the waiter
				// uses, so a stale callback cannot overwrite a newer attempt's result.
				lock (lockObject)
				{
					// a callback of an earlier attempt, whose wait is over
					if (s != socket)
						return;
					connected = s.Connected;
				}

				// Not reached when an exception is thrown, so the waiter then runs until its
				// timeout and reads socketExcept.
				connectDone.Set();
			}
			catch (Exception ex)
			{
				// The exception is stored for the waiter, which copies it to its out parameter.
				lock (lockObject)
				{
					socketExcept = ex;
				}
			}
		}

		/// <summary>
		/// Sends jsonNotRequest as the UTF-8 body over HTTPS and blocks until the whole response
		/// text is read; failures are logged to dLogger and mapped to "", "ERROR:FileNotFound" or
		/// "ERROR:SSLHandshake".
		/// </summary>
		public string GetResponseFromHttps(string sUrl, string jsonNotRequest, DroidLogger dLogger, bool ignoreSSlError = true, int connectTime = 10000, int readTime = 20000)
		{
			// Applies a StrictMode policy that permits everything to the calling thread.
			StrictMode.SetThreadPolicy(new StrictMode.ThreadPolicy.Builder().PermitAll().Build());

			// The request runs on a thread-pool task while the caller blocks on Wait below, so the
			// call is synchronous for the caller.
			var myTask = System.Threading.Tasks.Task.Factory.StartNew<string>(() =>
			{
				HttpsURLConnection connection = null;

				BufferedWriter writer = null;
				BufferedReader br = null;

				Java.Net.URL url = null;

				try
				{
					url = new Java.Net.URL(sUrl);
					connection = (HttpsURLConnection)url.OpenConnection();

					connection.ConnectTimeout = connectTime;
					connection.ReadTimeout = readTime;
					connection.DoInput = true;
					// DoOutput with a written body makes the connection send a POST.
					connection.DoOutput = true;

					connection.SetRequestProperty("User-Agent", "Karat App/" + wrapperVer);
					// Asks the server to close the connection after the response instead of
					// keeping it alive.
					connection.SetRequestProperty("Connection", "close");

					connection.Connect();

					Stream stream = new BufferedStream(connection.OutputStream);
					writer = new BufferedWriter(new OutputStreamWriter(stream, "UTF-8"));
					writer.Write(jsonNotRequest);
					writer.Flush();
					// The body must be flushed and the output closed before InputStream is read,
					// because reading the input completes the request.
					stream.Close();

					br = new BufferedReader(new InputStreamReader(connection.InputStream));
					string line = "";
					StringBuilder sb = new StringBuilder();
					// ReadLine strips line breaks, so a response of "a" and "b" on two lines comes
					// back as "ab".
					while ((line = br.ReadLine()) != null)
					{
						sb.Append(line);
					}

					return sb.ToString();
				}
				catch (MalformedURLException ex)
				{
					dLogger.WriteMessageTime("ERROR MalformedURLException:  -  {0}", LogType.ERROR, ex.ToString());
					return "";
				}
				catch (ProtocolException ex)
				{
					dLogger.WriteMessageTime("ERROR ProtocolException:  -  {0}", LogType.ERROR, ex.ToString());
					return "";
				}
				catch (Java.Net.SocketTimeoutException ex)
				{
					dLogger.WriteMessageTime("ERROR Java.IO.IOException:  -  {0}", LogType.ERROR, ex.ToString());
					return "";
				}
				catch (Java.IO.FileNotFoundException ex)
				{
					dLogger.WriteMessageTime("ERROR Java.IO.IOException:  -  {0}", LogType.ERROR, ex.ToString());
					return "ERROR:FileNotFound";
				}
				catch (Javax.Net.Ssl.SSLHandshakeException ex)
				{
					dLogger.WriteMessageTime("ERROR Java.IO.IOException:  -  {0}", LogType.ERROR, ex.ToString());
					return "ERROR:SSLHandshake";
				}
				catch (Java.IO.IOException ex)
				{
					dLogger.WriteMessageTime("ERROR Java.IO.IOException:  -  {0}", LogType.ERROR, ex.ToString());
					return "";
				}
				catch (Exception ex)
				{
					dLogger.WriteMessageTime("ERROR GetResponseFromHttp:  -  {0}", LogType.ERROR, ex.ToString());
					return "";
				}
				finally
				{
					//Close the buffer if opened
					if (br != null)
					{
						br.Close();
						br.Dispose();
						br = null;
					}

					//close stream if opened
					if (writer != null)
					{
						writer.Close();
						writer.Dispose();
						writer = null;
					}

					//Disconnect the http connection
					if (connection != null)
					{
						// Cleanup order: reader, writer, connection, then the URL object, each
						// only if it was created.
						connection.Disconnect();
						connection.Dispose();
						connection = null;
					}

					if (url != null)
					{
						url.Dispose();
						url = null;
					}
				}
			});

			// Wait and Result block the caller until the task ends; the task itself catches every
			// exception and returns a string.
			myTask.Wait();

			return myTask.Result;
		}

		/// <summary>
		/// Same as GetResponseFromHttps but over HttpURLConnection, so a plain http URL works; the
		/// return codes are the same.
		/// </summary>
		public string GetResponseFromHttp(string sUrl, string jsonNotRequest, DroidLogger dLogger, int connectTime = 10000, int readTime = 20000)
		{
			StrictMode.SetThreadPolicy(new StrictMode.ThreadPolicy.Builder().PermitAll().Build());

			var myTask = System.Threading.Tasks.Task.Factory.StartNew<string>(() =>
			{
				HttpURLConnection connection = null;

				BufferedWriter writer = null;
				BufferedReader br = null;

				Java.Net.URL url = null;

				try
				{
					url = new Java.Net.URL(sUrl);
					connection = (HttpURLConnection)url.OpenConnection();

					connection.ConnectTimeout = connectTime;
					connection.ReadTimeout = readTime;
					connection.DoInput = true;
					connection.DoOutput = true;

					connection.SetRequestProperty("User-Agent", "Karat App/" + wrapperVer);
					connection.SetRequestProperty("Connection", "close");

					connection.Connect();

					Stream stream = new BufferedStream(connection.OutputStream);
					writer = new BufferedWriter(new OutputStreamWriter(stream, "UTF-8"));
					writer.Write(jsonNotRequest);
					writer.Flush();
					stream.Close();

					br = new BufferedReader(new InputStreamReader(connection.InputStream));
					string line = "";
					StringBuilder sb = new StringBuilder();
					while ((line = br.ReadLine()) != null)
					{
						sb.Append(line);
					}

					return sb.ToString();
				}
				catch (MalformedURLException ex)
				{
					dLogger.WriteMessageTime("ERROR MalformedURLException:  -  {0}", LogType.ERROR, ex.ToString());
					return "";
				}
				catch (ProtocolException ex)
				{
					dLogger.WriteMessageTime("ERROR ProtocolException:  -  {0}", LogType.ERROR, ex.ToString());
					return "";
				}
				catch (Java.Net.SocketTimeoutException ex)
				{
					dLogger.WriteMessageTime("ERROR Java.IO.IOException:  -  {0}", LogType.ERROR, ex.ToString());
					return "";
				}
				catch (Java.IO.FileNotFoundException ex)
				{
					dLogger.WriteMessageTime("ERROR Java.IO.IOException:  -  {0}", LogType.ERROR, ex.ToString());
					return "ERROR:FileNotFound";
				}
				catch (Javax.Net.Ssl.SSLHandshakeException ex)
				{
					dLogger.WriteMessageTime("ERROR Java.IO.IOException:  -  {0}", LogType.ERROR, ex.ToString());
					return "ERROR:SSLHandshake";
				}
				catch (Java.IO.IOException ex)
				{
					dLogger.WriteMessageTime("ERROR Java.IO.IOException:  -  {0}", LogType.ERROR, ex.ToString());
					return "";
				}
				catch (Exception ex)
				{
					dLogger.WriteMessageTime("ERROR GetResponseFromHttp:  -  {0}", LogType.ERROR, ex.ToString());
					return "";
				}
				finally
				{
					//Close the buffer if opened
					if (br != null)
					{
						br.Close();
						br.Dispose();
						br = null;
					}

					//close stream if opened
					if (writer != null)
					{
						writer.Close();
						writer.Dispose();
						writer = null;
					}

					//Disconnect the http connection
					if (connection != null)
					{
						connection.Disconnect();
						connection.Dispose();
						connection = null;
					}

					if (url != null)
					{
						url.Dispose();
						url = null;
					}
				}
			});

			myTask.Wait();

			return myTask.Result;
		}

		/// <summary>
		/// Reads the response of a plain GET through URL.OpenStream with no request body or
		/// headers, concatenating lines without line breaks.
		/// </summary>
		public string GetResponseFromHttpLogOf(string sUrl, DroidLogger dLogger, int connectTime = 10000, int readTime = 20000)
		{
			StrictMode.SetThreadPolicy(new StrictMode.ThreadPolicy.Builder().PermitAll().Build());

			var myTask = System.Threading.Tasks.Task.Factory.StartNew<string>(() =>
			{
				BufferedReader br = null;

				try
				{
					// OpenStream opens the connection with default settings.
					br = new BufferedReader(new InputStreamReader(new Java.Net.URL(sUrl).OpenStream()));
					string line = "";
					StringBuilder sb = new StringBuilder();
					while ((line = br.ReadLine()) != null)
					{
						sb.Append(line);
					}

					return sb.ToString();
				}
				catch (MalformedURLException ex)
				{
					dLogger.WriteMessageTime("ERROR MalformedURLException:  -  {0}", LogType.ERROR, ex.ToString());
					return "";
				}
				catch (ProtocolException ex)
				{
					dLogger.WriteMessageTime("ERROR ProtocolException:  -  {0}", LogType.ERROR, ex.ToString());
					return "";
				}
				catch (Java.Net.SocketTimeoutException ex)
				{
					dLogger.WriteMessageTime("ERROR Java.IO.IOException:  -  {0}", LogType.ERROR, ex.ToString());
					return "";
				}
				catch (Java.IO.FileNotFoundException ex)
				{
					dLogger.WriteMessageTime("ERROR Java.IO.IOException:  -  {0}", LogType.ERROR, ex.ToString());
					return "ERROR:FileNotFound";
				}
				catch (Javax.Net.Ssl.SSLHandshakeException ex)
				{
					dLogger.WriteMessageTime("ERROR Java.IO.IOException:  -  {0}", LogType.ERROR, ex.ToString());
					return "ERROR:SSLHandshake";
				}
				catch (Java.IO.IOException ex)
				{
					dLogger.WriteMessageTime("ERROR Java.IO.IOException:  -  {0}", LogType.ERROR, ex.ToString());
					return "";
				}
				catch (Exception ex)
				{
					dLogger.WriteMessageTime("ERROR GetResponseFromHttp:  -  {0}", LogType.ERROR, ex.ToString());
					return "";
				}
				finally
				{
					//Close the buffer if opened
					if (br != null)
					{
						br.Close();
						br.Dispose();
						br = null;
					}
				}
			});

			myTask.Wait();

			return myTask.Result;
		}

		/// <summary>
		/// Async variant of GetResponseFromHttp: only the connect step is awaited; writing the body
		/// and reading the response happen synchronously after it.
		/// </summary>
		public async Task<string> GetResponseFromHttpAsync(string sUrl, string jsonNotRequest, DroidLogger dLogger, int connectTime = 10000, int readTime = 20000)
		{
			StrictMode.SetThreadPolicy(new StrictMode.ThreadPolicy.Builder().PermitAll().Build());

			HttpURLConnection connection = null;

			BufferedWriter writer = null;
			BufferedReader br = null;
			Java.Net.URL url = null;

			try
			{
				url = new Java.Net.URL(sUrl);
				connection = (HttpURLConnection)url.OpenConnection();
				connection.ConnectTimeout = connectTime;
				connection.ReadTimeout = readTime;
				connection.DoInput = true;
				connection.DoOutput = true;

				connection.SetRequestProperty("User-Agent", "Karat App/" + wrapperVer);
				connection.SetRequestProperty("Connection", "close");

				await connection.ConnectAsync();

				Stream stream = new BufferedStream(connection.OutputStream);
				writer = new BufferedWriter(new OutputStreamWriter(stream, "UTF-8"));
				writer.Write(jsonNotRequest);
				writer.Flush();
				stream.Close();

				br = new BufferedReader(new InputStreamReader(connection.InputStream));
				string line = "";
				StringBuilder sb = new StringBuilder();
				while ((line = br.ReadLine()) != null)
				{
					sb.Append(line);
				}

				return sb.ToString();
			}
			catch (MalformedURLException ex)
			{
				dLogger.WriteMessageTime("ERROR MalformedURLException:  -  {0}", LogType.ERROR, ex.ToString());
				return "";
			}
			catch (ProtocolException ex)
			{
				dLogger.WriteMessageTime("ERROR ProtocolException:  -  {0}", LogType.ERROR, ex.ToString());
				return "";
			}
			catch (Java.IO.IOException ex)
			{
				dLogger.WriteMessageTime("ERROR Java.IO.IOException:  -  {0}", LogType.ERROR, ex.ToString());
				return "";
			}
			catch (Exception ex)
			{
				dLogger.WriteMessageTime("ERROR GetResponseFromHttp:  -  {0}", LogType.ERROR, ex.ToString());
				return "";
			}
			finally
			{
				//Close the buffer if opened
				if (br != null)
				{
					br.Close();
					br.Dispose();
					br = null;
				}

				//close stream if opened
				if (writer != null)
				{
					writer.Close();
					writer.Dispose();
					writer = null;
				}

				//Disconnect the http connection
				if (connection != null)
				{
					connection.Disconnect();
					connection.Dispose();
					connection = null;
				}

				if (url != null)
				{
					url.Dispose();
					url = null;
				}
			}
		}

		/// <summary>
		/// Async HTTPS variant with the same flow and error mapping as GetResponseFromHttpAsync.
		/// </summary>
		public async Task<string> GetResponseFromHttpsAsync(string sUrl, string jsonNotRequest, DroidLogger dLogger, bool ignoreSSlError = true, int connectTime = 10000, int readTime = 20000)
		{
			StrictMode.SetThreadPolicy(new StrictMode.ThreadPolicy.Builder().PermitAll().Build());

			HttpsURLConnection connection = null;

			BufferedWriter writer = null;
			BufferedReader br = null;

			Java.Net.URL url = null;

			try
			{
				url = new Java.Net.URL(sUrl);
				connection = (HttpsURLConnection)url.OpenConnection();

				connection.ConnectTimeout = connectTime;
				connection.ReadTimeout = readTime;
				connection.DoInput = true;
				connection.DoOutput = true;

				connection.SetRequestProperty("User-Agent", "Karat App/" + wrapperVer);
				connection.SetRequestProperty("Connection", "close");

				await connection.ConnectAsync();

				Stream stream = new BufferedStream(connection.OutputStream);
				writer = new BufferedWriter(new OutputStreamWriter(stream, "UTF-8"));
				writer.Write(jsonNotRequest);
				writer.Flush();
				stream.Close();

				br = new BufferedReader(new InputStreamReader(connection.InputStream));
				string line = "";
				StringBuilder sb = new StringBuilder();
				while ((line = br.ReadLine()) != null)
				{
					sb.Append(line);
				}

				return sb.ToString();
			}
			catch (MalformedURLException ex)
			{
				dLogger.WriteMessageTime("ERROR MalformedURLException:  -  {0}", LogType.ERROR, ex.ToString());
				return "";
			}
			catch (ProtocolException ex)
			{
				dLogger.WriteMessageTime("ERROR ProtocolException:  -  {0}", LogType.ERROR, ex.ToString());
				return "";
			}
			catch (Java.IO.IOException ex)
			{
				dLogger.WriteMessageTime("ERROR Java.IO.IOException:  -  {0}", LogType.ERROR, ex.ToString());
				return "";
			}
			catch (Exception ex)
			{
				dLogger.WriteMessageTime("ERROR GetResponseFromHttp:  -  {0}", LogType.ERROR, ex.ToString());
				return "";
			}
			finally
			{
				//Close the buffer if opened
				if (br != null)
				{
					br.Close();
					br.Dispose();
					br = null;
				}

				//close stream if opened
				if (writer != null)
				{
					writer.Close();
					writer.Dispose();
					writer = null;
				}

				//Disconnect the http connection
				if (connection != null)
				{
					connection.Disconnect();
					connection.Dispose();
					connection = null;
				}

				if (url != null)
				{
					url.Dispose();
					url = null;
				}
			}
		}
		#endregion

		/// <summary>
		/// Public entry point that only builds and posts the notification.
		/// </summary>
		public void RunNotification(NotificationItem notItem)
		{
			droidNotification(notItem);
		}

		/// <summary>
		/// Reports whether the ShortcutBadger library supports launcher badge counts here, except
		/// that it always returns false for devices of the manufacturer named in the check on
		/// Android O and later.
		/// </summary>
		public bool IsBadgeCounterSupported()
		{
			if (string.Equals(Android.OS.Build.Manufacturer, "Samsung", StringComparison.OrdinalIgnoreCase) && Build.VERSION.SdkInt >= BuildVersionCodes.O)
			{
				return false;
			}

			return ShortcutBadger.IsBadgeCounterSupported(Context);
		}

		/// <summary>
		/// Reads the launcher component name last enabled by RunTestBadging from default shared
		/// preferences; empty when never set.
		/// </summary>
		private string getLastEnabled()
		{
			return PreferenceManager.GetDefaultSharedPreferences(Context.ApplicationContext).GetString("LastEnabled", "");
		}

		private void setLastEnabled(string value)
		{
			// Commit writes synchronously, so the value is stored before RunTestBadging returns.
			ISharedPreferencesEditor editor = PreferenceManager.GetDefaultSharedPreferences(Context.ApplicationContext).Edit();
			editor.PutString("LastEnabled", value);
			editor.Commit();
		}

		/// <summary>
		/// Switches the enabled launcher component to one picked at random; the previous component
		/// is disabled first and the new one is remembered in preferences for the next call.
		/// </summary>
		public void RunTestBadging()
		{
			Random rnd = new Random();
			// Next(15) yields 0 to 14: 0 selects MainActivity, 1 to 10 select a1 to a10, and 11 to
			// 14 all select a10p.
			var i = rnd.Next(15);
			var packageManager = Context.ApplicationContext.PackageManager;
			var lastEnabledComponentName = getLastEnabled();
			if(string.IsNullOrEmpty(lastEnabledComponentName))
			{
				// On first use MainActivity is assumed to be the enabled one.
				lastEnabledComponentName = "ZendaLia.Droid.MainActivity";
			}

			var lastComponentName = new Android.Content.ComponentName("ZendaLia.Droid", lastEnabledComponentName);

			// DontKillApp keeps the running process alive while the component state changes.
			packageManager.SetComponentEnabledSetting(lastComponentName, Android.Content.PM.ComponentEnabledState.Disabled, Android.Content.PM.ComponentEnableOption.DontKillApp);

			if(i <= 0)
			{
				lastEnabledComponentName = "ZendaLia.Droid.MainActivity";
			}
			else if(i <= 10)
			{
				lastEnabledComponentName = "ZendaLia.Droid.a" + i.ToString();
			}
			else
			{
				lastEnabledComponentName = "ZendaLia.Droid.a10p";
			}

			var newComponentName = new Android.Content.ComponentName("ZendaLia.Droid", lastEnabledComponentName);

			packageManager.SetComponentEnabledSetting(newComponentName, Android.Content.PM.ComponentEnabledState.Enabled, Android.Content.PM.ComponentEnableOption.DontKillApp);

			// Stored so the next call knows which component to disable.
			setLastEnabled(lastEnabledComponentName);
		}

		/// <summary>
		/// Builds and posts a local notification: a tap intent, a channel on O and later, the title
		/// from firm data, a layout chosen by ViewStyle, and a delete intent that reports dismissal
		/// to NotificationDeleteReceiver.
		/// </summary>
		private void droidNotification(NotificationItem notItem)
		{
			Intent intent = null;
			if (notItem.ActionType == NotificationActionType.ShowSettings)
			{
				intent = new Intent(Context, typeof(WebSettings));
			}
			else
			{				
				// Firm notifications open MainActivity with the firm index and mini-app id as
				// extras; with a negative index and no settings action there is no tap intent at
				// all.
				if (notItem.FirmIndex > -1)
				{
					intent = new Intent(Context, typeof(MainActivity));
					intent.PutExtra("NotifyFirmIndex", notItem.FirmIndex.ToString());
					intent.PutExtra("NotifyMiniApp", notItem.MiniAppID);

					intent.SetAction(Intent.ActionMain);
					intent.AddCategory(Intent.CategoryLauncher);
					// SingleTop delivers the intent to an existing MainActivity on top instead of
					// starting another one.
					intent.SetFlags(ActivityFlags.SingleTop);
					// A new request code per firm notification keeps each PendingIntent distinct,
					// so a later notification does not replace the extras of an earlier one.
					pendingIntentId++;
				}

			}
			PendingIntent pendingIntent = null;
			if (intent != null)
			{
				// From Android S a PendingIntent must declare mutability, so Immutable is used
				// there and UpdateCurrent before.
				if (Build.VERSION.SdkInt >= BuildVersionCodes.S)
				{
					pendingIntent = PendingIntent.GetActivity(Context, pendingIntentId, intent, PendingIntentFlags.Immutable);
				}
				else
				{
					pendingIntent = PendingIntent.GetActivity(Context, pendingIntentId, intent, PendingIntentFlags.UpdateCurrent);
				}
			}

			NotificationManager notificationManager = (NotificationManager)Context.GetSystemService(Context.NotificationService);
			global::Android.Net.Uri alarmSound = RingtoneManager.GetDefaultUri(RingtoneType.Notification);

			NotificationCompat.Builder notificationBuilder = null;
			NotificationChannel channel = null;
			// On O and later sound, lights and vibration are set on the channel, which is created
			// or refreshed on every call.
			if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
			{
				channel = new NotificationChannel(Context.GetString(Resource.String.default_notification_channel_id), "karat_notify_channel", NotificationImportance.High);
				channel.EnableVibration(true);

				notificationBuilder = new NotificationCompat.Builder(Context, Context.GetString(Resource.String.default_notification_channel_id));
				
				channel.EnableLights(true);
				channel.EnableVibration(true);
				AudioAttributes audioAttributes = new AudioAttributes.Builder()
				.SetContentType(AudioContentType.Sonification)
				.SetUsage(AudioUsageKind.Notification)
				.Build();

				channel.SetSound(alarmSound, audioAttributes);
				notificationManager.CreateNotificationChannel(channel);

			}
			else
			{
				// Before O there are no channels; SetDefaults All requests the default sound,
				// vibration and lights.
				notificationBuilder = new NotificationCompat.Builder(Context, Context.GetString(Resource.String.default_notification_channel_id));
				notificationBuilder.SetDefaults((int)NotificationDefaults.All);
			}

			if (pendingIntent != null)
			{
				notificationBuilder.SetContentIntent(pendingIntent);
			}

			// Android P and later use the icon_noti_k icon; earlier versions use the app icon.
			if (Build.VERSION.SdkInt >= BuildVersionCodes.P)
			{
				notificationBuilder.SetSmallIcon(Resource.Mipmap.icon_noti_k);
			}
			else
			{
				notificationBuilder.SetSmallIcon(Resource.Mipmap.icon);
			}

			// Title rule: the firm name when it can be found, else the FirmID, and the Header when
			// there is no FirmID.
			string contentTitle = "";
			if (!string.IsNullOrEmpty(notItem.FirmID))
			{
				contentTitle = notItem.FirmID;

				// Creates the client so the firm lookup below has FirmConnectionsList to read.
				if (KaratCompactClient.Instance == null)
				{
					KaratCompactClient.KaratCompactClientInitial(new DroidCompactHardware(Android.App.Application.Context)
						, new DroidFilePortable(), this, new DroidLogger(), new DroidSymmetric(Symmetric.Provider.DES));
				}

				// The firm lists are read under the client's SyncRoot lock.
				lock (KaratCompactClient.SyncRoot)
				{
					if (notItem.FirmIndex > -1)
					{
						// With a firm index, the connection is found by index and the firm by
						// FirmID inside it.
						var fcItem = KaratCompactClient.Instance.FirmConnectionsList.Where(fc => fc.Index == notItem.FirmIndex).FirstOrDefault();
						if (fcItem != null)
						{
							var flItem = fcItem.FirmList.Where(fl => string.Equals(fl.Value.FirmID, notItem.FirmID)).FirstOrDefault();
							// The firm name is only used when the matched entry's Value is
							// present; otherwise the title stays the FirmID.
							if (flItem.Value != null)
							{
								contentTitle = flItem.Value.FirmName;
							}
						}
					}
					else
					{
						// Without an index, the connection itself is matched by FirmID.
						var fcItem = KaratCompactClient.Instance.FirmConnectionsList.Where(fc => string.Equals(fc.FirmID, notItem.FirmID)).FirstOrDefault();
						if (fcItem != null)
						{
							contentTitle = fcItem.FirmName;
						}
					}
				}
			}
			else
			{
				contentTitle = notItem.Header;
			}

			// The local post time in "dd.MM.yyyy HH:mm:ss" form is appended after a space.
			contentTitle = contentTitle + " " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");

			if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
			{
				notificationBuilder.SetCategory("email");
				notificationBuilder.SetVisibility(NotificationCompat.VisibilityPublic);
			}

			NotificationViewStyle viewStyle = notItem.ViewStyle;

			// Default and any unlisted style show the content as one line of text.
			switch (viewStyle)
			{
				case NotificationViewStyle.Default:
				default:
					{
						notificationBuilder.SetContentText(notItem.Content);
						break;
					}
				case NotificationViewStyle.BigTextStyle:
					{
						var bigTextStyle = new NotificationCompat.BigTextStyle();
						string bigText = notItem.Content;
						bigTextStyle.BigText(bigText);
						bigTextStyle.SetSummaryText(notItem.Header);
						notificationBuilder.SetStyle(bigTextStyle);
						break;
					}
				case NotificationViewStyle.BigPictureStyle:
					{
						var bigPictureStyle = new NotificationCompat.BigPictureStyle();
						if (!string.IsNullOrEmpty(notItem.Content))
						{
							// Content is treated as a base64 image; when decoding fails or content
							// is empty the app icon is shown instead.
							var bigPic = Base64ToImage(notItem.Content, 0, 0);
							if (bigPic != null)
							{
								bigPictureStyle.BigPicture(bigPic);
							}
							else
							{
								if (Build.VERSION.SdkInt >= BuildVersionCodes.P)
								{
									bigPictureStyle.BigPicture(BitmapFactory.DecodeResource(Context.Resources, Resource.Mipmap.icon_noti_k));
								}
								else
								{
									bigPictureStyle.BigPicture(BitmapFactory.DecodeResource(Context.Resources, Resource.Mipmap.icon));
								}
							}
						}
						else
						{
							if (Build.VERSION.SdkInt >= BuildVersionCodes.P)
							{
								bigPictureStyle.BigPicture(BitmapFactory.DecodeResource(Context.Resources, Resource.Mipmap.icon_noti_k));
							}
							else
							{
								bigPictureStyle.BigPicture(BitmapFactory.DecodeResource(Context.Resources, Resource.Mipmap.icon));
							}
						}
						bigPictureStyle.SetSummaryText(notItem.Header);
						notificationBuilder.SetStyle(bigPictureStyle);
						break;
					}
				case NotificationViewStyle.InboxStyle:
					{
						var inBoxStyle = new NotificationCompat.InboxStyle();

						// Content is split on CRLF; "a\r\nb\r\nc\r\nd\r\ne" gives five lines: "a"
						// becomes the collapsed text, "b" and "c" become inbox lines, and the
						// summary reads "+2 more".
						string[] notContents = notItem.Content.Split(new string[] { "\r\n" }, StringSplitOptions.None);
						// Counts down from 3, so at most three lines are shown: the first as
						// content text, the next two in the inbox.
						int linesCount = 3;
						foreach (var line in notContents)
						{
							if (linesCount == 0)
							{
								break;
							}

							if (linesCount == 3)
							{
								notificationBuilder.SetContentText(line);
							}
							else
							{
								inBoxStyle.AddLine(line);
							}

							linesCount--;
						}

						// The count of lines not shown is the total minus the three shown.
						if (notContents.Length > 3)
						{
							inBoxStyle.SetSummaryText(string.Format("+{0} more", (notContents.Length - 3).ToString()));
						}

						notificationBuilder.SetStyle(inBoxStyle);
						break;
					}
			}

			notificationBuilder.SetContentTitle(contentTitle);

			// The title, content and creation time go to NotificationDeleteReceiver when the user
			// dismisses the notification.
			Intent deleteNotClickIntent = new Intent(Context, typeof(NotificationDeleteReceiver));
			deleteNotClickIntent.PutExtra("notificationTitle", contentTitle);
			deleteNotClickIntent.PutExtra("notificationContent", notItem.Content);
			deleteNotClickIntent.PutExtra("notificationCreatedDT", DateTime.Now.ToString());

			PendingIntent deletePendingIntent = null;
			if (Build.VERSION.SdkInt >= BuildVersionCodes.S)
			{
				// NotificationID is the request code, so reposting the same ID replaces the extras
				// of the earlier delete intent through UpdateCurrent.
				deletePendingIntent = PendingIntent.GetBroadcast(Context, notItem.NotificationID, deleteNotClickIntent, PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent);
			}
			else
			{
				deletePendingIntent = PendingIntent.GetBroadcast(Context, notItem.NotificationID, deleteNotClickIntent, PendingIntentFlags.UpdateCurrent);
			}

			notificationBuilder.SetDeleteIntent(deletePendingIntent);
			notificationBuilder.SetAutoCancel(true);
			
			global::Android.App.Notification notification = notificationBuilder.Build();
			notification.Flags = NotificationFlags.AutoCancel;

			// Before O the vibration default is added to the built notification as well.
			if (Build.VERSION.SdkInt < BuildVersionCodes.O)
			{
				notification.Defaults |= NotificationDefaults.Vibrate;
			}

			// Posting with an existing NotificationID replaces that notification.
			notificationManager.Notify(notItem.NotificationID, notification);
		}

		/// <summary>
		/// Looks up a string resource by its Resource.String field name through reflection; an
		/// unknown key makes GetField return null, the access throws, and "" is returned.
		/// </summary>
		public string GetLocalizedText(string key)
		{
			try
			{
				var res_id = (int)(typeof(Resource.String).GetField(key).GetRawConstantValue());
				return Context.Resources.GetText(res_id);
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// Returns true whenever an active network exists and reports its kind: WiFi, Mobile, LTE,
		/// or Unknown for any other type.
		/// </summary>
		public bool IsOnline(out NetworkType netType)
		{
			netType = NetworkType.Unknown;

			NetworkInfo ni = ((ConnectivityManager)Context.GetSystemService(Context.ConnectivityService)).ActiveNetworkInfo;

			if (ni != null)
			{
				switch (ni.Type)
				{
					case ConnectivityType.Wifi:
						netType = NetworkType.WiFi;
						break;
					case ConnectivityType.Mobile:
					case ConnectivityType.MobileDun:
					case ConnectivityType.Mms:
					case ConnectivityType.MobileHipri:
					case ConnectivityType.MobileSupl:
						netType = NetworkType.Mobile;
						break;
				}

				// A mobile connection is refined through TelephonyManager: LTE if the current
				// network type is LTE, otherwise it stays Mobile.
				if (netType == NetworkType.Mobile)
				{
					TelephonyManager tm = (TelephonyManager)Context.GetSystemService(Context.TelephonyService);
					if (tm != null)
					{
						if (tm.NetworkType == global::Android.Telephony.NetworkType.Lte)
						{
							netType = NetworkType.LTE;
						}
						else
						{
							netType = NetworkType.Mobile;
						}
					}
				}
			}

			// True even when netType stayed Unknown.
			return ni != null;

		}

		/// <summary>
		/// Turns Wi-Fi on or off; any exception is returned as text in error, which stays empty on
		/// success.
		/// </summary>
		public void SetWiFiEnabled(bool On, out string error)
		{
			error = "";

			try
			{
				WifiManager mng = (WifiManager)Context.GetSystemService(Context.WifiService);
				mng.SetWifiEnabled(On);
			}
			catch (Exception ex)
			{
                error += string.Format("Fail SetWifiEnabled [Exception: {0}]", ex);
			}
		}

		/// <summary>
		/// True only when every display reports Off; one display in any other state gives false,
		/// and an empty display list gives true.
		/// </summary>
		public bool IsScreenOFF()
		{
			DisplayManager mDisplayManager = (DisplayManager) Context.GetSystemService(Context.DisplayService);

			bool isScreenOn = false;
			foreach (var display in mDisplayManager.GetDisplays())
			{
				if (display.State != Android.Views.DisplayState.Off)
				{
					isScreenOn = true;
				}
			}

			return !isScreenOn;
		}

		public static void StartAlarm(Context context, Intent i, int periodMilisec, int alarmID)
		{
		}

        /// <summary>
        /// Reads the saved token on a separate thread and blocks the caller until that thread
        /// signals WaitHandle.
        /// </summary>
        public string GetSavedFcmToken()
		{
			// Both the success and the failure path set WaitHandle, so the caller's wait always
			// ends.
			System.Threading.Thread tokenThread = new System.Threading.Thread(() =>
			{
				try
				{
					string defaultVal = this.Context.GetString(Resource.String.preference_fbtockenfile_key);

					var prefs = PreferenceManager.GetDefaultSharedPreferences(this.Context);
					// When no token is saved, KaratCompactClient.Instance.FcmToken is the default.
					token = prefs.GetString("last_firebase_token", KaratCompactClient.Instance.FcmToken);
					WaitHandle.Set();
				}
				catch(Exception ex)
				{
					var drlog = new DroidLogger();
					drlog.WriteMessageTime("DroidUtils.GetSavedFcmToken Exception:" + ex.ToString(), LogType.ERROR);
					WaitHandle.Set();
				}
			});

			// The event is created before the thread starts, so the worker always has an event to
			// set.
			WaitHandle = new ManualResetEvent(false);

			tokenThread.Start();

			WaitHandle.WaitOne();

			return token;
		}

		/// <summary>
		/// Shows a long toast on the UI thread; Context must be an Activity.
		/// </summary>
		public void ShowToast(string text)
		{
			((Activity)Context).RunOnUiThread(() =>
			{
				Toast.MakeText(Context, text, ToastLength.Long).Show();
			});
		}

		#region MIUI check methods
		/// <summary>
		/// True when the intent resolves to at least one activity that accepts default-category
		/// intents.
		/// </summary>
		private static bool isIntentResolved(Context ctx, Intent intent)
		{
			return intent != null && ctx.PackageManager.ResolveActivity(intent, PackageInfoFlags.MatchDefaultOnly) != null;
		}

		/// <summary>
		/// Returns true when any installed package name starts with the fixed prefix, or otherwise
		/// when any of four vendor-specific intents resolves to an activity.
		/// </summary>
		public static bool IsMIUI(Context  ctx)
		{
			// MatchAll lists every installed package, so this loop grows with the number of apps.
			var packages = ctx.PackageManager.GetInstalledPackages(PackageInfoFlags.MatchAll);
			foreach (PackageInfo packageInfo in packages)
			{
				if (packageInfo.PackageName.StartsWith("com.miui."))
				{
					return true;
				}
			}

			// The checks short-circuit, so the first intent that resolves ends the search.
			return isIntentResolved(ctx, new Intent("miui.intent.action.OP_AUTO_START").AddCategory(Intent.CategoryDefault)) ||
					isIntentResolved(ctx, new Intent().SetComponent(new ComponentName("com.miui.securitycenter", "com.miui.permcenter.autostart.AutoStartManagementActivity"))) ||
					isIntentResolved(ctx, new Intent("miui.intent.action.POWER_HIDE_MODE_APP_LIST").AddCategory(Intent.CategoryDefault)) ||
					isIntentResolved(ctx, new Intent().SetComponent(new ComponentName("com.miui.securitycenter", "com.miui.powercenter.PowerSettings")));
		}
		#endregion
	}
}
