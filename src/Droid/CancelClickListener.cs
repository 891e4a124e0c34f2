/*
 * Forwards each click it receives to the login activity's AfterBiometricCancel and ignores the
 * dialog and the button index.
 */
using Android.Content;

namespace ZendaLia.Droid
{
    public class CancelClickListener : Java.Lang.Object, IDialogInterfaceOnClickListener
    {
        private LoginActivity LA;

        public CancelClickListener(LoginActivity la)
        {
            LA = la;
        }

        public void OnClick(IDialogInterface dialog, int which)
        {
            LA.AfterBiometricCancel();
        }
    }
}
