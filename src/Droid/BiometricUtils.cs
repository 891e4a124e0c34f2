/*
 * Static capability checks for biometric sign-in. Two methods compare API levels, and the others
 * query fingerprint hardware, enrollment and permission through AndroidX FingerprintManagerCompat
 * and ContextCompat.
 */
using System;
using Android.Content;

namespace ZendaLia.Droid
{
    public class BiometricUtils
    {
        public static Boolean isBiometricPromptEnabled()
        {
            // True from API 28 (Pie), the level at which the platform BiometricPrompt exists.
            return Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.P;
        }

        public static Boolean isSdkVersionSupported()
        {
            // True from API 23 (Marshmallow).
            return Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.M;
        }

        public static Boolean isHardwareSupported(
         Context context)
        {
            AndroidX.Core.Hardware.Fingerprint.FingerprintManagerCompat fingerprintManager =
             AndroidX.Core.Hardware.Fingerprint.FingerprintManagerCompat.From(context);

            // Reports only whether a sensor exists, not whether any finger is enrolled;
            // isFingerprintAvailable covers enrollment.
            return fingerprintManager.IsHardwareDetected;
        }

        public static Boolean isFingerprintAvailable(
          Context context)
        {
            AndroidX.Core.Hardware.Fingerprint.FingerprintManagerCompat fingerprintManager =
             AndroidX.Core.Hardware.Fingerprint.FingerprintManagerCompat.From(context);

            return fingerprintManager.HasEnrolledFingerprints;
        }

        public static Boolean isPermissionGranted(
           Context context)
        {
            // Compares the runtime permission check for USE_BIOMETRIC with Granted, so every other
            // result, denied included, returns false.
            return AndroidX.Core.Content.ContextCompat.CheckSelfPermission(context,Android.Manifest.Permission.UseBiometric) == Android.Content.PM.Permission.Granted;
        }
    }
}
