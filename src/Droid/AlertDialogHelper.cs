/*
 * Shows a modal Android alert with two buttons and lets the caller await which one was pressed. A
 * static ShowAsync builds a private instance that holds the captions, the optional callbacks and
 * an optional preference key. The instance method shows the dialog and then awaits a manual-reset
 * handle on a pool thread. Both click handlers and the dismiss listener signal that handle, so
 * whichever fires first ends the wait, and the result field left behind is returned. When a key is
 * given, a checkbox in the dialog stores its checked state under that key.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Widget;
using AndroidX.AppCompat.Widget;

namespace ZendaLia.Droid
{
    public class AlertDialogHelper : Java.Lang.Object, IDialogInterfaceOnDismissListener
    {
        public enum MessageBoxResult
        {
            Positive,
            Negative,
            Ignore,
            Cancel,
            Closed
        }

        /// <summary>
        /// Uses "OK" and "Cancel" captions and no callbacks, so the result alone reports the
        /// choice.
        /// </summary>
        public static async Task<MessageBoxResult> ShowAsync(Context context, string title, string message, string useDontShowAgainKey)
        {
            return await ShowAsync(context, title, message, "OK", "Cancel", null, null, useDontShowAgainKey);
        }

        public static async Task<MessageBoxResult> ShowAsync(Context context, string title, string message, string positiveButton, string negativeButton, Action positiveA, Action negativeA, string useDontShowAgainKey)
        {
            return await new AlertDialogHelper(context, title, message, positiveButton, negativeButton, positiveA, negativeA, useDontShowAgainKey).ShowAsync();
        }



        Context context;
        EventWaitHandle waitHandle;

        string title;
        string message;
        string positiveButtonCaption;
        string negativeButtonCaption;
        Action positive;
        Action negative;
        string dontShowAgainKey;

        /// <summary>
        /// Reset to Closed for each show, and only the button handlers overwrite it. A dismissal by
        /// any other route therefore returns Closed.
        /// </summary>
        MessageBoxResult dialogResult;

        AlertDialogHelper(Context context, string title, string message, string positiveButton, string negativeButton, Action positiveA, Action negativeA, string useDontShowAgainKey)
        {
            this.context = context;
            this.title = title;
            this.message = message;
            this.positiveButtonCaption = positiveButton;
            this.negativeButtonCaption = negativeButton;
            this.negative = negativeA;
            this.positive = positiveA;
            this.dontShowAgainKey = useDontShowAgainKey;
        }

        async Task<MessageBoxResult> ShowAsync()
        {
            // Manual reset keeps the handle signaled once set. A later Set from the dismiss
            // listener after a click leaves it signaled and leaves the result unchanged.
            waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            dialogResult = MessageBoxResult.Closed;

            ISharedPreferences prefs = context.GetSharedPreferences("ProtectedApps", FileCreationMode.Private);

            ISharedPreferencesEditor editor = prefs.Edit();
            AppCompatCheckBox dontShowAgain = new AppCompatCheckBox(context);
            if (!String.IsNullOrEmpty(dontShowAgainKey))
            {
                dontShowAgain.Text = context.Resources.GetText(Resource.String.doNotAskAgain);
                // Each toggle writes the box's current state under the given key to the private
                // preferences file and applies it at once, so the last state chosen is the one
                // stored.
                dontShowAgain.CheckedChange += (object sender, CompoundButton.CheckedChangeEventArgs e) =>
                {
                    editor.PutBoolean(dontShowAgainKey, e.IsChecked);
                    editor.Apply();
                };
            }

            AlertDialog.Builder bldr = new AlertDialog.Builder(context);

            bldr.SetIcon(Android.Resource.Drawable.IcDialogAlert);
            bldr.SetTitle(title);
            bldr.SetMessage(message);
            if (!String.IsNullOrEmpty(dontShowAgainKey))
            {
                bldr.SetView(dontShowAgain);

            }

            bldr.SetPositiveButton(positiveButtonCaption, OnPositiveClick);
            bldr.SetNegativeButton(negativeButtonCaption, OnNegativeClick);

            // Not cancelable, so a back press or an outside touch does not close it. The buttons
            // are the way out.
            bldr.SetCancelable(false);
            bldr.SetOnDismissListener(this);

            AlertDialog dlg = bldr.Create();
            dlg.Show();
            // WaitOne blocks a pool thread instead of the UI thread, which stays free to deliver
            // the click and dismiss callbacks that release it.
            await Task.Run(() => waitHandle.WaitOne());

            dlg.Dismiss();
            return dialogResult;
        }

        void OnPositiveClick(object sender, DialogClickEventArgs e)
        {
            if (positive != null)
                positive();
            // Set only after the callback returns, so the awaiting caller resumes after the
            // callback's work is done.
            dialogResult = MessageBoxResult.Positive;
            waitHandle.Set();
        }

        void OnNegativeClick(object sender, DialogClickEventArgs e)
        {
            if (negative != null)
                negative();
            dialogResult = MessageBoxResult.Negative;
            waitHandle.Set();
        }

        public void OnDismiss(IDialogInterface dialog)
        {
            waitHandle.Set();
        }
    }
}
