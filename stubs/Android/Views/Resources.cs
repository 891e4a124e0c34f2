// Stand-in for the Android platform: resources (ids from the app's Resource class, strings from Resources/values/Strings.xml).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace StandIn
{
    public static class AppResources
    {
        static readonly object sync = new object();
        static Assembly loaded;
        static Dictionary<int, (string Kind, string Name)> byId;
        static Dictionary<string, int> byName;
        static Dictionary<string, string> strings;
        static readonly Dictionary<int, (string, string)> system = new Dictionary<int, (string, string)>
        {
            [Android.Resource.Id.Home] = ("Id", "home"), [Android.Resource.Drawable.IcDialogAlert] = ("Drawable", "ic_dialog_alert"),
        };

        public static Assembly App => Device.Current?.AppAssembly ?? AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "ZendaLia.Droid");
        public static string Folder => Path.Combine(Path.GetDirectoryName(App?.Location ?? typeof(AppResources).Assembly.Location), "Resources");

        static void Load()
        {
            var app = App;
            if (byId != null && loaded == app) return;
            lock (sync)
            {
                var ids = new Dictionary<int, (string, string)>(system);
                var names = new Dictionary<string, int>(StringComparer.Ordinal);
                var res = app?.GetType("ZendaLia.Droid.Resource") ?? app?.GetTypes().FirstOrDefault(t => t.Name == "Resource" && t.DeclaringType == null);
                foreach (var nested in res?.GetNestedTypes() ?? Type.EmptyTypes)
                    foreach (var f in nested.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
                    {
                        int v = (int)f.GetValue(null);
                        ids[v] = (nested.Name, f.Name);
                        names[nested.Name + "/" + f.Name] = v;
                    }
                // Only the default values folder is read. Qualified folders, such as those for a
                // language, are never looked at, so a locale set through Configuration changes no
                // text here, unlike on Android.
                strings = ReadStrings(Path.Combine(Folder, "values", "Strings.xml"));
                byName = names; loaded = app; byId = ids;
            }
        }

        static Dictionary<string, string> ReadStrings(string file)
        {
            var d = new Dictionary<string, string>();
            if (!File.Exists(file)) file = Directory.Exists(Path.GetDirectoryName(file)) ? Directory.GetFiles(Path.GetDirectoryName(file), "strings.xml", new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive }).FirstOrDefault() : null;
            if (file == null) return d;
            foreach (var e in XDocument.Load(file).Root.Elements("string"))
                d[(string)e.Attribute("name")] = Unescape(e.Value);
            return d;
        }

        static string Unescape(string s)
        {
            s = s.Trim();
            if (s.Length > 1 && s[0] == '"' && s[s.Length - 1] == '"') s = s.Substring(1, s.Length - 2);
            return s.Replace("\\n", "\n").Replace("\\t", "\t").Replace("\\'", "'").Replace("\\\"", "\"").Replace("\\@", "@").Replace("\\?", "?").Replace("\\\\", "\\");
        }

        public static (string Kind, string Name) Name(int id)
        {
            Load();
            return byId.TryGetValue(id, out var n) ? n : (null, null);
        }

        public static int Id(string kind, string name)
        {
            Load();
            return byName.TryGetValue(kind + "/" + name, out var v) ? v : 0;
        }

        public static string IdName(int id) => id == 0 || id == Android.Views.View.NoId ? null : Name(id).Name ?? "0x" + id.ToString("x");

        public static string Text(int id)
        {
            var n = Name(id);
            if (n.Kind != "String") throw new Android.Content.Res.Resources.NotFoundException("String resource ID #0x" + id.ToString("x"));
            return Str(n.Name);
        }

        public static string Str(string name)
        {
            Load();
            return strings.TryGetValue(name, out var s) ? s : throw new Android.Content.Res.Resources.NotFoundException("String resource @string/" + name);
        }

        // "@string/x" -> text, other values unchanged
        public static string Value(string v)
        {
            if (v == null || !v.StartsWith("@")) return v;
            var p = v.TrimStart('@', '+').Split('/');
            return p.Length == 2 && p[0] == "string" ? Str(p[1]) : v;
        }

        // "@+id/x", "@drawable/x" -> id (0 when unknown)
        public static int Ref(string v)
        {
            if (v == null || !v.StartsWith("@")) return 0;
            var p = v.TrimStart('@', '+').Split('/');
            if (p.Length != 2) return 0;
            var kind = char.ToUpperInvariant(p[0][0]) + p[0].Substring(1);
            return Id(kind, p[1]);
        }
    }
}

namespace Android
{
    public partial class Resource
    {
        public partial class Id { public const int Home = 16908332; }
        public partial class Drawable { public const int IcDialogAlert = 17301543; }
    }
}

namespace Android.Content
{
    public abstract partial class Context
    {
        public virtual Android.Content.Res.Resources Resources => Android.Content.Res.Resources.App;
        public string GetString(int resId) => Resources.GetString(resId);
    }
}

namespace Android.Content.Res
{
    public enum Orientation { Undefined = 0, Portrait = 1, Landscape = 2, Square = 3 }

    public partial class Configuration : Java.Lang.Object
    {
        public Orientation Orientation { get; set; } = Orientation.Portrait;
        public Java.Util.Locale Locale { get; set; }
        public void SetLocale(Java.Util.Locale locale) => Locale = locale;
    }

    public partial class Resources : Java.Lang.Object
    {
        public static Resources App { get; } = new Resources();
        public Configuration Configuration { get; } = new Configuration();
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
        public string GetText(int id) => StandIn.AppResources.Text(id);
        public string GetString(int id) => StandIn.AppResources.Text(id);

        public partial class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message) { }
        }
    }
}

namespace Android.Util
{
    public partial class DisplayMetrics : Java.Lang.Object
    {
        /// <summary>
        /// These are fixed figures for one phone screen, whereas Android reads them from the
        /// display. 420 dpi over the 160 baseline gives the density 2.625, so a 1080 by 2340 pixel
        /// screen is about 411 by 891 dp.
        /// </summary>
        public float Density { get; set; } = 2.625f;
        public float ScaledDensity { get; set; } = 2.625f;
        public DisplayMetricsDensity DensityDpi { get; set; } = (DisplayMetricsDensity)420;
        public int WidthPixels { get; set; } = 1080;
        public int HeightPixels { get; set; } = 2340;
    }

    public enum DisplayMetricsDensity { Default = 160, Xhigh = 320, Xxhigh = 480 }
}
