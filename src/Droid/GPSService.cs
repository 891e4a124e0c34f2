/*
 * A private bound service whose only behaviour is handing each binding client a GPSServiceBinder
 * that wraps this service.
 */
using Android.App;
using Android.Content;
using Android.OS;

namespace ZendaLia.Droid
{
    [Service(Exported = false)]
    public class GPSService : Service
    {
        public override IBinder OnBind(Intent intent)
        {
            return new GPSServiceBinder(this);
        }
    }
}
