/*
 * Shows an AlertDialog with up to three buttons and turns the user's choice into an awaitable
 * Task. Each button completes a fresh TaskCompletionSource with its own value, and the dismiss
 * listener completes it with NONE, whichever comes first.
 */
using System.Threading.Tasks;
using Android.App;
using Android.Content;

namespace ZendaLia.Droid
{
    /// <summary>
    /// A message dialog whose task ends with the pressed button, or NONE when it is closed
    /// otherwise.
    /// </summary>
    public class Show_Dialog : Java.Lang.Object, IDialogInterfaceOnDismissListener
    {
        public enum MessageResult
        {
            NONE = 0,
            OK = 1
        }

        readonly Activity activity;
        readonly string okCaption;
        TaskCompletionSource<MessageResult> result;

        public Show_Dialog(Activity activity, string icon, string okCaption, string cancelCaption)
        {
            this.activity = activity;
            this.okCaption = okCaption;
        }

        public Task<MessageResult> ShowDialog(string Title, string Message, bool SetCancelable, MessageResult PositiveButton, MessageResult NegativeButton, MessageResult NeutralButton, int RecordId = -1)
        {
            // A new source is made on every call, so every ShowDialog returns its own task.
            result = new TaskCompletionSource<MessageResult>();
            var builder = new AlertDialog.Builder(activity);
            builder.SetTitle(Title);
            builder.SetMessage(Message);
            builder.SetCancelable(SetCancelable);
            // A button whose value is NONE is not added at all.
            if (PositiveButton != MessageResult.NONE)
                builder.SetPositiveButton(Caption(PositiveButton), (s, e) => result.TrySetResult(PositiveButton));
            if (NegativeButton != MessageResult.NONE)
                builder.SetNegativeButton(Caption(NegativeButton), (s, e) => result.TrySetResult(NegativeButton));
            if (NeutralButton != MessageResult.NONE)
                builder.SetNeutralButton(Caption(NeutralButton), (s, e) => result.TrySetResult(NeutralButton));
            // Clicking a button also dismisses the dialog. TrySetResult lets the button's value
            // win, and the later NONE from OnDismiss is ignored.
            builder.SetOnDismissListener(this);
            builder.Create().Show();
            return result.Task;
        }

        string Caption(MessageResult button)
        {
            // OK takes the caption given to the constructor; any other value is shown by its enum
            // name.
            if (button == MessageResult.OK)
                return okCaption;
            return button.ToString();
        }

        public void OnDismiss(IDialogInterface dialog)
        {
            result.TrySetResult(MessageResult.NONE);
        }
    }
}
