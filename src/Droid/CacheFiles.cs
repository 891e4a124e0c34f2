/*
 * Hashes a file's bytes with MD5 and returns the digest as 32 lower-case hex characters.
 * MainActivity compares this value before and after an external edit to tell whether the file
 * changed.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace ZendaLia.Droid
{
    public static class CacheFiles
    {
        /// <summary>
        /// Lower-case hex MD5 of the file's content.
        /// </summary>
        public static string CalculateMD5(string filePath)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(filePath))
            {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
