/*
 * Process-wide Android application object: OnCreate runs the base setup first, then registers an
 * AppLifeCycleHandler that receives this instance, so lifecycle events of every activity reach
 * that handler.
 */
using System;
using Android.App;
using Android.Runtime;

namespace ZendaLia.Droid
{
    [Application]
    public class MainApplication : Application
    {
        /// <summary>
        /// The MainActivity resumed last (set by AppLifeCycleHandler).
        /// </summary>
        public MainActivity AppMainActivity { get; set; }

        public MainApplication(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        public override void OnCreate()
        {
            base.OnCreate();
            RegisterActivityLifecycleCallbacks(new AppLifeCycleHandler(this));
        }
    }
}
