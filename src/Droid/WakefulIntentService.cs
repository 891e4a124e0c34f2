/*
 * Base for services whose work must finish with the CPU awake. sendWakefulWork acquires one
 * process-wide partial wake lock before starting the service. OnHandleIntent then runs the
 * subclass's async work, logs any exception and releases the lock afterwards.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;

namespace ZendaLia.Droid
{
    /// <summary>
    /// An IntentService that keeps the CPU awake from sendWakefulWork until doWakefulWork has
    /// finished the intent.
    /// </summary>
    public abstract class WakefulIntentService : IntentService
    {
        const string LockName = "ZendaLia.Droid.WakefulIntentService";
        static PowerManager.WakeLock lockStatic;
        static readonly object lockSync = new object();

        protected WakefulIntentService(string name) : base(name)
        {
        }

        protected Context WFContext => this;

        protected abstract Task doWakefulWork(Intent intent);

        static PowerManager.WakeLock GetLock(Context context)
        {
            lock (lockSync)
            {
                // The lock is created once, on the application context, and is shared by all
                // subclasses and calls.
                if (lockStatic == null)
                {
                    var pm = (PowerManager)context.ApplicationContext.GetSystemService(Context.PowerService);
                    lockStatic = pm.NewWakeLock(WakeLockFlags.Partial, LockName);
                }
                return lockStatic;
            }
        }

        public static void sendWakefulWork(Context context, Intent intent)
        {
            // Acquired before StartService so the device cannot sleep between the request and its
            // handling.
            GetLock(context).Acquire();
            context.StartService(intent);
        }

        protected override void OnHandleIntent(Intent intent)
        {
            try
            {
                // IntentService handles intents one by one on its worker thread, so blocking here
                // keeps the lock held until the async work completes.
                doWakefulWork(intent).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                new DroidLogger().WriteMessageTime("WakefulIntentService work failed: " + ex.ToString(), LogType.ERROR);
            }
            finally
            {
                lock (lockSync)
                {
                    var wl = GetLock(this);
                    if (wl.IsHeld)
                        wl.Release();
                }
            }
        }
    }
}
