/*
 * Wraps another PrintDocumentAdapter so a print job can report its end. Layout and write calls
 * pass straight to the wrapped adapter. OnFinish forwards first and then runs the optional finish
 * action, which is skipped when null.
 */
using System;
using Android.Content;
using Android.OS;
using Android.Print;

namespace ZendaLia.Droid
{
    public class PrintDocumentAdapterWrapper : PrintDocumentAdapter
    {
        private PrintDocumentAdapter delegateAdapter;
        private System.Action finishAction;

        public PrintDocumentAdapterWrapper(PrintDocumentAdapter adapter, System.Action _finishAction)
        {
            delegateAdapter = adapter;
            finishAction = _finishAction;
        }

        public override void OnLayout(PrintAttributes oldAttributes, PrintAttributes newAttributes, CancellationSignal cancellationSignal, LayoutResultCallback callback, Bundle extras)
        {
            delegateAdapter.OnLayout(oldAttributes, newAttributes, cancellationSignal, callback, extras);
        }

        public override void OnWrite(PageRange[] pages, ParcelFileDescriptor destination, CancellationSignal cancellationSignal, WriteResultCallback callback)
        {
            delegateAdapter.OnWrite(pages, destination, cancellationSignal, callback);
        }

        /// <summary>
        /// Forwarding comes first, so the wrapped adapter's OnFinish has run by the time the action
        /// is called.
        /// </summary>
        public override void OnFinish()
        {
            delegateAdapter.OnFinish();
            if (finishAction != null)
                finishAction(); // This triggers your action method
        }
    }
}
