namespace ZendaLia.Droid
{
    /// <summary>
    /// Names the biometric log tag of BiometricHelper.
    /// </summary>
    public class SimpleAuthCallbacks : Android.Hardware.Biometrics.BiometricPrompt.AuthenticationCallback
    {
    }
}
