/*
 * Builds the CryptoObject handed to the biometric prompt: an AES/CBC/PKCS7 cipher initialised for
 * encryption. Its key lives in AndroidKeyStore and is generated on first use. Because the key
 * requires user authentication, the cipher becomes usable only after the prompt succeeds.
 */
using Android.Hardware.Biometrics;
using Android.Security.Keystore;
using Java.Security;
using Javax.Crypto;

namespace ZendaLia.Droid
{
    /// <summary>
    /// A cipher on an AES key in the AndroidKeyStore that only works after the user authenticated,
    /// for the biometric prompt. The cipher encrypts only.
    /// </summary>
    class CryptoObjectHelper
    {
        const string KeyStoreName = "AndroidKeyStore";
        const string KeyName = "ZendaLia.Droid.BiometricAesKey";
        readonly KeyStore keyStore;

        public CryptoObjectHelper()
        {
            keyStore = KeyStore.GetInstance(KeyStoreName);
            // AndroidKeyStore takes no stream or password; Load(null) just makes it ready for
            // alias queries.
            keyStore.Load(null);
        }

        public BiometricPrompt.CryptoObject BuildCryptoObject()
        {
            return new BiometricPrompt.CryptoObject(CreateCipher(true));
        }

        Cipher CreateCipher(bool retry)
        {
            Cipher cipher = Cipher.GetInstance(KeyProperties.KeyAlgorithmAes + "/" + KeyProperties.BlockModeCbc + "/" + KeyProperties.EncryptionPaddingPkcs7);
            try
            {
                cipher.Init(CipherMode.EncryptMode, GetKey());
            }
            catch (KeyPermanentlyInvalidatedException)
            {
                // Enrolling new biometrics or removing the screen lock permanently invalidates
                // such a key. The entry is deleted so GetKey generates a fresh one on the single
                // retry, and a second failure is rethrown instead of recursing again.
                keyStore.DeleteEntry(KeyName);
                if (!retry)
                    throw;
                return CreateCipher(false);
            }
            return cipher;
        }

        IKey GetKey()
        {
            if (!keyStore.ContainsAlias(KeyName))
            {
                KeyGenerator generator = KeyGenerator.GetInstance(KeyProperties.KeyAlgorithmAes, KeyStoreName);
                generator.Init(new KeyGenParameterSpec.Builder(KeyName, KeyStorePurpose.Encrypt | KeyStorePurpose.Decrypt)
                    .SetBlockModes(KeyProperties.BlockModeCbc)
                    .SetEncryptionPaddings(KeyProperties.EncryptionPaddingPkcs7)
                    .SetUserAuthenticationRequired(true)
                    .Build());
                generator.GenerateKey();
            }
            // Keys in AndroidKeyStore are not password protected, hence the null password.
            return keyStore.GetKey(KeyName, null);
        }
    }
}
