/*
 * Shows a modal alert whose body is an inflated layout of help texts, and lets the caller await
 * which button was pressed. A static ShowAsync builds a private instance that holds the captions,
 * the callbacks and an optional preference key. The instance method fills the layout's text views
 * from string resources, shows the dialog and then awaits a manual-reset handle on a pool thread.
 * The click handlers and the dismiss listener all signal that handle, and the result field they
 * leave is returned. With a key, a checkbox added to the layout stores its checked state under
 * that key.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using Plugin.CurrentActivity;

namespace ZendaLia.Droid
{
    public class AlerterDialogHelperStart : Java.Lang.Object, IDialogInterfaceOnDismissListener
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
        /// Uses "OK" and "Cancel" captions and no callbacks, so only the returned result tells the
        /// caller the choice.
        /// </summary>
        public static async Task<MessageBoxResult> ShowAsync(Context context, string title, string message, string useDontShowAgainKey)
        {
            return await ShowAsync(context, title, message, "OK", "Cancel", null, null, useDontShowAgainKey);
        }

        public static async Task<MessageBoxResult> ShowAsync(Context context, string title, string message, string positiveButton, string negativeButton, Action positiveA, Action negativeA, string useDontShowAgainKey)
        {
            return await new AlerterDialogHelperStart(context, title, message, positiveButton, negativeButton, positiveA, negativeA, useDontShowAgainKey).ShowAsync();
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
        /// Reset to Closed for each show, and only the two button handlers change it. Any other way
        /// of closing returns Closed.
        /// </summary>
        MessageBoxResult dialogResult;

        AlerterDialogHelperStart(Context context, string title, string message, string positiveButton, string negativeButton, Action positiveA, Action negativeA, string useDontShowAgainKey)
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
            // Manual reset keeps the handle signaled after the first Set, so repeated signals from
            // a click and then the dismiss listener are harmless.
            waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            dialogResult = MessageBoxResult.Closed;

            ISharedPreferences prefs = context.GetSharedPreferences("ProtectedApps", FileCreationMode.Private);

            ISharedPreferencesEditor editor = prefs.Edit();
            AppCompatCheckBox dontShowAgain = new AppCompatCheckBox(context);
            if (!String.IsNullOrEmpty(dontShowAgainKey))
            {
                dontShowAgain.Text = context.Resources.GetText(Resource.String.doNotAskAgain);
                // Each toggle stores the current checked state under the key in a private
                // preferences file and applies it immediately. The final state before closing is
                // the one that persists.
                dontShowAgain.CheckedChange += (object sender, CompoundButton.CheckedChangeEventArgs e) =>
                {
                    editor.PutBoolean(dontShowAgainKey, e.IsChecked);
                    editor.Apply();
                };
            }

            // Inflated without a parent. The builder then hosts it as the dialog's content, and
            // its text views are filled before the dialog is created.
            var customView = ((LayoutInflater)context.GetSystemService(Context.LayoutInflaterService)).Inflate(Resource.Layout.AlertDialogLayout, null);

            AlertDialog.Builder bldr = new AlertDialog.Builder(context);
            bldr.SetView(customView);

            ((TextView)customView.FindViewById(Resource.Id.Textview1)).Text = context.Resources.GetText(Resource.String.alerter1);
            ((TextView)customView.FindViewById(Resource.Id.Textview2)).Text = context.Resources.GetText(Resource.String.alerter2);
            ((TextView)customView.FindViewById(Resource.Id.Textview3)).Text = context.Resources.GetText(Resource.String.alerter3);
            ((TextView)customView.FindViewById(Resource.Id.Textview4)).Text = context.Resources.GetText(Resource.String.alerter4);
            ((TextView)customView.FindViewById(Resource.Id.Textview5)).Text = context.Resources.GetText(Resource.String.alerter5);
            ((TextView)customView.FindViewById(Resource.Id.Textview6)).Text = context.Resources.GetText(Resource.String.alerter6);
            ((TextView)customView.FindViewById(Resource.Id.Textview7)).Text = context.Resources.GetText(Resource.String.alerter7);
            ((TextView)customView.FindViewById(Resource.Id.helpButton)).Text = context.Resources.GetText(Resource.String.alerter_help);

            bldr.SetIcon(Android.Resource.Drawable.IcDialogAlert);
            bldr.SetTitle(title);
            bldr.SetView(customView);
            
            
            // AddView appends the checkbox after the existing children of the group that contains
            // the help view. Without a key, the box is created but never attached.
            if (!String.IsNullOrEmpty(dontShowAgainKey))
            {
                // The checkbox goes below the help texts.
                ((ViewGroup)customView.FindViewById(Resource.Id.helpButton).Parent).AddView(dontShowAgain);

            }

            bldr.SetPositiveButton(positiveButtonCaption, OnPositiveClick);
            bldr.SetNegativeButton(negativeButtonCaption, OnNegativeClick);

            // Not cancelable, so a back press or an outside touch does not close it.
            bldr.SetCancelable(false);
            bldr.SetOnDismissListener(this);

            AlertDialog dlg = bldr.Create();
            dlg.Show();
            // The blocking wait runs on a pool thread so the UI thread can still deliver the click
            // and dismiss callbacks that release it.
            await Task.Run(() => waitHandle.WaitOne());

            dlg.Dismiss();
            return dialogResult;
        }

        void OnPositiveClick(object sender, DialogClickEventArgs e)
        {
            if (positive != null)
                positive();
            // Recorded after the callback returns and before the handle is set, so the awaiting
            // caller sees Positive.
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
            // Signals without touching the result. A dismissal that no button caused therefore
            // returns Closed, and after a click this only re-signals an already set handle.
            waitHandle.Set();
        }
    }
}
