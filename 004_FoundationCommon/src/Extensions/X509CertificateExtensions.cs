using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Foundation.Extensions
{
    public static class X509CertificateExtensions
    {
        /// <summary>
        /// Computes the hash of the certificate's public key with the algorithm <typeparamref name="THash"/>, as an
        /// upper-case hex string.
        /// </summary>
        public static Task<string> GetCertPublicKeyHashStringAsync<THash>(this X509Certificate certificate) where THash : HashAlgorithm
        {
            using (HashAlgorithm algorithm = HashAlgorithm.Create(typeof(THash).Name))
            {
                return Task.FromResult(algorithm.ComputeHash(certificate.GetPublicKey()).ToHexString());
            }
        }
    }
}
