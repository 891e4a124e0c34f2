using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZendaLia
{
	/// <summary>
	/// Encrypted configuration transport: Base64 of the cipher bytes, the key material being the
	/// device's hardware id (see Symmetric for how key material is turned into a key).
	/// </summary>
	public static partial class KaratCrypt
	{
		public static string DecryptStringFromBase64(ISymmetric symmetric, string base64Cipher, string key, Encoding encoding)
		{
			Data plain = symmetric.Decrypt(new Data { Base64 = base64Cipher }, new Data(key, encoding));
			plain.Encoding = encoding;
			return plain.Text;
		}

		// Counterpart of DecryptStringFromBase64.
		public static string EncryptStringToBase64(ISymmetric symmetric, string text, string key, Encoding encoding)
		{
			return symmetric.Encrypt(new Data(text, encoding), new Data(key, encoding)).Base64;
		}
	}

	/// <summary>
	/// A byte buffer seen as bytes, text (in Encoding) or Base64.
	/// </summary>
	public class Data
	{
		public Encoding Encoding = Encoding.UTF8;
		byte[] bytes = new byte[0];

		public Data()
		{
		}

		public Data(byte[] b)
		{
			Bytes = b;
		}

		public Data(string text, Encoding encoding = null)
		{
			Encoding = encoding ?? Encoding.UTF8;
			Text = text;
		}

		public byte[] Bytes
		{
			get { return bytes; }
			set { bytes = value ?? new byte[0]; }
		}

		public string Text
		{
			get { return Encoding.GetString(bytes); }
			set { bytes = Encoding.GetBytes(value ?? ""); }
		}

		public string Base64
		{
			get { return Convert.ToBase64String(bytes); }
			set { bytes = Convert.FromBase64String(value ?? ""); }
		}
	}

	/// <summary>
	/// Symmetric encryption (DES, CBC, PKCS7). Key material of any length is
	/// turned into a key of KeySizeBytes by SHA-256 (first bytes). Crypto/Decode use the app's own
	/// fixed key and the fixed default IV, so equal texts give equal Base64 results.
	/// </summary>
	public class Symmetric : KaratCrypt.ISymmetric
	{
		public enum Provider
		{
			DES,
		}

		const string AppKey = "ZendaLia/KaratClient:local-settings";
		readonly SymmetricAlgorithm algorithm;
		Data iv;

		public Symmetric(Provider provider)
		{
			algorithm = DES.Create();
			iv = new Data(KeyFrom(Encoding.UTF8.GetBytes("ZendaLia IV"), algorithm.BlockSize / 8));
		}

		public int KeySizeBytes
		{
			get { return algorithm.KeySize / 8; }
			set { algorithm.KeySize = value * 8; }
		}

		public int KeySizeBits
		{
			get { return algorithm.KeySize; }
			set { algorithm.KeySize = value; }
		}

		public Data IntializationVector
		{
			get { return iv; }
			set { iv = value; }
		}

		public Data Encrypt(Data source, Data dataKey)
		{
			return Transform(source, dataKey, true);
		}

		public Data Decrypt(Data encryptedData, Data key)
		{
			return Transform(encryptedData, key, false);
		}

		public Data RandomKey()
		{
			algorithm.GenerateKey();
			return new Data(algorithm.Key);
		}

		public string Crypto(string text)
		{
			return String.IsNullOrEmpty(text) ? "" : Encrypt(new Data(text), new Data(AppKey)).Base64;
		}

		public string Decode(string base64)
		{
			return String.IsNullOrEmpty(base64) ? "" : Decrypt(new Data { Base64 = base64 }, new Data(AppKey)).Text;
		}

		Data Transform(Data input, Data key, bool encrypt)
		{
			lock (algorithm)
			{
				byte[] k = KeyFrom(key.Bytes, KeySizeBytes);
				using (ICryptoTransform t = encrypt ? algorithm.CreateEncryptor(k, iv.Bytes) : algorithm.CreateDecryptor(k, iv.Bytes))
				using (MemoryStream ms = new MemoryStream())
				{
					using (CryptoStream cs = new CryptoStream(ms, t, CryptoStreamMode.Write))
					{
						cs.Write(input.Bytes, 0, input.Bytes.Length);
					}
					return new Data(ms.ToArray());
				}
			}
		}

		static byte[] KeyFrom(byte[] material, int size)
		{
			using (SHA256 sha = SHA256.Create())
			{
				byte[] k = new byte[size];
				Array.Copy(sha.ComputeHash(material), k, Math.Min(size, 32));
				return k;
			}
		}
	}

	public static class EncryptionExtensions
	{
		public static string ToHex(this byte[] bytes)
		{
			return bytes == null ? "" : BitConverter.ToString(bytes).Replace("-", "");
		}
	}
}
