/*
 * Puts a sign-in step behind the system biometric prompt. RegisterOrAuthenticate checks hardware,
 * enrolled fingerprints and permission through BiometricUtils and reports the first failing check
 * as an error on the login activity. It then creates a crypto helper and shows the prompt, which
 * authenticates with that helper's cipher. On success, the callback runs the cipher over fixed
 * bytes and, if that completes, tells the activity that authentication succeeded; cipher errors go
 * back to the activity as errors. The prompt's cancel button is routed through
 * CancelClickListener.
 */
using System;
using Android.Content;
using Android.Hardware.Biometrics;
using Android.OS;
using Android.Runtime;
using Android.Security.Keystore;
using Android.Util;
using Java.Security;
using Java.Security.Spec;
using Java.Lang;
using Javax.Crypto;
using Exception = System.Exception;
using Object = Java.Lang.Object;
using String = System.String;


namespace ZendaLia.Droid

{
    public class BiometricHelper
    {
        private const string KEY_STORE_NAME = "AndroidKeyStore";
        private const string KEY_NAME = "BiometricKey";
        private const string REPLAY_ID = "12345";
        // CrypoObjects can only use symmetric keys.
        // Please refer to https://developer.android.com/reference/android/hardware/biometrics/BiometricPrompt.CryptoObject
        private const string SIGNATURE_ALGORITHM = "SHA256withECDSA";
        /// <summary>
        /// A log tag taken from another type's name and used by the success callback's log lines.
        /// </summary>
        private static readonly string TAG =
       $"X:{typeof(SimpleAuthCallbacks).Name}";

        // Data to sign or decrypt with the generated key.
        private static readonly byte[] SECRET_BYTES = { 1, 2, 3, 4, 5, 6, 7, 8, 9 };
        /// <summary>
        /// Assigned on each RegisterOrAuthenticate call and read by the prompt builder and by every
        /// callback, so it must be set before ShowBiometricPrompt runs.
        /// </summary>
        private LoginActivity LA;

        Android.Hardware.Biometrics.BiometricPrompt biometricPrompt;

        CryptoObjectHelper CryptObjectHelper { get; set; }

        private bool IsSupported
        {
            get
            {
                return Android.App.Application.Context.ApplicationContext.PackageManager
                 .HasSystemFeature(Android.Content.PM.PackageManager.FeatureFingerprint);
            }
        }


        /// <summary>
        /// The checks run in a fixed order and stop at the first failure, so only one error is
        /// shown. For example, a device with a sensor but no enrolled finger gets the
        /// no-fingerprint message, and permission is never checked.
        /// </summary>
        public void RegisterOrAuthenticate(LoginActivity la)
        {
            LA = la;

            if (!BiometricUtils.isHardwareSupported(la))
            {
                LA.ShowError(LA.Resources.GetString(Resource.String.taffinger), "");
                return;
            }
            if (!BiometricUtils.isFingerprintAvailable(la))
            {
                LA.ShowError(LA.Resources.GetString(Resource.String.nofing), "");
                return;
            }
            if (!BiometricUtils.isPermissionGranted(la))
            {
                LA.ShowError(LA.Resources.GetString(Resource.String.nopermfing), "");
                return;
            }
            // A new helper is created on each call, and ShowBiometricPrompt reads it when it
            // builds the crypto object, so it must exist before the prompt is shown.
            CryptObjectHelper = new CryptoObjectHelper();

            ShowBiometricPrompt();
        }

        private object lockObject = new object();

        private void ShowBiometricPrompt()
        {
            // The application context supplies the builder and the main-thread executor, so the
            // authentication callbacks and the cancel listener run on the UI thread.
            Android.Content.Context ctxt = Android.App.Application.Context.ApplicationContext;

            biometricPrompt = new Android.Hardware.Biometrics.BiometricPrompt.Builder(ctxt)
            .SetDescription(LA.Resources.GetText(Resource.String.fingerprint_description))
            .SetTitle(LA.Resources.GetText(Resource.String.fingerprint_hint))
            .SetSubtitle("Velmora App")
            .SetNegativeButton(
               LA.Resources.GetText(Resource.String.biometric_cancel),
                ctxt.MainExecutor,
                new CancelClickListener(LA))
            .Build();

            //only registers new account after validating with android biometric key-driver

            var cancellationSignal = new CancellationSignal();
            var authenticationCallback = GetAuthenticationCallback();
            // Wraps the helper's cipher so that the success result returns that same cipher
            // through its CryptoObject.
            biometricPrompt.Authenticate(new BiometricPrompt.CryptoObject(CryptObjectHelper.BuildCryptoObject().Cipher), cancellationSignal,
           ctxt.MainExecutor, authenticationCallback);
        }


        static byte[] GetBytes(System.String str)
        {
            byte[] bytes = new byte[str.Length * sizeof(char)];
            System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }


        /// <summary>
        /// Returns a new callback each time. Its lambdas capture this instance, so results go to
        /// whatever activity the field holds when they fire.
        /// </summary>
        private BiometricPrompt.AuthenticationCallback GetAuthenticationCallback()
        {
            return new BiometricAuthenticationCallback
            {
                Success = result =>
                {
                    // There are two success paths. With a cipher, success is reported only if
                    // DoFinal over the fixed bytes completes. Without one, success is reported
                    // straight away.
                    if (result.CryptoObject.Cipher !=
                         null)
                    {
                        try
                        {
                            // DoFinal uses the cipher after authentication. Its output goes only
                            // to the debug log.
                            byte[] doFinalResult = result.CryptoObject.Cipher.DoFinal(SECRET_BYTES);
                            Log.Debug(TAG,
                            $"Fingerprint authentication succeeded, doFinal results: {System.Convert.ToBase64String(doFinalResult)}");

                            //If the app gets here, next steps are => Login to bitrix with previously registered fingerprint and proceed
                            //This way we ensure the user has validated with his fingerprint

                            LA.AuthenticationSuccessful();
                        }
                        catch (BadPaddingException be)
                        {
                            // A padding or block-size failure shows the failure message with the
                            // exception text appended and does not report success.
                            Log.Error(TAG, "Failed to encrypt the data with the generated key."
                            + be);
                            LA.ShowError(LA.Resources.GetString(Resource.String.failed_fingerprint) + be.ToString(), "");
                        }
                        catch (IllegalBlockSizeException ise)
                        {
                            Log.Error(TAG, "Failed to encrypt the data with the generated key."
                            + ise);
                            LA.ShowError(LA.Resources.GetString(Resource.String.failed_fingerprint) + ise.ToString(), "");
                        }
                    }
                    else
                    {
                        Log.Debug(TAG,
                        "Fingerprint authentication succeeded.");
                        LA.AuthenticationSuccessful();
                    }
                },
                Failed = () =>
                {
                },
                Help = (helpCode, helpString) =>
                {
                }
            };
        }

        private KeyPair GenerateKeyPair(System.String keyName, bool invalidatedByBiometricEnrollment)
        {
            KeyPairGenerator keyPairGenerator = KeyPairGenerator.GetInstance(KeyProperties.KeyAlgorithmEc,
             KEY_STORE_NAME);

            var builder = new KeyGenParameterSpec.Builder(keyName,
              KeyStorePurpose.Sign)
          .SetAlgorithmParameterSpec(new ECGenParameterSpec("secp256r1"))
          .SetDigests(KeyProperties.DigestSha256,
            KeyProperties.DigestSha384,
            KeyProperties.DigestSha512)
          // Require the user to authenticate with a biometric to authorize every use of the key
          .SetUserAuthenticationRequired(true)
          // Generated keys will be invalidated if the biometric sets (such as a new fingerprint) enrolled changes.
          .SetInvalidatedByBiometricEnrollment(invalidatedByBiometricEnrollment);

            keyPairGenerator.Initialize(builder.Build());

            return keyPairGenerator.GenerateKeyPair();
        }

        private KeyPair GetKeyPair(System.String keyName)
        {
            lock (lockObject)
            {
                KeyStore keystore = KeyStore.GetInstance(KEY_STORE_NAME);
                if (keystore != null)
                {
                    keystore.Load(null);
                    if (keystore.ContainsAlias(keyName))
                    {
                        var cert = keystore.GetCertificate(keyName);
                        var publicKey = cert.PublicKey;

                        var privateKey = (IPrivateKey)keystore.GetKey(keyName, null);

                        var keyPair = new KeyPair(publicKey, privateKey);

                        return keyPair;
                    }
                }
            }
            return null;
        }

        private Signature InitSignature(System.String keyName)
        {
            KeyPair keyPair = GetKeyPair(keyName);

            if (keyPair != null)
            {
                Signature signature = Signature.GetInstance(SIGNATURE_ALGORITHM);
                signature.InitSign(keyPair.Private);
                return signature;
            }

            return null;
        }

        /// <summary>
        /// Adapts the platform callback class to assignable delegates so GetAuthenticationCallback
        /// can supply the behavior inline. Each override calls the base first and then its
        /// delegate.
        /// </summary>
        private class BiometricAuthenticationCallback : BiometricPrompt.AuthenticationCallback
        {
            /// <summary>
            /// All three must be assigned before the callback is handed to Authenticate, because
            /// each override invokes its delegate directly.
            /// </summary>
            public Action<BiometricPrompt.AuthenticationResult> Success;
            public Action Failed;
            public Action<BiometricAcquiredStatus, Java.Lang.ICharSequence> Help;

            public override void OnAuthenticationSucceeded(BiometricPrompt.AuthenticationResult result)
            {
                // The authentication was successful.
                base.OnAuthenticationSucceeded(result);

                // Runs on the executor given to Authenticate, the main thread here, so the success
                // lambda can touch the activity's UI.
                Success(result);

            }

            public override void OnAuthenticationFailed()
            {
                // User can retry authentication if unsuccessful.
                base.OnAuthenticationFailed();

                Failed();
            }

            public override void OnAuthenticationHelp([GeneratedEnum] BiometricAcquiredStatus helpCode, Java.Lang.ICharSequence helpString)
            {
                base.OnAuthenticationHelp(helpCode, helpString);

                Help(helpCode, helpString);
            }
        }
    }


}
