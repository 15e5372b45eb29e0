/*
 * Gives iText an RSA signer backed by an X.509 certificate. iText asks it for the digest and
 * encryption algorithm names, then passes it the bytes to sign. It hashes those bytes with SHA-256
 * and signs the hash with the certificate's private key using PKCS#1 v1.5 padding.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text.pdf.security;

namespace Esigner.Services.EncryptDecrypt.PDFSign
{
    public class PDFeSIGNER : IExternalSignature
    {
        private X509Certificate2 cert;
        private string hashAlgorithm;
        public PDFeSIGNER(X509Certificate2 cert, string hashAlgorithm)
        {
            this.cert = cert;
            this.hashAlgorithm = DigestAlgorithms.GetDigest(hashAlgorithm);
        }

        public string GetHashAlgorithm()
        {
            return hashAlgorithm;
        }

        public string GetEncryptionAlgorithm()
        {
            return "RSA";
        }

        public byte[] Sign(byte[] message)
        {
            // GetRSAPrivateKey returns null when the certificate holds no RSA private key, and the
            // key object is disposed after each signing call.
            using (RSA rsa = cert.GetRSAPrivateKey())
            {
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] hash = sha256.ComputeHash(message);
                    return rsa.SignHash(hash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
        }
    }
}
