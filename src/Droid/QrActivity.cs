using Android.App;
using Android.Content.PM;
using Android.Runtime;
using Android.OS;
using ZXing.Mobile;
using System;
using System.Threading;
using Plugin.SimpleAudioPlayer;
using Android.Content;
using static ZXing.MultiFormatWriter;
using Android.Views;
using Android.Graphics.Drawables;
using Android.Net;
using Android.Graphics;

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

    // scanner view layout observer
    class ScannerViewLayoutObserver : Java.Lang.Object, ViewTreeObserver.IOnGlobalLayoutListener
    {
        // mobile barcode scanner
        private MobileBarcodeScanner scnr;

        // class initializer
        public ScannerViewLayoutObserver(MobileBarcodeScanner scanner)
        {
            // Keeps the scanner so the torch can be switched back on after each layout pass.
            scnr = scanner;
        } // end of 'ScannerViewLayoutObserver' constructor

        // on global layout changed
        public void OnGlobalLayout()
        {
            // The client may not exist yet; without this check a layout pass before it is created
            // would throw.
            if (KaratCompactClient.Instance != null)
            {
                if (KaratCompactClient.Instance.IsLightFlashOn == true)
                {
                    // Runs on every global layout pass, not only on real changes, so the torch is
                    // switched on repeatedly while the flashlight flag stays true.
                    scnr.Torch(true);
                } // end of if light is on
            } // end of global layout
        } // end of 'OnGlobalLayout' method
    } // end of 'ScannerViewLayoutObserver' class

    // orientation listener
    class OrientationListener : OrientationEventListener
    {
        // properties
        const int ROTATION_O = 1;
        /// <summary>
        /// These rotation constants and the rotation field are never read in this class.
        /// </summary>
        const int ROTATION_90 = 2;
        const int ROTATION_180 = 3;
        const int ROTATION_270 = 4;
        private MobileBarcodeScanner scnr;
        private int rotation = 0;

        // class initializer
        public OrientationListener(Context context, MobileBarcodeScanner _scnr) : base(context)
        {
            scnr = _scnr;
        } // end of 'OrientationListener' cnstructor

        // on orientation changed
        public override void OnOrientationChanged(int orientation)
        {
            // Fires for every orientation reading, so the torch is switched on again each time
            // while the client flag is true.
            if (KaratCompactClient.Instance != null)
            {
                if (KaratCompactClient.Instance.IsLightFlashOn == true)
                {
                    scnr.Torch(true);
                } // end of if Light fllash On
            } // end of if KaratCompactclient instance
        } // end of 'OnOrientationChanged' method
    } // end of 'OrientationListener' class
} // end of 'ZendaLia.Droid' namespace
