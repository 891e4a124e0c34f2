using Android.Webkit;

namespace ZendaLia.Droid
{
    /// <summary>
    /// The chrome client of a connection's page; it ties the page view to its activity.
    /// </summary>
    public class KaratWebClient : WebChromeClient
    {
        public readonly WebViewKarat View;
        public readonly MainActivity Activity;

        public KaratWebClient(WebViewKarat view, MainActivity activity)
        {
            View = view;
            Activity = activity;
        }
    }
}
