/*
 * Handles key presses on a view during a barcode scan: a Back key-down cancels the token source
 * and the scanner and reports the key as handled, while any other key or action is left unhandled.
 */
using Android.OS;
using Android.Runtime;
using Android.Views;
using System;
using System.Threading;
using ZXing.Mobile;


namespace ZendaLia.Droid
{
    class clsKeyListner : Java.Lang.Object, View.IOnKeyListener
    {
        // properties
        private View view;
        /// <summary>
        /// Disposed on the first handled Back press, so it serves a single cancellation.
        /// </summary>
        private CancellationTokenSource cTokenSrc;
        private MobileBarcodeScanner scnr;

        // constructor
        public clsKeyListner(View view, CancellationTokenSource tokenSrc, MobileBarcodeScanner scanner)
        {
            this.view = view;
            cTokenSrc = tokenSrc;
            scnr = scanner;
        } // end of 'KeyListener' constructor

        // OnKey method
        public bool OnKey(View v, [GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            bool returnVal;

            // Only key-down counts, so the key-up of the same Back press returns false and cancels
            // nothing again.
            if (e.Action == KeyEventActions.Down)
            {
                if (keyCode.Equals(Keycode.Back))
                {
                    try
                    {
                        // Cancelling a disposed source throws, so a second Back press lands in the
                        // catch.
                        cTokenSrc.Cancel();
                        scnr.Cancel();
                        cTokenSrc.Dispose();

                        returnVal = true;
                    }
                    catch
                    {
                        // False tells the caller the key was not handled.
                        returnVal = false;
                    } // end of try-catch block
                }
                else
                {
                    return false;
                } // end of if-else block
            }
            else
            {
                return false;
            } // end of if-else block

            return returnVal;
        } // end of 'OnKey' method

    } // end of 'clsKeyListener' class
}
