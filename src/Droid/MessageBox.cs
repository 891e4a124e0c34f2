using System.Threading.Tasks;
using Android.Content;
using Android.Net.Http;

namespace ZendaLia.Droid
{
    /// <summary>
    /// The SSL error question. The pressed button proceeds or cancels the handler itself; a
    /// refusal also leaves the page.
    /// </summary>
    public static class MessageBox
    {
        public enum MessageBoxResult
        {
            Positive,
            Negative,
            Cancel
        }

        /// <summary>
        /// Set when the question is first asked, so later errors use the answer; MainActivity
        /// clears it for each new page client.
        /// </summary>
        public static bool DlgCreated;

        public static async Task<MessageBoxResult> Show(Context context, string title, string message, string positiveCaption, string negativeCaption, SslErrorHandler handler)
        {
            DlgCreated = true;
            var result = await AlertDialogHelper.ShowAsync(context, title, message,
                string.IsNullOrEmpty(positiveCaption) ? context.Resources.GetText(Resource.String.strOk) : positiveCaption,
                string.IsNullOrEmpty(negativeCaption) ? context.Resources.GetText(Resource.String.strCancel) : negativeCaption,
                handler.Proceed, handler.Cancel, null);
            if (result == AlertDialogHelper.MessageBoxResult.Positive)
                return MessageBoxResult.Positive;
            if (result == AlertDialogHelper.MessageBoxResult.Negative)
            {
                (context as MainActivity)?.RedirectToSelectConnection();
                return MessageBoxResult.Negative;
            }
            handler.Cancel();
            return MessageBoxResult.Cancel;
        }
    }
}
