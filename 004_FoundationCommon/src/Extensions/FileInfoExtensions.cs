using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Foundation.Extensions
{
    public static class FileInfoExtensions
    {
        /// <summary>
        /// Computes the hash of the file's content with the algorithm <typeparamref name="THash"/>, as an upper-case
        /// hex string.
        /// </summary>
        public static async Task<string> ComputeHashStringAsync<THash>(this FileInfo file) where THash : HashAlgorithm
        {
            using (HashAlgorithm algorithm = HashAlgorithm.Create(typeof(THash).Name))
            using (FileStream stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
            {
                byte[] buffer = new byte[81920];
                int read;
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                {
                    algorithm.TransformBlock(buffer, 0, read, null, 0);
                }

                algorithm.TransformFinalBlock(buffer, 0, 0);
                return algorithm.Hash.ToHexString();
            }
        }

        internal static string ToHexString(this byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }
    }
}
