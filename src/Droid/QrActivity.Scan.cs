using System;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using ZXing.Mobile;

namespace ZendaLia.Droid
{
    /// <summary>
    /// Camera scan for the page: the torch follows IsLightFlashOn, Back cancels the scan, and the
    /// code goes back to the caller as the result extra SCAN_RESULT (Result.Canceled without a code).
    /// </summary>
    [Activity(Label = "@string/scanTitle", Icon = "@drawable/IconKarat", ConfigurationChanges = (ConfigChanges.Orientation | ConfigChanges.ScreenSize))]
    public class QrActivity : Activity
    {
        public const string SCAN_RESULT = "scanResult";
        private MobileBarcodeScanner scanner;
        private View overlay;
        private clsKeyListner keyListener;
        private OrientationListener orientationListener;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.qrscan);
            overlay = FindViewById(Resource.Id.qrOverlay);

            scanner = new MobileBarcodeScanner();
            keyListener = new clsKeyListner(overlay, new CancellationTokenSource(), scanner);
            overlay.SetOnKeyListener(keyListener);
            overlay.RequestFocus();
            ScannerViewLayoutObserver layoutObserver = new ScannerViewLayoutObserver(scanner);
            overlay.ViewTreeObserver.AddOnGlobalLayoutListener(layoutObserver);
            orientationListener = new OrientationListener(this, scanner);
            orientationListener.Enable();
            Scan(layoutObserver);
        }

        private async void Scan(ScannerViewLayoutObserver layoutObserver)
        {
            ZXing.Result result = null;
            try
            {
                var scanTask = scanner.Scan();
                layoutObserver.OnGlobalLayout();
                result = await scanTask;
            }
            catch (Exception ex)
            {
                new DroidLogger().WriteLineTime("QrActivity scan error: " + ex.ToString(), LogType.ERROR);
            }
            orientationListener.Disable();

            Intent data = new Intent();
            if (result != null && !string.IsNullOrEmpty(result.Text))
            {
                data.PutExtra(SCAN_RESULT, result.Text);
                SetResult(Result.Ok, data);
            }
            else
            {
                SetResult(Result.Canceled, data);
            }
            Finish();
        }

        [Obsolete]
        public override void OnBackPressed()
        {
            if (!keyListener.OnKey(overlay, Keycode.Back, new KeyEvent(KeyEventActions.Down, Keycode.Back)))
                base.OnBackPressed();
        }
    }
}
