/*
 * Checks a pair of entry fields each time the watched field changes, and updates an error label
 * and a save button to match. In PIN mode the first field must also reach the server's minimum PIN
 * length. The button is enabled only when both texts are equal.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Text.Method;
using AndroidX.AppCompat.App;

namespace ZendaLia.Droid
{
    public class TextWatcher : Java.Lang.Object, ITextWatcher
    {
        private EditText pwd1;
        private EditText pwd2;
        private TextView error;
        private Button save;
        private string parent = "";

        /// <summary>
        /// cntrl is the watched field and becomes pwd2, while compare_cntrl becomes pwd1. So pwd1
        /// is the first entry and pwd2 the repeat.
        /// </summary>
        public TextWatcher(EditText cntrl, EditText compare_cntrl, TextView ouput, Button _save, string _parent)
        {
            this.pwd1 = compare_cntrl;
            this.pwd2 = cntrl;
            this.error = ouput;
            this.save = _save;
            this.parent = _parent;
        }

        public void AfterTextChanged(IEditable s)
        {
            if (pwd1 == null)
                return;
            string pwd1Text = this.pwd1.Text;
            string pwd2Text = this.pwd2.Text;
            // The length check applies only outside password mode and only when the server value
            // is above zero. With a minimum of 4 and "123" in the first field, the error shows 4
            // and save stays disabled.
            if (parent != "userPasswordInvalid" && KaratCompactClient.Instance.UserPinLengthServer > 0)
                if (pwd1.Text.Length < KaratCompactClient.Instance.UserPinLengthServer)
                {
                    string errorText = Application.Context.Resources.GetString(Resource.String.error_pin_len);
                    error.Text = string.Format(errorText, KaratCompactClient.Instance.UserPinLengthServer);
                    this.setButtonsEnabled(false);
                    return;
                }
            // Exact, case-sensitive comparison. When no length check applies, two empty fields
            // also count as equal and enable save.
            if (pwd1Text.Equals(pwd2Text))
            {
                if (parent != "userPasswordInvalid")
                {
                    this.error.Text = Application.Context.Resources.GetString(Resource.String.pin_ok_to_save);
                }
                else
                {
                    this.error.Text = Application.Context.Resources.GetString(Resource.String.password_ok_to_save);
                }
                this.setButtonsEnabled(true);
            }
            else
            {
                if (parent != "userPasswordInvalid")
                {
                    this.error.Text = Application.Context.Resources.GetString(Resource.String.error_wrong_pin_repeat);
                }
                else
                {
                    this.error.Text = Application.Context.Resources.GetString(Resource.String.error_wrong_password_repeat);
                }
                this.setButtonsEnabled(false);
            }
        }

        [Obsolete]
        private void setButtonsEnabled(bool isEnabled)
        {
            // On SDK Q and later the enabled tint uses BlendModeColorFilter; the disabled grey
            // always uses the PorterDuff overload.
            if (isEnabled)
            {
                if (Build.VERSION.SdkInt >= BuildVersionCodes.Q)
                {
                    save.Background.SetColorFilter(new BlendModeColorFilter(Color.ParseColor("#0079c4"), BlendMode.SrcAtop));
                }
                else
                {
                    save.Background.SetColorFilter(Color.ParseColor("#0079c4"), PorterDuff.Mode.SrcAtop);
                }

                save.Enabled = true;
            }
            else
            {
                save.Background.SetColorFilter(Color.ParseColor("#cfd2d4"), PorterDuff.Mode.SrcAtop);
                save.Enabled = false;
            }
        }
        /// <summary>
        /// Empty members required by ITextWatcher; all checking happens in AfterTextChanged.
        /// </summary>
        public void BeforeTextChanged(Java.Lang.ICharSequence s, int start, int count, int after) { }
        public void OnTextChanged(Java.Lang.ICharSequence s, int start, int before, int count) { }
    }
}
