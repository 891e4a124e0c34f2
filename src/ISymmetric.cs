/*
 * Nested in KaratCrypt, ISymmetric describes a symmetric cipher over Data values: key sizes, an
 * IV, encryption, decryption, random keys and string helpers.
 */
namespace ZendaLia
{
    public static partial class KaratCrypt
    {
    public interface ISymmetric
    {
        int KeySizeBytes { get; set; }
        int KeySizeBits { get; set; }
        Data IntializationVector { get; set; }
        Data Encrypt(Data source, Data dataKey);
        Data Decrypt(Data encryptedData, Data key);
        Data RandomKey();
        string Crypto(string text);
        string Decode(string base64);
    }
    }
}
