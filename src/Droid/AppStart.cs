using Android.Content;
using Android.Preferences;

namespace ZendaLia.Droid
{
    /// <summary>
    /// Members are implicit 0, 1 and 2 in this order; reordering changes any stored value.
    /// </summary>
    public enum AppStart
    {
        /// <summary>
        /// First time loading the app.  Welcome!
        /// </summary>
        FIRST_TIME,
        /// <summary>
        /// First time this version of app has run.  Welcome to the update!
        /// </summary>
        FIRST_TIME_VERSION,
        /// <summary>
        /// Normal application cycle.  Do nothing different.
        /// </summary>
        NORMAL
    }
}
