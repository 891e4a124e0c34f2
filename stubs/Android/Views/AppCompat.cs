// Stand-in for the Android platform: AndroidX AppCompat widgets and action bar, Material floating action button.
using Android.Content;
using Android.Views;

namespace AndroidX.AppCompat.Widget
{
    public partial class Toolbar : ViewGroup
    {
        public Toolbar(Context context) : base(context) { }
        public string Title { get; set; }
        public int TitleTextColor { get; private set; }
        public void SetTitle(int resId) => Title = Resources.GetText(resId);
        public void SetTitleTextColor(int color) => TitleTextColor = color;
    }

    public partial class AppCompatCheckBox : Android.Widget.CheckBox
    {
        public AppCompatCheckBox(Context context) : base(context) { }
    }
}

namespace AndroidX.AppCompat.App
{
    public partial class ActionBar : Java.Lang.Object
    {
        internal ActionBar(AndroidX.AppCompat.Widget.Toolbar toolbar) { Toolbar = toolbar; }
        internal AndroidX.AppCompat.Widget.Toolbar Toolbar { get; }
        public bool HomeAsUp { get; private set; }
        public string Title { get => Toolbar.Title; set => Toolbar.Title = value; }
        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) => HomeAsUp = showHomeAsUp;
        /// <summary>
        /// An empty body: in AppCompat this call shows or hides the home affordance on the bar, but
        /// here it changes nothing.
        /// </summary>
        public void SetDisplayShowHomeEnabled(bool showHome) { }
    }

    public partial class AppCompatActivity
    {
        public ActionBar SupportActionBar { get; private set; }
        public void SetSupportActionBar(AndroidX.AppCompat.Widget.Toolbar toolbar) => SupportActionBar = toolbar == null ? null : new ActionBar(toolbar);
    }
}

namespace Google.Android.Material.FloatingActionButton
{
    public partial class FloatingActionButton : global::Android.Widget.ImageButton
    {
        public FloatingActionButton(Context context) : base(context) { }
    }
}
