namespace ZendaLia.Droid
{
    /// <summary>
    /// The app's Symmetric (Crypto/Decode of PINs, passwords and the imported configuration).
    /// </summary>
    public class DroidSymmetric : Symmetric
    {
        public DroidSymmetric(Provider provider) : base(provider)
        {
        }
    }
}
