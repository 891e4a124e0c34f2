/*
 * Shows a help page bundled with the app in a WebView under an app-bar toolbar whose up arrow acts
 * as the back button. Before any view exists, the activity makes sure the shared
 * KaratCompactClient singleton is created and wraps its base context with the client's locale, so
 * the title and other resources come out in that language.
 */
using System;

using Android.App;
using Android.OS;
using AndroidX.AppCompat.App;
using Android.Views;
using Android.Webkit;
using AndroidX.AppCompat.Widget;
using Android.Content;
using Xamarin.Essentials;

namespace ZendaLia.Droid
{
	[Activity(Label = "HelpWeb", Icon = "@drawable/IconKarat", ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]
	public class HelpWebActivity : AndroidX.AppCompat.App.AppCompatActivity
	{
		public WebView webView;
        private DroidUtils dUtils;

		/// <summary>
		/// Runs before OnCreate. The client is created here when absent because StrLocale is read
		/// on the next line, and Instance must exist even when no earlier screen has created it.
		/// </summary>
		protected override void AttachBaseContext(Context @base)
		{
			if (KaratCompactClient.Instance == null)
				KaratCompactClient.KaratCompactClientInitial(new DroidCompactHardware(@base), new DroidFilePortable(), new DroidUtils(@base), new DroidLogger(), new DroidSymmetric(Symmetric.Provider.DES));
			base.AttachBaseContext(DroidContextWrapper.Wrap(@base, KaratCompactClient.Instance.StrLocale));
		}


        /// <summary>
        /// The toolbar must be passed to SetSupportActionBar before SupportActionBar is read, or
        /// the up-button settings below would find no action bar.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.lHelpWeb);

            dUtils = new DroidUtils(this);

            var toolBar = (AndroidX.AppCompat.Widget.Toolbar)FindViewById(Resource.Id.toolbarHelp);
            toolBar.SetTitle(Resource.String.fmHelpNew);
            toolBar.SetTitleTextColor(Android.Graphics.Color.ParseColor("#ecf5fe"));
            SetSupportActionBar(toolBar);

			if (SupportActionBar != null)
			{
				SupportActionBar.SetDisplayHomeAsUpEnabled(true);
				SupportActionBar.SetDisplayShowHomeEnabled(true);
			}


            webView = FindViewById<WebView>(Resource.Id.helpWeb);
            // Uses a hardware layer on KitKat and later and a software layer on older versions.
            webView.Settings.SetRenderPriority(Android.Webkit.WebSettings.RenderPriority.High);
            // Use hardware acceleration
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat)
                webView.SetLayerType(LayerType.Hardware, null);
            else
                webView.SetLayerType(LayerType.Software, null);

            // Don't cache
            webView.Settings.CacheMode = CacheModes.NoCache;

            // Enable Zoom
            webView.Settings.BuiltInZoomControls = true;
            webView.Settings.SetSupportZoom(true);

            // The page is loaded from a file URL, so file access is turned on before LoadUrl.
            webView.Settings.AllowFileAccess = true;

            // The client is set before LoadUrl, so it already handles the first page load.
            webView.SetWebViewClient(new KaratClientApplication());


            webView.ScrollBarStyle = ScrollbarStyles.OutsideOverlay;
            webView.ScrollbarFadingEnabled = false;

            // The android_asset path maps to the app's packaged assets folder.
            webView.LoadUrl("file:///android_asset/help.html");
        }


        /// <summary>
        /// The Home id is the toolbar's up arrow and is sent to OnBackPressed, so it acts like the
        /// back button. Every item returns true, so the base class never handles any of them.
        /// </summary>
        [Obsolete]
		public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    this.OnBackPressed();
                    return true;
            }

            return true;
        }

    }
}
