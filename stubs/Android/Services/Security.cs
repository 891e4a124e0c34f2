// Stand-in for the Android platform: KeyChain, AndroidKeyStore, Java.Security and Javax.Crypto, backed by .NET crypto.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Java.Security;
using Java.Security.Cert;
using Java.Security.Spec;

namespace StandIn
{
    // A key held in .NET form: an asymmetric key (with the certificate it came with, if any) or a secret key.
    public sealed class NetKey : Java.Lang.Object, IPrivateKey, IPublicKey, Javax.Crypto.ISecretKey
    {
        public NetKey(string algorithm, AsymmetricAlgorithm asymmetric, byte[] secret = null, X509Certificate2 owner = null) { Algorithm = algorithm; Asymmetric = asymmetric; Secret = secret; Owner = owner; }
        public string Algorithm { get; }
        public readonly AsymmetricAlgorithm Asymmetric;
        public readonly byte[] Secret;
        public readonly X509Certificate2 Owner;

        internal static string AlgorithmOf(X509Certificate2 c) => c.PublicKey.Oid.Value switch { "1.2.840.10045.2.1" => "EC", "1.2.840.10040.4.1" => "DSA", _ => "RSA" };

        internal static NetKey Private(X509Certificate2 c) =>
            new NetKey(AlgorithmOf(c), c.GetRSAPrivateKey() ?? (AsymmetricAlgorithm)c.GetECDsaPrivateKey() ?? c.GetDSAPrivateKey(), null, c);

        // The certificate with private key that a TLS client presents for ClientCertRequest.Proceed(key, chain).
        public static X509Certificate2 ClientCertificate(IPrivateKey key, Java.Security.Cert.X509Certificate[] chain)
        {
            var k = key as NetKey;
            if (k?.Owner != null && k.Owner.HasPrivateKey) return k.Owner;
            var leaf = chain?.FirstOrDefault()?.Net;
            return leaf == null || k == null ? null : k.Asymmetric switch
            {
                RSA r => leaf.CopyWithPrivateKey(r),
                ECDsa e => leaf.CopyWithPrivateKey(e),
                _ => null,
            };
        }
    }
}

namespace Java.Util
{
    public partial interface IEnumeration
    {
        bool HasMoreElements { get; }
        Java.Lang.Object NextElement();
    }
}

namespace Java.Security
{
    public partial interface IKey { string Algorithm { get; } }
    public partial interface IPrivateKey : IKey { }
    public partial interface IPublicKey : IKey { }
    public partial interface IPrincipal { }

    public partial class GeneralSecurityException : Java.Lang.Exception
    {
        public GeneralSecurityException(string message) : base(message) { }
    }

    public sealed partial class KeyPair : Java.Lang.Object
    {
        public KeyPair(IPublicKey publicKey, IPrivateKey privateKey) { Public = publicKey; Private = privateKey; }
        public IPublicKey Public { get; }
        public IPrivateKey Private { get; }
    }

    public partial class KeyPairGenerator : Java.Lang.Object
    {
        string algorithm, provider;
        IAlgorithmParameterSpec spec;

        public static KeyPairGenerator GetInstance(string algorithm, string provider) => new KeyPairGenerator { algorithm = algorithm, provider = provider };
        public void Initialize(IAlgorithmParameterSpec @params) { spec = @params; }

        public KeyPair GenerateKeyPair()
        {
            // The spec given to Initialize is not read here, so EC always gives P-256 and any
            // other algorithm RSA 2048, while Java uses the size or curve in the spec.
            AsymmetricAlgorithm a = algorithm == "EC" ? ECDsa.Create(ECCurve.NamedCurves.nistP256) : RSA.Create(2048);
            var key = new StandIn.NetKey(algorithm, a);
            // The stored chain holds a plain Certificate, not an X509Certificate, while
            // AndroidKeyStore keeps a self-signed X.509 certificate for each generated pair.
            if (provider == KeyStore.AndroidKeyStore && spec is Android.Security.Keystore.KeyGenParameterSpec k)
                lock (StandIn.Device.Current.AndroidKeyStore) StandIn.Device.Current.AndroidKeyStore[k.KeystoreAlias] = (key, new Certificate[] { new Certificate(key) });
            return new KeyPair(key, key);
        }
    }

    public partial class Signature : Java.Lang.Object
    {
        IPrivateKey signingKey;
        public static Signature GetInstance(string algorithm) => new Signature();
        public void InitSign(IPrivateKey privateKey) { signingKey = privateKey; }
    }

    public partial class KeyStore : Java.Lang.Object
    {
        internal const string AndroidKeyStore = "AndroidKeyStore";
        readonly string type;
        Dictionary<string, (IKey Key, Certificate[] Chain)> entries;

        KeyStore(string type) { this.type = type; }

        public static KeyStore GetInstance(string type) => new KeyStore(type);

        public partial interface ILoadStoreParameter { }

        public void Load(ILoadStoreParameter param) => Load(null, null);

        // AndroidKeyStore: the device's keys. PKCS12: the certificates with keys (and their chains) in the stream.
        public void Load(Stream stream, char[] password)
        {
            if (type == AndroidKeyStore) { entries = StandIn.Device.Current.AndroidKeyStore; return; }
            entries = new Dictionary<string, (IKey, Certificate[])>();
            if (stream == null) return;
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            X509Certificate2Collection all;
            try { all = X509CertificateLoader.LoadPkcs12Collection(ms.ToArray(), password == null ? null : new string(password), X509KeyStorageFlags.Exportable); }
            catch (CryptographicException e) { throw new Java.IO.IOException("keystore password was incorrect: " + e.Message); }
            int n = 0;
            foreach (var c in all.Where(c => c.HasPrivateKey))
            {
                var chain = new List<X509Certificate2> { c };
                for (var cur = c; cur.Subject != cur.Issuer;)
                {
                    cur = all.FirstOrDefault(x => x.Subject == cur.Issuer && !chain.Contains(x));
                    if (cur == null) break;
                    chain.Add(cur);
                }
                string alias = string.IsNullOrEmpty(c.FriendlyName) ? (++n).ToString() : c.FriendlyName;
                entries[alias] = (StandIn.NetKey.Private(c), chain.Select(x => (Certificate)new Cert.X509Certificate(x)).ToArray());
            }
        }

        Dictionary<string, (IKey Key, Certificate[] Chain)> Entries => entries ?? throw new KeyStoreException("Uninitialized keystore");

        public bool ContainsAlias(string alias) { lock (Entries) return Entries.ContainsKey(alias); }
        public IKey GetKey(string alias, char[] password) { lock (Entries) return Entries.TryGetValue(alias, out var e) ? e.Key : null; }
        public Certificate[] GetCertificateChain(string alias) { lock (Entries) return Entries.TryGetValue(alias, out var e) ? e.Chain : null; }
        public Certificate GetCertificate(string alias) => GetCertificateChain(alias)?.FirstOrDefault();
        public void DeleteEntry(string alias) { lock (Entries) Entries.Remove(alias); }

        public Java.Util.IEnumeration Aliases() { lock (Entries) return new Names(Entries.Keys.ToList()); }

        sealed class Names : Java.Lang.Object, Java.Util.IEnumeration
        {
            readonly Queue<string> left;
            public Names(IEnumerable<string> names) { left = new Queue<string>(names); }
            public bool HasMoreElements => left.Count > 0;
            public Java.Lang.Object NextElement() => left.Dequeue();
        }
    }

    public partial class KeyStoreException : GeneralSecurityException
    {
        public KeyStoreException(string message) : base(message) { }
    }

    public partial class InvalidKeyException : GeneralSecurityException
    {
        public InvalidKeyException(string message) : base(message) { }
    }
}

namespace Java.Security.Spec
{
    public partial interface IAlgorithmParameterSpec { }

    public partial class ECGenParameterSpec : Java.Lang.Object, IAlgorithmParameterSpec
    {
        public ECGenParameterSpec(string stdName) { Name = stdName; }
        public string Name { get; }
    }
}

namespace Java.Security.Cert
{
    public partial class Certificate : Java.Lang.Object
    {
        readonly IPublicKey publicKey;
        internal Certificate(IPublicKey publicKey) { this.publicKey = publicKey; }
        public virtual IPublicKey PublicKey => publicKey;
    }

    public partial class X509Certificate : Certificate
    {
        public X509Certificate(X509Certificate2 net) : base(null) { Net = net; }
        // Stand-in: the .NET certificate behind it.
        public X509Certificate2 Net { get; }
        public override IPublicKey PublicKey => new StandIn.NetKey(StandIn.NetKey.AlgorithmOf(Net), (AsymmetricAlgorithm)Net.GetRSAPublicKey() ?? Net.GetECDsaPublicKey());
    }

}

namespace Javax.Crypto
{
    public enum CipherMode { EncryptMode = 1, DecryptMode = 2, WrapMode = 3, UnwrapMode = 4 }

    public partial interface ISecretKey : IKey { }

    public partial class BadPaddingException : GeneralSecurityException
    {
        public BadPaddingException(string message) : base(message) { }
    }

    public partial class IllegalBlockSizeException : GeneralSecurityException
    {
        public IllegalBlockSizeException(string message) : base(message) { }
    }

    // "AES/CBC/PKCS7Padding" encryption with a secret key and a fresh IV, as AndroidKeyStore does.
    public partial class Cipher : Java.Lang.Object
    {
        CipherMode mode;
        StandIn.NetKey key;
        byte[] iv;

        /// <summary>
        /// The transformation is ignored here, so every Cipher does AES/CBC/PKCS7 with the key's
        /// secret bytes, while Java picks the algorithm, mode and padding from this string.
        /// </summary>
        public static Cipher GetInstance(string transformation) => new Cipher();

        public void Init(CipherMode opmode, IKey key)
        {
            mode = opmode;
            this.key = key as StandIn.NetKey ?? throw new Java.Security.InvalidKeyException("Unsupported key");
            iv = RandomNumberGenerator.GetBytes(16);
        }

        public byte[] DoFinal(byte[] input)
        {
            // Only encryption works here: DoFinal in decrypt, wrap or unwrap mode throws
            // IllegalStateException, while Java's Cipher runs every mode it was initialized for.
            if (key == null || mode != CipherMode.EncryptMode) throw new Java.Lang.IllegalStateException("Cipher not initialized for encryption");
            using var aes = Aes.Create();
            aes.Key = key.Secret;
            return aes.EncryptCbc(input, iv, PaddingMode.PKCS7);
        }
    }

    public partial class KeyGenerator : Java.Lang.Object
    {
        string algorithm, provider;
        IAlgorithmParameterSpec spec;

        public static KeyGenerator GetInstance(string algorithm, string provider) => new KeyGenerator { algorithm = algorithm, provider = provider };
        public void Init(IAlgorithmParameterSpec @params) { spec = @params; }

        /// <summary>
        /// The spec is read only for its alias, so the key is always 32 random bytes and none of
        /// the builder's settings apply to it, unlike AndroidKeyStore.
        /// </summary>
        public ISecretKey GenerateKey()
        {
            var k = spec as Android.Security.Keystore.KeyGenParameterSpec;
            var key = new StandIn.NetKey(algorithm, null, RandomNumberGenerator.GetBytes(32));
            if (provider == "AndroidKeyStore" && k != null)
                lock (StandIn.Device.Current.AndroidKeyStore) StandIn.Device.Current.AndroidKeyStore[k.KeystoreAlias] = (key, null);
            return key;
        }
    }
}

namespace Android.Security.Keystore
{
    [Flags] public enum KeyStorePurpose { Encrypt = 1, Decrypt = 2, Sign = 4, Verify = 8 }

    public partial class KeyPermanentlyInvalidatedException : InvalidKeyException
    {
        public KeyPermanentlyInvalidatedException(string message) : base(message) { }
    }

    public abstract partial class KeyProperties : Java.Lang.Object
    {
        public const string KeyAlgorithmAes = "AES", KeyAlgorithmEc = "EC";
        public const string BlockModeCbc = "CBC", EncryptionPaddingPkcs7 = "PKCS7Padding";
        public const string DigestSha256 = "SHA-256", DigestSha384 = "SHA-384", DigestSha512 = "SHA-512";
    }

    public sealed partial class KeyGenParameterSpec : Java.Lang.Object, IAlgorithmParameterSpec
    {
        public string KeystoreAlias { get; private set; }

        public sealed partial class Builder : Java.Lang.Object
        {
            readonly KeyGenParameterSpec spec = new KeyGenParameterSpec();
            public Builder(string keystoreAlias, KeyStorePurpose purposes) { spec.KeystoreAlias = keystoreAlias; }
            /// <summary>
            /// These setters drop their values here, so no block mode, padding, digest,
            /// user-authentication or biometric-enrollment rule is ever enforced, while Android
            /// enforces them when the key is used.
            /// </summary>
            public Builder SetBlockModes(params string[] blockModes) => this;
            public Builder SetEncryptionPaddings(params string[] paddings) => this;
            public Builder SetDigests(params string[] digests) => this;
            public Builder SetAlgorithmParameterSpec(IAlgorithmParameterSpec spec) => this;
            public Builder SetUserAuthenticationRequired(bool required) => this;
            public Builder SetInvalidatedByBiometricEnrollment(bool invalidateKey) => this;
            public KeyGenParameterSpec Build() => spec;
        }
    }
}

namespace Android.Security
{
    public partial interface IKeyChainAliasCallback
    {
        void Alias(string alias);
    }

    // The system KeyChain: the device's installed client certificates.
    public sealed partial class KeyChain : Java.Lang.Object
    {
        static X509Certificate2 Find(string alias)
        {
            var all = StandIn.Device.Current.InstalledCertificates;
            lock (all) return alias != null && all.TryGetValue(alias, out var c) ? c : null;
        }

        // Shows the certificate chooser; "Select" answers with the first certificate of a wanted key type (or the suggested alias), "Deny" with null.
        public static void ChoosePrivateKeyAlias(Android.App.Activity activity, IKeyChainAliasCallback response, string[] keyTypes, IPrincipal[] issuers, string host, int port, string alias)
        {
            List<string> aliases;
            var all = StandIn.Device.Current.InstalledCertificates;
            lock (all) aliases = all.Where(p => keyTypes == null || keyTypes.Contains(StandIn.NetKey.AlgorithmOf(p.Value))).Select(p => p.Key).ToList();
            void Answer(string a) => Task.Run(() => response.Alias(a));
            if (aliases.Count == 0) { Answer(null); return; }
            string pick = aliases.Contains(alias) ? alias : aliases[0];
            StandIn.Device.Current.Post(() => new Android.App.AlertDialog.Builder(activity)
                .SetTitle("Choose certificate")
                .SetMessage((host == null ? "" : "The server " + host + ":" + port + " asks for a certificate.\n") + string.Join("\n", aliases.Select(a => (a == pick ? "(*) " : "( ) ") + a)))
                .SetPositiveButton("Select", (s, e) => Answer(pick))
                .SetNegativeButton("Deny", (s, e) => Answer(null))
                .SetCancelable(false)
                .Create().Show());
        }

        /// <summary>
        /// No thread check is made here, while Android's KeyChain.getPrivateKey throws
        /// IllegalStateException when it is called on the main thread.
        /// </summary>
        public static IPrivateKey GetPrivateKey(Android.Content.Context context, string alias)
        {
            var c = Find(alias);
            return c == null ? null : StandIn.NetKey.Private(c);
        }

        public static Java.Security.Cert.X509Certificate[] GetCertificateChain(Android.Content.Context context, string alias)
        {
            var c = Find(alias);
            // Only the leaf certificate is returned here, while KeyChain.getCertificateChain gives
            // the whole chain that was installed with the key.
            return c == null ? null : new[] { new Java.Security.Cert.X509Certificate(c) };
        }
    }
}
