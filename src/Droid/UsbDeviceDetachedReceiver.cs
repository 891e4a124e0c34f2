/*
 * Registers for the USB device-detached broadcast; OnReceive takes no action on it.
 */
using Android.App;
using Android.Content;

namespace ZendaLia.Droid
{
    [BroadcastReceiver(Enabled = true, Exported = true)]
    [IntentFilter(new string[] { "android.hardware.usb.action.USB_DEVICE_DETACHED" }, Priority = 1000)]
    public class UsbDeviceDetachedReceiver : BroadcastReceiver
    {
        private readonly string TAG = typeof(UsbDeviceDetachedReceiver).Name;
        private readonly MainActivity activity;
        private DroidLogger dLogger;

        public UsbDeviceDetachedReceiver() : base()
        {
        }

        // Keeps the given activity and a new logger; the parameterless constructor leaves both
        // null.
        public UsbDeviceDetachedReceiver(MainActivity activity) : base()
        {
            this.activity = activity;
            this.dLogger = new DroidLogger();
        }

        public override void OnReceive(Context context, Intent intent)
        {
        }
    }
}
