using Android.App;
using Android.Content.PM;
using Android.Runtime;
using Android.OS;
using ZXing.Mobile;
using System;
using Plugin.SimpleAudioPlayer;
using Android.Content;
using static ZXing.MultiFormatWriter;
using Android.Views;
using Android.Graphics.Drawables;
using Android.Net;
using Android.Graphics;

namespace ZendaLia.Droid
{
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
