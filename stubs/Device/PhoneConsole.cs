// Stands in for the phone: the commands a person (or a test) gives it, and the screen it shows as text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace StandIn
{
    public sealed class PhoneConsole : IDisposable
    {
        public const string Commands = "screen, tap ID [N] (or a link of the page), item N, type ID TEXT, dialog positive|negative|neutral|N, back, up, open PATH, "
            + "broadcast ACTION k=v ..., js NAME METHOD ARG..., keys TEXT, camera TEXT, finger ok|fail|cancel, notification N [dismiss], push k=v ..., return ok|cancel, wait MS, quit";

        public Device Device { get; }
        // How long a command may keep the phone busy before the screen is printed anyway.
        public int IdleMs { get; set; } = 5000;
        public bool Quit { get; private set; }
        string last = "";
        int toasts, intents, logs;

        public PhoneConsole(Assembly app, string dataDir)
        {
            Device = Device.Boot(app, dataDir);
            Device.WaitIdle(IdleMs);
        }

        public static PhoneConsole Boot(string dataDir) => new PhoneConsole(typeof(ZendaLia.Droid.MainActivity).Assembly, dataDir);

        public void Dispose() => Device.Stop();

        // The whole screen, then what happened since the last print (toasts, other apps started, errors in the log).
        public string Screen()
        {
            last = State();
            return last + Events();
        }

        // Runs one command line, waits until the phone is idle and tells what changed on the screen.
        public string Run(string line)
        {
            line = (line ?? "").Trim();
            if (line.Length == 0 || line[0] == '#') return "";
            if (line == "screen") { Device.WaitIdle(IdleMs); return Screen(); }
            string said;
            try { said = Do(line); }
            catch (Exception e) { said = "error: " + Message(e); }
            if (Quit) return "";
            Device.WaitIdle(IdleMs);
            var now = State();
            var sb = new StringBuilder();
            if (said != null) sb.AppendLine(said);
            sb.Append(FirstLine(now) != FirstLine(last) ? now : Diff(last, now));
            last = now;
            sb.Append(Events());
            return sb.Length == 0 ? "(no change)\n" : sb.ToString();
        }

        sealed class Oops : Exception { public Oops(string m) : base(m) { } }

        static string Message(Exception e)
        {
            while ((e is TargetInvocationException || e is AggregateException) && e.InnerException != null) e = e.InnerException;
            var m = e is Oops ? e.Message : e.GetType().Name + ": " + e.Message;
            return FirstLine(m);
        }

        static string FirstLine(string s) { int i = s.IndexOf('\n'); return i < 0 ? s : s.Substring(0, i); }

        static List<string> Words(string s) => Regex.Matches(s, "(?:\"[^\"]*\"|[^\\s\"])+").Select(m => m.Value.Replace("\"", "")).ToList();

        // The raw text after the first n words (quotes around all of it are taken off).
        static string Rest(string line, int n)
        {
            var r = Regex.Match(line, @"^\s*(?:\S+(?:\s+|$)){" + n + @"}(.*)$", RegexOptions.Singleline).Groups[1].Value;
            return r.Length > 1 && r[0] == '"' && r[r.Length - 1] == '"' ? r.Substring(1, r.Length - 2) : r;
        }

        static int Int(List<string> a, int i, string what) => i < a.Count && int.TryParse(a[i], out var n) ? n : throw new Oops("missing or bad " + what);

        void OnMain(Action a) => Device.RunOnMain(a);

        Activity Top => Device.TopActivity;

        // What a tap can reach: the top dialog while one is shown (it is modal), else the activity.
        IEnumerable<View> Roots()
        {
            var d = global::StandIn.Screen.TopDialog;
            if (d != null) yield return d.Window.DecorView;
            else if (Top != null) yield return Top.Window.DecorView;
        }

        View Pick(string id, int n)
        {
            var all = Roots().Select(r => global::StandIn.Screen.Find(r, id)).FirstOrDefault(l => l.Count > 0)
                ?? throw new Oops("no view " + id + (global::StandIn.Screen.TopDialog != null ? " in the dialog" : " on the screen"));
            if (n < 0 || n >= all.Count) throw new Oops(id + " has " + all.Count + " match(es), no " + n);
            return all[n];
        }

        string Do(string line)
        {
            var a = Words(line);
            string cmd = a[0].ToLowerInvariant(), said = null;
            var d = Device;
            switch (cmd)
            {
                case "tap":
                    if (a.Count < 2) throw new Oops("tap ID [N]");
                    OnMain(() =>
                    {
                        // no view of that id: a link of that text on the page
                        if (!Roots().Any(r => global::StandIn.Screen.Find(r, a[1]).Count > 0) && Roots().SelectMany(global::StandIn.Screen.Tree).OfType<WebView>().FirstOrDefault(w => w.IsShown) is WebView page && page.TapLink(a[1])) return;
                        var v = Pick(a[1], a.Count > 2 ? Int(a, 2, "N") : 0);
                        if (!v.IsShown) throw new Oops(a[1] + " is not shown");
                        if (!v.Enabled) throw new Oops(a[1] + " is disabled");
                        // The view's PerformClick is called directly, so only its click handling
                        // runs; a real tap on Android arrives as touch events, which touch
                        // listeners and the pressed state would also see.
                        if (!v.PerformClick()) throw new Oops(a[1] + " does not react to a tap");
                    });
                    break;
                case "item":
                    int row = Int(a, 1, "row number");
                    OnMain(() =>
                    {
                        var lv = Roots().SelectMany(global::StandIn.Screen.Tree).OfType<ListView>().FirstOrDefault(l => l.IsShown) ?? throw new Oops("no list on the screen");
                        if (!lv.ClickRow(row)) throw new Oops("no row " + row + " to tap (" + lv.Rows.Count + " rows)");
                    });
                    break;
                case "type":
                    if (a.Count < 2) throw new Oops("type ID TEXT");
                    var text = Rest(line, 2);
                    OnMain(() =>
                    {
                        if (!(Pick(a[1], 0) is EditText et)) throw new Oops(a[1] + " is no text field");
                        if (!et.IsShown || !et.Enabled) throw new Oops(a[1] + " is not shown or disabled");
                        et.RequestFocus();
                        // The whole text is assigned to the field in one step, while on a real
                        // phone it comes through the keyboard a character at a time, so watchers
                        // of the text see one change here instead of one per keystroke.
                        et.Text = text;
                    });
                    break;
                case "dialog":
                    if (a.Count < 2) throw new Oops("dialog positive|negative|neutral|N");
                    OnMain(() =>
                    {
                        var dlg = global::StandIn.Screen.TopDialog ?? throw new Oops("no dialog on the screen");
                        if (int.TryParse(a[1], out var n))
                        {
                            var lv = global::StandIn.Screen.Tree(dlg.Window.DecorView).OfType<ListView>().FirstOrDefault() ?? throw new Oops("the dialog has no list");
                            if (!lv.ClickRow(n)) throw new Oops("no item " + n + " in the dialog");
                        }
                        else if (!Enum.TryParse<DialogButtonType>(a[1], true, out var b) || !dlg.Click(b)) throw new Oops("the dialog has no " + a[1] + " button");
                    });
                    break;
                case "back":
                    OnMain(() =>
                    {
                        if (d.Biometric != null) { d.AnswerBiometric("cancel"); return; }
                        var dlg = global::StandIn.Screen.TopDialog;
                        if (dlg != null) { if (dlg.Cancelable) dlg.Cancel(); else said = "(the dialog cannot be cancelled)"; return; }
                        var top = Top ?? throw new Oops("no activity");
                        if (!Key(Keycode.Back, '\0')) top.OnBackPressed();
                    });
                    break;
                case "up":
                    OnMain(() => { if (!global::StandIn.Screen.Up(Top ?? throw new Oops("no activity"))) said = "(up was not handled)"; });
                    break;
                case "open":
                    var path = Path.GetFullPath(Rest(line, 1));
                    if (!File.Exists(path)) throw new Oops("no file " + path);
                    var view = new Intent(Intent.ActionView).SetDataAndType(Android.Net.Uri.FromFile(new Java.IO.File(path)), Mime(path)).AddFlags(ActivityFlags.NewTask);
                    if (d.ResolveActivity(view) == null)
                    {
                        // no filter takes the file: "Open with" lists the app's viewers and the user picks it
                        var with = d.AppTypes.FirstOrDefault(t => t.GetCustomAttributes(typeof(IntentFilterAttribute), false).Cast<IntentFilterAttribute>().Any(f => f.Actions.Contains(Intent.ActionView)));
                        if (with != null) view.SetComponent(new ComponentName(d.PackageName, with.FullName));
                    }
                    d.StartActivity(null, view, -1);
                    break;
                case "broadcast":
                    if (a.Count < 2) throw new Oops("broadcast ACTION k=v ...");
                    var i = new Intent(a[1]);
                    foreach (var kv in a.Skip(2)) Extra(i, kv);
                    d.SendBroadcast(i);
                    break;
                case "js":
                    if (a.Count < 3) throw new Oops("js NAME METHOD ARG...");
                    WebView web = null;
                    OnMain(() => web = Roots().SelectMany(global::StandIn.Screen.Tree).OfType<WebView>().OrderBy(w => w.IsShown ? 0 : 1).FirstOrDefault());
                    if (web == null) throw new Oops("no web page on the screen");
                    var call = web.CallJs(a[1], a[2], a.Skip(3).ToArray());
                    if (!call.Wait(IdleMs)) return "(js call still running)";
                    return call.Result == null ? null : "js: " + call.Result;
                case "keys":
                    var keys = Rest(line, 1);
                    if (Top == null) throw new Oops("no activity");
                    foreach (var c in keys) OnMain(() => Key(KeyOf(c), c));
                    // Enter always follows the typed text here; on a real phone a person presses
                    // it only by choice.
                    OnMain(() => Key(Keycode.Enter, '\n'));
                    break;
                case "camera":
                    if (!d.Camera(Rest(line, 1))) throw new Oops("the camera is not open");
                    break;
                case "finger":
                    if (a.Count < 2 || !new[] { "ok", "fail", "cancel" }.Contains(a[1])) throw new Oops("finger ok|fail|cancel");
                    bool answered = false;
                    OnMain(() => answered = d.AnswerBiometric(a[1]));
                    if (!answered) throw new Oops("no biometric prompt on the screen");
                    break;
                case "notification":
                    int nn = Int(a, 1, "notification number");
                    bool dismiss = a.Count > 2 && a[2] == "dismiss", done = false;
                    OnMain(() => done = dismiss ? d.DismissNotification(nn) : d.OpenNotification(nn));
                    if (!done) throw new Oops("no notification " + nn);
                    break;
                case "push":
                    // a data message from the server to the device's token; \r\n in a value are escapes
                    var data = new Dictionary<string, string>();
                    foreach (var kv in a.Skip(1))
                    {
                        int eq = kv.IndexOf('=');
                        if (eq <= 0) throw new Oops("push k=v ...");
                        data[kv.Substring(0, eq)] = Regex.Unescape(kv.Substring(eq + 1));
                    }
                    if (!d.Push(data)) throw new Oops("the app has no messaging service");
                    break;
                case "return":
                    if (a.Count < 2 || a[1] != "ok" && a[1] != "cancel") throw new Oops("return ok|cancel");
                    bool returned = false;
                    // The other app answers only with OK or cancelled and never with result data,
                    // whereas a real app started for a result can return an intent carrying data.
                    OnMain(() => returned = d.AnswerOtherApp(null, a[1] == "ok" ? Result.Ok : Result.Canceled));
                    if (!returned) throw new Oops("no other app was started for a result");
                    break;
                case "wait":
                    Thread.Sleep(Int(a, 1, "milliseconds"));
                    break;
                case "quit":
                    Quit = true;
                    d.Stop();
                    break;
                default:
                    throw new Oops("unknown command " + a[0] + "; commands: " + Commands);
            }
            return said;
        }

        // A key goes down and up: to the focused view of the top dialog, else to the top activity.
        bool Key(Keycode code, char c)
        {
            var dlg = global::StandIn.Screen.TopDialog;
            var f = global::StandIn.Screen.Focused;
            Func<KeyEvent, bool> send = dlg != null && f != null && f.RootView == dlg.Window.DecorView ? f.DispatchKeyEvent : Top.DispatchKeyEvent;
            bool handled = send(new KeyEvent(KeyEventActions.Down, code) { UnicodeChar = c });
            send(new KeyEvent(KeyEventActions.Up, code) { UnicodeChar = c });
            return handled;
        }

        /// <summary>
        /// Only digits, ASCII letters, space, period, comma and minus get a key code; any other
        /// character is sent as Keycode.Unknown carrying just its Unicode character, although
        /// Android defines codes for many more keys.
        /// </summary>
        static Keycode KeyOf(char c) => c >= '0' && c <= '9' ? (Keycode)(7 + c - '0') : char.IsAsciiLetter(c) ? (Keycode)(29 + char.ToLowerInvariant(c) - 'a')
            : c == ' ' ? (Keycode)62 : c == '.' ? (Keycode)56 : c == ',' ? (Keycode)55 : c == '-' ? (Keycode)69 : Keycode.Unknown;

        // k=v (a string), k:int=1, k:long=1, k:bool=true, k:bytes=text
        static void Extra(Intent i, string kv)
        {
            int eq = kv.IndexOf('=');
            if (eq <= 0) throw new Oops("an extra is k=v, not " + kv);
            string k = kv.Substring(0, eq), v = kv.Substring(eq + 1), type = "string";
            int colon = k.IndexOf(':');
            if (colon > 0) { type = k.Substring(colon + 1); k = k.Substring(0, colon); }
            switch (type)
            {
                case "string": i.PutExtra(k, v); break;
                case "int": i.PutExtra(k, int.Parse(v)); break;
                case "long": i.PutExtra(k, long.Parse(v)); break;
                case "bool": i.PutExtra(k, bool.Parse(v)); break;
                case "bytes": i.PutExtra(k, Encoding.UTF8.GetBytes(v)); break;
                default: throw new Oops("extra types are string, int, long, bool, bytes; not " + type);
            }
        }

        // What a file manager would say the file is.
        static string Mime(string path) => Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".pdf" => "application/pdf", ".txt" => "text/plain", ".xml" => "text/xml", ".html" or ".htm" => "text/html",
            ".jpg" or ".jpeg" => "image/jpeg", ".png" => "image/png", ".zip" => "application/zip",
            ".pfx" or ".p12" => "application/x-pkcs12", ".cer" or ".crt" => "application/x-x509-ca-cert",
            _ => "application/octet-stream",
        };

        string State()
        {
            var sb = new StringBuilder();
            OnMain(() =>
            {
                var d = Device;
                var top = Top;
                if (top == null) sb.AppendLine("[no activity]");
                foreach (var l in global::StandIn.Screen.Describe(top).Replace("\r", "").Split('\n'))
                    if (l.Length > 0 && !l.StartsWith("toast: ")) sb.AppendLine(l);
                List<string> stack;
                lock (d.Activities) stack = d.Activities.Where(x => !x.IsFinishing).Select(x => x.GetType().Name).ToList();
                if (stack.Count > 1) sb.Append("stack: ").AppendLine(string.Join(" > ", stack));
                if (d.Biometric is { } p)
                    sb.Append("biometric prompt \"").Append(p.Title).Append("\" ").Append(p.Subtitle).Append(' ').Append(p.Description).Append(" [cancel: ").Append(p.NegativeButtonText).AppendLine("]");
                if (d.Scanner is { } s) sb.AppendLine("camera: scanning" + (s.IsTorchOn ? " (torch on)" : ""));
                lock (d.Notifications)
                    for (int i = 0; i < d.Notifications.Count; i++)
                    {
                        var n = d.Notifications[i];
                        sb.Append("notification ").Append(i).Append(": \"").Append(n.Title).Append("\" ").Append(n.Text);
                        if (n.BigText != null && n.BigText != n.Text) sb.Append(" | ").Append(n.BigText);
                        if (n.Lines != null) sb.Append(" | ").Append(string.Join(" / ", n.Lines));
                        if (n.Picture != null) sb.Append(" | picture");
                        if (n.Summary != null) sb.Append(" (").Append(n.Summary).Append(')');
                        sb.AppendLine();
                    }
                if (d.Badge != 0) sb.Append("badge: ").Append(d.Badge).AppendLine();
                if (d.SoundsPlayed != 0) sb.Append("sounds played: ").Append(d.SoundsPlayed).AppendLine();
            });
            return sb.ToString().Replace("\r", "");
        }

        string Events()
        {
            var d = Device;
            var sb = new StringBuilder();
            lock (d.Toasts) for (; toasts < d.Toasts.Count; toasts++) sb.Append("toast: ").AppendLine(d.Toasts[toasts]);
            lock (d.OtherAppIntents) for (; intents < d.OtherAppIntents.Count; intents++) sb.Append("other app: ").AppendLine(d.OtherAppIntents[intents].ToString());
            lock (d.Logcat)
                for (; logs < d.Logcat.Count; logs++)
                    if (d.Logcat[logs].StartsWith("E/")) sb.Append("log: ").AppendLine(FirstLine(d.Logcat[logs]));
            return sb.ToString();
        }

        // The lines that went ("- ") and came ("+ ") between two prints.
        static string Diff(string before, string after)
        {
            string[] x = before.TrimEnd('\n').Split('\n'), y = after.TrimEnd('\n').Split('\n');
            var common = new int[x.Length + 1, y.Length + 1];
            for (int i = x.Length - 1; i >= 0; i--)
                for (int j = y.Length - 1; j >= 0; j--)
                    common[i, j] = x[i] == y[j] ? common[i + 1, j + 1] + 1 : Math.Max(common[i + 1, j], common[i, j + 1]);
            var sb = new StringBuilder();
            int p = 0, q = 0;
            while (p < x.Length || q < y.Length)
                if (p < x.Length && q < y.Length && x[p] == y[q]) { p++; q++; }
                else if (p < x.Length && (q == y.Length || common[p + 1, q] >= common[p, q + 1])) sb.Append("- ").AppendLine(x[p++]);
                else sb.Append("+ ").AppendLine(y[q++]);
            return sb.ToString();
        }
    }
}
