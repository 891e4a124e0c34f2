// Stand-in for the Android platform: Android.Text (watchers, editables, input filters, input types, transformations).
using System;

namespace Android.Text
{
    [Flags]
    public enum InputTypes
    {
        Null = 0, ClassText = 1, ClassNumber = 2, TextVariationPassword = 128, NumberVariationPassword = 16,
    }

    public partial interface ITextWatcher
    {
        void AfterTextChanged(IEditable s);
        void BeforeTextChanged(Java.Lang.ICharSequence s, int start, int count, int after);
        void OnTextChanged(Java.Lang.ICharSequence s, int start, int before, int count);
    }

    public partial interface ISpanned : Java.Lang.ICharSequence { }
    public partial interface IEditable : ISpanned { }

    public partial interface IInputFilter
    {
        Java.Lang.ICharSequence FilterFormatted(Java.Lang.ICharSequence source, int start, int end, ISpanned dest, int dstart, int dend);
    }

    public partial class SpannableStringBuilder : Java.Lang.Object, IEditable
    {
        readonly string value;
        public SpannableStringBuilder(string text) { value = text ?? ""; }
        public override string ToString() => value;
    }

    public partial class InputFilterLengthFilter : Java.Lang.Object, IInputFilter
    {
        public InputFilterLengthFilter(int max) { Max = max; }
        public int Max { get; }
        public Java.Lang.ICharSequence FilterFormatted(Java.Lang.ICharSequence source, int start, int end, ISpanned dest, int dstart, int dend)
        {
            int keep = Max - (dest.ToString().Length - (dend - dstart));
            if (keep >= end - start) return null;
            // Example: with Max 5 and "abc" present, typing "xyz" gives keep 2, so "xy" is kept.
            // Unlike Android's LengthFilter, a cut inside a surrogate pair is not moved back.
            return new SpannableStringBuilder(keep <= 0 ? "" : source.ToString().Substring(start, keep));
        }
    }
}

namespace Android.Text.Method
{
    public partial interface ITransformationMethod { }

    public partial class PasswordTransformationMethod : Java.Lang.Object, ITransformationMethod
    {
        public static PasswordTransformationMethod Instance { get; } = new PasswordTransformationMethod();
    }
}
