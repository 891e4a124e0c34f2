// Stand-in for the Android platform: the biometric prompt (answered by the device), fingerprint facts, executors.
using Android.Content;
using Java.Util.Concurrent;

namespace Java.Util.Concurrent
{
    public partial interface IExecutor
    {
        void Execute(Java.Lang.IRunnable command);
    }
}

namespace Android.Content
{
    public abstract partial class Context
    {
        public virtual IExecutor MainExecutor => StandIn.MainExecutor.Instance;
        public virtual Android.Content.PM.PackageManager PackageManager => Android.Content.PM.PackageManager.Instance;
    }
}

namespace StandIn
{
    // Runs each command on the device's main thread, as Context.MainExecutor does.
    sealed class MainExecutor : Java.Lang.Object, IExecutor
    {
        public static readonly MainExecutor Instance = new MainExecutor();
        public void Execute(Java.Lang.IRunnable command) => Device.Current.Post(command.Run);
    }
}

namespace Android.OS
{
    public sealed partial class CancellationSignal : Java.Lang.Object
    {
        internal System.Action OnCancel;
        public bool IsCanceled { get; private set; }

        public void Cancel()
        {
            if (IsCanceled) return;
            IsCanceled = true;
            OnCancel?.Invoke();
        }
    }
}

namespace Android.Hardware.Biometrics
{
    public enum BiometricAcquiredStatus { Good = 0, Partial = 1, Insufficient = 2, ImagerDirty = 3, TooSlow = 4, TooFast = 5 }
    public enum BiometricErrorCode { HwUnavailable = 1, UnableToProcess = 2, Timeout = 3, NoSpace = 4, Canceled = 5, Lockout = 7, Vendor = 8, LockoutPermanent = 9, UserCanceled = 10, NoBiometrics = 11, HwNotPresent = 12, NegativeButton = 13 }

    // Shown as StandIn.Device.Biometric until the device answers it (AnswerBiometric) or the app cancels it.
    public partial class BiometricPrompt : Java.Lang.Object
    {
        public string Title { get; private set; }
        public string Subtitle { get; private set; }
        public string Description { get; private set; }
        public string NegativeButtonText { get; private set; }
        IExecutor negativeExecutor, executor;
        IDialogInterfaceOnClickListener negativeListener;
        CryptoObject crypto;
        AuthenticationCallback callback;

        BiometricPrompt() { }

        public void Authenticate(CryptoObject crypto, Android.OS.CancellationSignal cancel, IExecutor executor, AuthenticationCallback callback)
        {
            this.crypto = crypto; this.executor = executor; this.callback = callback;
            var d = StandIn.Device.Current;
            if (!d.FingerprintHardware || !d.FingerprintEnrolled)
            {
                Error(d.FingerprintHardware ? BiometricErrorCode.NoBiometrics : BiometricErrorCode.HwNotPresent, "No biometrics enrolled");
                return;
            }
            cancel.OnCancel = () => { if (Close()) Error(BiometricErrorCode.Canceled, "Authentication canceled"); };
            d.Biometric = this;
        }

        bool Close()
        {
            var d = StandIn.Device.Current;
            if (d.Biometric != this) return false;
            d.Biometric = null;
            return true;
        }

        void Error(BiometricErrorCode code, string text) => executor.Execute(new Java.Lang.Runnable(() => callback.OnAuthenticationError(code, new Java.Lang.String(text))));

        internal bool Answer(string answer)
        {
            switch (answer)
            {
                case "ok":
                    if (!Close()) return false;
                    executor.Execute(new Java.Lang.Runnable(() => callback.OnAuthenticationSucceeded(new AuthenticationResult(crypto))));
                    return true;
                case "fail":
                    executor.Execute(new Java.Lang.Runnable(callback.OnAuthenticationFailed));
                    return true;
                case "cancel":
                    if (!Close()) return false;
                    if (negativeListener != null) negativeExecutor.Execute(new Java.Lang.Runnable(() => negativeListener.OnClick(null, (int)DialogButtonType.Negative)));
                    else Error(BiometricErrorCode.UserCanceled, "Authentication canceled by user");
                    return true;
            }
            return false;
        }

        public sealed partial class Builder : Java.Lang.Object
        {
            readonly BiometricPrompt p = new BiometricPrompt();
            public Builder(Context context) { }
            public Builder SetTitle(string title) { p.Title = title; return this; }
            public Builder SetSubtitle(string subtitle) { p.Subtitle = subtitle; return this; }
            public Builder SetDescription(string description) { p.Description = description; return this; }

            public Builder SetNegativeButton(string text, IExecutor executor, IDialogInterfaceOnClickListener listener)
            {
                p.NegativeButtonText = text; p.negativeExecutor = executor; p.negativeListener = listener;
                return this;
            }

            /// <summary>
            /// Build returns the prompt without checks, whereas Android throws
            /// IllegalArgumentException when the title or the negative button has not been set.
            /// </summary>
            public BiometricPrompt Build() => p;
        }

        public sealed partial class CryptoObject : Java.Lang.Object
        {
            public CryptoObject(Javax.Crypto.Cipher cipher) { Cipher = cipher; }
            public Javax.Crypto.Cipher Cipher { get; }
        }

        public partial class AuthenticationResult : Java.Lang.Object
        {
            internal AuthenticationResult(CryptoObject crypto) { CryptoObject = crypto; }
            public CryptoObject CryptoObject { get; }
        }

        public abstract partial class AuthenticationCallback : Java.Lang.Object
        {
            public virtual void OnAuthenticationSucceeded(AuthenticationResult result) { }
            public virtual void OnAuthenticationFailed() { }
            public virtual void OnAuthenticationHelp(BiometricAcquiredStatus helpCode, Java.Lang.ICharSequence helpString) { }
            public virtual void OnAuthenticationError(BiometricErrorCode errorCode, Java.Lang.ICharSequence errString) { }
        }
    }
}

namespace AndroidX.Core.Hardware.Fingerprint
{
    public partial class FingerprintManagerCompat : Java.Lang.Object
    {
        public static FingerprintManagerCompat From(Context context) => new FingerprintManagerCompat();
        public bool IsHardwareDetected => StandIn.Device.Current.FingerprintHardware;
        public bool HasEnrolledFingerprints => StandIn.Device.Current.FingerprintEnrolled;
    }
}
