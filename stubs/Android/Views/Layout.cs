// Stand-in for the Android platform: LayoutInflater (Resources/layout/<name>.xml -> views) and the activity's content view.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Text;
using Android.Widget;

namespace Android.Views
{
    public partial class LayoutInflater : Java.Lang.Object
    {
        static Dictionary<string, Type> types;
        static System.Reflection.Assembly typesOf;

        protected LayoutInflater(Context context) { Context = context; }
        public Context Context { get; }
        public static LayoutInflater FromContext(Context context) => new LayoutInflater(context);

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var (kind, name) = StandIn.AppResources.Name(resource);
            if (kind != "Layout") throw new Android.Content.Res.Resources.NotFoundException("Layout resource ID #0x" + resource.ToString("x"));
            var dir = Path.Combine(StandIn.AppResources.Folder, "layout");
            var file = Path.Combine(dir, name + ".xml");
            if (!File.Exists(file))
                file = Directory.Exists(dir) ? Directory.GetFiles(dir, name + ".xml", new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive }).FirstOrDefault() : null;
            if (file == null) throw new Android.Content.Res.Resources.NotFoundException("File res/layout/" + name + ".xml");
            var view = Create(XDocument.Load(file).Root);
            if (root != null && attachToRoot) { root.AddView(view); return root; }
            return view;
        }

        View Create(XElement e)
        {
            string tag = e.Name.LocalName;
            var t = ViewType(tag);
            // A tag with no known view class becomes a FrameLayout if it has children, or a plain
            // View otherwise. This includes merge and include. Android instead throws an
            // InflateException for an unknown class and handles merge and include specially.
            var view = t != null ? (View)Activator.CreateInstance(t, Context) : e.HasElements ? new FrameLayout(Context) : new View(Context);
            view.LayoutName = tag.Substring(tag.LastIndexOf('.') + 1);
            ApplyAttributes(view, e);
            if (view is ViewGroup g)
                foreach (var c in e.Elements()) g.AddView(Create(c));
            return view;
        }

        static Type ViewType(string tag)
        {
            var app = StandIn.AppResources.App;
            if (types == null || typesOf != app)
            {
                var d = new Dictionary<string, Type>();
                foreach (var a in new[] { typeof(View).Assembly, app }.Where(a => a != null))
                    foreach (var t in a.GetTypes().Where(t => typeof(View).IsAssignableFrom(t) && !t.IsAbstract && !t.IsGenericType && t.GetConstructor(new[] { typeof(Context) }) != null))
                    {
                        d[t.FullName.Replace('+', '.').ToLowerInvariant()] = t;
                        if (t.Namespace == "Android.Widget" || t.Namespace == "Android.Views" || t.Namespace == "Android.Webkit") d.TryAdd(t.Name.ToLowerInvariant(), t);
                    }
                types = d; typesOf = app;
            }
            var key = tag.ToLowerInvariant();
            if (key.StartsWith("com.google.android.material.")) key = key.Substring(4);
            return types.TryGetValue(key, out var r) ? r : null;
        }

        static void ApplyAttributes(View v, XElement e)
        {
            int width = 0, height = 0;
            foreach (var a in e.Attributes())
            {
                string n = a.Name.LocalName, val = a.Value;
                // Attributes without a namespace, such as style, are skipped, and the switch below
                // knows only a few names. So styles, margins, padding, gravity and colours have no
                // effect, although Android applies them.
                if (a.Name.Namespace == XNamespace.None || a.Name.Namespace == XNamespace.Xmlns || a.Name.NamespaceName.EndsWith("/tools")) continue;
                switch (n)
                {
                    case "id":
                        v.XmlId = val.Substring(val.IndexOf('/') + 1);
                        var id = StandIn.AppResources.Ref(val);
                        if (id != 0) v.Id = id;
                        break;
                    case "text" when v is TextView t: t.Text = StandIn.AppResources.Value(val); break;
                    case "hint" when v is TextView t: t.Hint = StandIn.AppResources.Value(val); break;
                    case "visibility": v.Visibility = val == "gone" ? ViewStates.Gone : val == "invisible" ? ViewStates.Invisible : ViewStates.Visible; break;
                    case "focusable": v.Focusable = val != "false"; break;
                    case "src" when v is ImageView iv: iv.SetImageResource(StandIn.AppResources.Ref(val)); break;
                    case "inputType" when v is TextView t: t.InputType = InputType(val); break;
                    case "layout_width": width = Size(val); break;
                    case "layout_height": height = Size(val); break;
                }
            }
            v.LayoutParameters ??= new ViewGroup.LayoutParams(width, height);
        }

        /// <summary>
        /// Units are dropped and nothing is scaled. "16dp" and "16sp" both give 16 pixels, whereas
        /// Android, at the 2.625 density these stubs report, gives 42. Text that starts with no
        /// digit gives 0.
        /// </summary>
        static int Size(string v) => v == "match_parent" || v == "fill_parent" ? ViewGroup.LayoutParams.MatchParent : v == "wrap_content" ? ViewGroup.LayoutParams.WrapContent
            : int.TryParse(new string(v.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0;

        static InputTypes InputType(string v)
        {
            InputTypes r = 0;
            foreach (var p in v.Split('|'))
                r |= p switch
                {
                    "number" => InputTypes.ClassNumber, "numberPassword" => InputTypes.ClassNumber | InputTypes.NumberVariationPassword,
                    "textPassword" => InputTypes.ClassText | InputTypes.TextVariationPassword, _ => InputTypes.ClassText,
                };
            return r;
        }
    }

    public partial class View
    {
        // the name after @+id/ in the layout, also when the app's Resource.Id lacks it
        public string XmlId { get; internal set; }
    }
}

namespace Android.App
{
    using Android.Views;

    public partial class Activity
    {
        Window window;
        public Window Window => window ??= new Window(this);
        public IWindowManager WindowManager => StandIn.Screen.WindowManager;
        public LayoutInflater LayoutInflater => LayoutInflater.FromContext(this);

        public void SetContentView(int layoutResID)
        {
            ((ViewGroup)Window.DecorView).RemoveAllViews();
            LayoutInflater.Inflate(layoutResID, (ViewGroup)Window.DecorView, true);
        }

        public void SetContentView(View view)
        {
            ((ViewGroup)Window.DecorView).RemoveAllViews();
            ((ViewGroup)Window.DecorView).AddView(view);
        }

        public View FindViewById(int id) => Window.DecorView.FindViewById(id);
        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;

        // A key from the device goes to the focused view of this activity (its key listener, an EditText's text).
        public virtual bool DispatchKeyEvent(KeyEvent e)
        {
            var f = StandIn.Screen.Focused;
            return f != null && f.RootView == Window.DecorView && f.DispatchKeyEvent(e);
        }
    }
}
