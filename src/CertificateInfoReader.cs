/*
 * Opens a PFX file with a password, copies the certificate's identity, validity, key and signature
 * details into a CertificateInfo, and adds the subject names of the chain built for it.
 * LoadFromPfx is the only entry point. BuildChainInfo runs inside the object initializer, while
 * the certificate is still open and before the using declaration disposes it.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace fenlevex
{
    public class CertificateInfo
    {
        public string Subject { get; set; }
        public string Issuer { get; set; }
        /// <summary>
        /// NotBefore and NotAfter are reported in local time, so ValidFrom and ValidTo are local
        /// too.
        /// </summary>
        public DateTime ValidFrom { get; set; }
        public DateTime ValidTo { get; set; }
        public string Thumbprint { get; set; }
        public string SerialNumber { get; set; }
        public bool HasPrivateKey { get; set; }
        public string PublicKey { get; set; }
        public string FriendlyName { get; set; }
        public string SignatureAlgorithm { get; set; }
        public string KeyAlgorithm { get; set; }
        public string ChainInfo { get; set; }
    }

    public static class CertificateInfoReader
    {
        /// <summary>
        /// The private key is not persisted and is released when this call returns. A wrong
        /// password or unreadable file throws to the caller.
        /// </summary>
        public static CertificateInfo LoadFromPfx(string path, string password)
        {
            using var cert = new X509Certificate2(
                path,
                password,
                X509KeyStorageFlags.Exportable);

            return new CertificateInfo
            {
                Subject = cert.Subject,
                Issuer = cert.Issuer,
                ValidFrom = cert.NotBefore,
                ValidTo = cert.NotAfter,
                Thumbprint = cert.Thumbprint,
                SerialNumber = cert.SerialNumber,
                HasPrivateKey = cert.HasPrivateKey,
                PublicKey = cert.GetPublicKeyString(),
                FriendlyName = cert.FriendlyName,
                SignatureAlgorithm = cert.SignatureAlgorithm.FriendlyName,
                KeyAlgorithm = cert.GetKeyAlgorithm(),
                ChainInfo = BuildChainInfo(cert)
            };
        }

        /// <summary>
        /// Lists one subject per line in chain order, starting with the certificate itself. The
        /// Boolean result of Build is not read, so the built elements are listed whether or not the
        /// chain validated.
        /// </summary>
        private static string BuildChainInfo(X509Certificate2 cert)
        {
            var chain = new X509Chain();
            chain.Build(cert);

            StringBuilder sb = new StringBuilder();

            foreach (var element in chain.ChainElements)
            {
                sb.AppendLine(element.Certificate.Subject);
            }

            return sb.ToString();
        }
    }
}
