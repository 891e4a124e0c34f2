using System.Threading.Tasks;
using Android.Content;

namespace ZendaLia.Droid
{
    public static class DroidExtensions
    {
        /// <summary>
        /// Percent-decodes a URL; '+' is left as it is.
        /// </summary>
        public static string DecodeUrlString(this string url)
        {
            return System.Uri.UnescapeDataString(url ?? "");
        }

        /// <summary>
        /// A modal message; an empty caption hides its button.
        /// </summary>
        public static Task<AlertDialogHelper.MessageBoxResult> ShowAsync(this Context context, string title, string message, string positiveButton, string negativeButton)
        {
            return AlertDialogHelper.ShowAsync(context, title, message, positiveButton, negativeButton, null, null, null);
        }
    }
}
