/*
 * Hashes a file's content without blocking by streaming it through a HashAlgorithm in 80 KB
 * chunks. The digest is then formatted as upper-case hex with no separators.
 * X509CertificateExtensions reuses ToHexString for public key hashes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Foundation.Extensions
{
    public static class FileInfoExtensions
    {
        private const int BufferSize = 81920;

        /// <summary>
        /// Computes the hash of the file's content with the algorithm <typeparamref name="THash"/>, as an upper-case
        /// hex string.
        /// </summary>
        public static async Task<string> ComputeHashStringAsync<THash>(this FileInfo file) where THash : HashAlgorithm
        {
            // The algorithm is made from the type's simple name, so SHA256 asks
            // HashAlgorithm.Create for "SHA256".
            using (HashAlgorithm algorithm = HashAlgorithm.Create(typeof(THash).Name))
            using (FileStream stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, true))
            {
                byte[] buffer = new byte[BufferSize];
                int read;
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                {
                    algorithm.TransformBlock(buffer, 0, read, null, 0);
                }

                // An empty final block ends the hash, so an empty file still gives the hash of no
                // data.
                algorithm.TransformFinalBlock(buffer, 0, 0);
                return algorithm.Hash.ToHexString();
            }
        }

        internal static string ToHexString(this byte[] bytes)
        {
            // BitConverter gives "0A-1B"; removing the dashes gives "0A1B".
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }
    }
}
