/*
 * Keeps track of the current MainActivity instance by storing it on the application object each
 * time one resumes. It implements the activity lifecycle and memory callbacks, but only the resume
 * callback does anything; the other callbacks are empty.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Runtime;

namespace ZendaLia.Droid
{
    public class AppLifeCycleHandler : Java.Lang.Object, Android.App.Application.IActivityLifecycleCallbacks, IComponentCallbacks2
    {
        public bool AppMainActivityResumed = false;
        MainApplication mainApp = null;

        protected override void Dispose(bool disposing)
        {

            base.Dispose(disposing);
        }

        private object lockObject = new object();

        /// <summary>
        /// Keeps the application object so resume events can update it. A null argument would make
        /// the first MainActivity resume throw.
        /// </summary>
        public AppLifeCycleHandler(MainApplication ma)
        {
            mainApp = ma;
        }
        public void OnActivityCreated(Activity activity, Bundle savedInstanceState)
        {
        }

        public void OnActivityDestroyed(Activity activity)
        {
        }

        public void OnActivityPaused(Activity activity)
        {
        }

        public void OnActivityResumed(Activity activity)
        {
            // When other activities resume, the stored reference is left alone, so it keeps
            // pointing at the most recently resumed MainActivity.
            if (activity is MainActivity)
            {
                // Get the resumed activity
                mainApp.AppMainActivity = (MainActivity)activity;
            }
        }

        public void OnActivitySaveInstanceState(Activity activity, Bundle outState)
        {
        }

        public void OnActivityStarted(Activity activity)
        {
        }

        public void OnActivityStopped(Activity activity)
        {
        }

        public void OnConfigurationChanged(Configuration newConfig)
        {
        }

        public void OnLowMemory()
        {
        }

        public void OnTrimMemory([GeneratedEnum] TrimMemory level)
        {
        }
    }
}
