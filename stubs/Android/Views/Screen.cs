// Stand-in for the Android platform: the phone's screen (focus, layout passes, dialogs, toasts) and its text dump.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.App;
using Android.Views;
using Android.Widget;

namespace StandIn
{
    public partial class Device
    {
        // shown dialogs, the top one last
        public List<Dialog> Dialogs { get; } = new List<Dialog>();
    }

    public static class Screen
    {
        static readonly HashSet<View> pendingLayout = new HashSet<View>();

        public static View Focused { get; set; }
        public static IWindowManager WindowManager { get; } = new WindowManagerImpl();

        // Extra text for a view (e.g. a WebView's page and script log); the first non-null answer is shown.
        public static readonly List<Func<View, string>> Describers = new List<Func<View, string>>();

        // The top dialog of the top activity (a dialog belongs to the activity it was made with; those of destroyed ones are gone).
        public static Dialog TopDialog => DialogOf(Device.Current?.TopActivity);

        public static Dialog DialogOf(Activity a)
        {
            var l = Device.Current?.Dialogs;
            if (l == null) return null;
            lock (l)
            {
                l.RemoveAll(d => Owner(d)?.IsDestroyed == true);
                return l.LastOrDefault(d => Owner(d) == null || Owner(d) == a);
            }
        }

        static Activity Owner(Dialog d)
        {
            var c = d.Context;
            while (!(c is Activity) && c is Android.Content.ContextWrapper w) c = w.BaseContext;
            return c as Activity;
        }

        public static IEnumerable<View> Tree(View root)
        {
            yield return root;
            if (root is ViewGroup g)
                foreach (var c in g.Children.ToArray())
                    foreach (var v in Tree(c)) yield return v;
        }

        // Views with this id name (the layout's @+id name or the Resource.Id field), in tree order, list rows included;
        // else a view by its text, or one without id by its class name.
        public static List<View> Find(View root, string name)
        {
            var all = Tree(root).ToList();
            var r = all.Where(v => Name(v) == name).ToList();
            return r.Count > 0 ? r : all.Where(v => (v as TextView)?.Text == name || Name(v) == null && (v.LayoutName ?? v.GetType().Name) == name).ToList();
        }

        static string Name(View v) => v.XmlId ?? AppResources.IdName(v.Id);

        public static void LayoutSoon(View v)
        {
            var root = v.RootView;
            var dev = Device.Current;
            if (dev == null || root.LayoutName != "decor") return;
            lock (pendingLayout) if (!pendingLayout.Add(root)) return;
            dev.Post(() => { lock (pendingLayout) pendingLayout.Remove(root); Layout(root); });
        }

        // A layout pass of a window: every GlobalLayout observer of the tree hears it.
        public static void Layout(View root)
        {
            // Only the observers are told. No measure or layout of views takes place, so sizes and
            // positions stay as they were, whereas Android calls these observers after laying the
            // tree out.
            foreach (var v in Tree(root).ToArray()) v.ObserverIfAny?.DispatchOnGlobalLayout();
        }

        internal static void ShowDialog(Dialog d)
        {
            var l = Device.Current.Dialogs;
            lock (l) { l.Remove(d); l.Add(d); }
            LayoutSoon(d.Window.DecorView);
        }

        internal static void RemoveDialog(Dialog d)
        {
            var l = Device.Current.Dialogs;
            lock (l) l.Remove(d);
        }

        internal static void AddToast(string text)
        {
            var l = Device.Current.Toasts;
            lock (l) l.Add(text);
        }

        // The toolbar's up arrow: the activity's options item "home".
        public static bool Up(Activity a) => a.OnOptionsItemSelected(new MenuItem(Android.Resource.Id.Home));

        public static string Describe(Activity a)
        {
            var sb = new StringBuilder();
            if (a != null)
            {
                sb.Append("[").Append(a.GetType().Name).Append("]");
                if (a is AndroidX.AppCompat.App.AppCompatActivity c && c.SupportActionBar is { } bar)
                    sb.Append(" title \"").Append(bar.Title).Append('"').Append(bar.HomeAsUp ? " [up]" : "");
                sb.AppendLine();
                foreach (var v in ((ViewGroup)a.Window.DecorView).Children) Describe(v, sb, 1);
            }
            var top = TopDialog;
            if (top != null) DescribeDialog(top, sb);
            var toasts = Device.Current?.Toasts;
            if (toasts != null) lock (toasts) foreach (var t in toasts) sb.Append("toast: ").AppendLine(t);
            return sb.ToString();
        }

        public static void DescribeDialog(Dialog d, StringBuilder sb)
        {
            sb.Append("dialog");
            if (!string.IsNullOrEmpty(d.Title)) sb.Append(" \"").Append(d.Title).Append('"');
            if (!string.IsNullOrEmpty(d.Message)) sb.Append(": ").Append(d.Message.Replace("\n", " / "));
            foreach (var b in d.Buttons.OrderBy(b => -(int)b.Key)) sb.Append(" [").Append(b.Key.ToString().ToLowerInvariant()).Append(": ").Append(b.Value.Text).Append(']');
            sb.AppendLine();
            foreach (var v in ((ViewGroup)d.Window.DecorView).Children) Describe(v, sb, 1);
        }

        static void Describe(View v, StringBuilder sb, int depth)
        {
            string line = Line(v);
            bool gone = v.Visibility == ViewStates.Gone;
            if (line != null || gone)
            {
                sb.Append(' ', depth * 2).Append(line ?? v.LayoutName ?? v.GetType().Name);
                if (gone) { sb.AppendLine(" (gone)"); return; }
                sb.AppendLine();
            }
            int inner = line != null ? depth + 1 : depth;
            if (v is ListView lv)
            {
                for (int i = 0; i < lv.Rows.Count; i++)
                    sb.Append(' ', inner * 2).Append("row ").Append(i).Append(": ").AppendLine(string.Join("; ", Tree(lv.Rows[i]).Where(r => r.IsShown || r == lv.Rows[i]).Select(Line).Where(s => s != null)));
                return;
            }
            if (v is ViewGroup g)
                foreach (var c in g.Children) Describe(c, sb, inner);
        }

        // One view as "Class id "text" [state]"; null for a plain container without id.
        static string Line(View v)
        {
            string id = Name(v);
            var parts = new List<string>();
            switch (v)
            {
                case AndroidX.AppCompat.Widget.Toolbar tb: if (tb.Title != null) parts.Add('"' + tb.Title + '"'); break;
                case CompoundButton cb: parts.Add('"' + cb.Text + '"'); parts.Add(cb.Checked ? "[x]" : "[ ]"); break;
                case EditText et:
                    parts.Add('"' + (et.IsPassword ? new string('*', et.Text.Length) : et.Text) + '"');
                    if (et.Text.Length == 0 && !string.IsNullOrEmpty(et.Hint)) parts.Add("hint \"" + et.Hint + '"');
                    break;
                case TextView tv: parts.Add('"' + tv.Text.Replace("\n", " / ") + '"'); break;
                case ImageView iv:
                    if (iv.ImageBitmap != null) parts.Add("bitmap " + iv.ImageBitmap.Width + "x" + iv.ImageBitmap.Height);
                    else if (iv.ImageResource != 0) parts.Add("@" + (AppResources.Name(iv.ImageResource).Name ?? iv.ImageResource.ToString()));
                    break;
                case ListView lv: parts.Add(lv.Rows.Count + " rows"); break;
            }
            foreach (var d in Describers) { var s = d(v); if (s != null) { parts.Add(s); break; } }
            if (!v.Enabled) parts.Add("(disabled)");
            if (v.Visibility == ViewStates.Invisible) parts.Add("(invisible)");
            if (id == null && parts.Count == 0 && (v is ViewGroup || !v.HasClickHandler)) return null;
            return (v.LayoutName ?? v.GetType().Name) + (id != null ? " " + id : "") + (parts.Count > 0 ? " " + string.Join(" ", parts) : "");
        }

        public class MenuItem : Java.Lang.Object, IMenuItem
        {
            public MenuItem(int itemId) { ItemId = itemId; }
            public int ItemId { get; }
        }

        class WindowManagerImpl : Java.Lang.Object, IWindowManager
        {
            public Display DefaultDisplay { get; } = new Display();
        }
    }
}
