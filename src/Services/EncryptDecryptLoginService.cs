/*
 * Handles the login exchange with RSA and PKCS#1 v1.5 padding. Encrypt protects text with the
 * public key from a certificate file and returns Base64. Decrypt reverses this with the private
 * key of a certificate the user picked. Decrypt returns an ExecutionResult whose Message is
 * "Success" with the plain text in Data, or a failure message when the key operation fails.
 */
using Esigner.Model;
using Esigner.Library;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Avalonia.Platform;

namespace Esigner.Services
{
    public static class EncryptDecryptLoginService
    {
        public static X509Certificate2 GetPublicKey()
        {

            // The certificate file is a setting; without it, the path of the first setup.
            return new X509Certificate2(
                Environment.GetEnvironmentVariable("ESIGNER_PUBLIC_KEY_CERT") ?? "D:\\FRAMEWORK PROJECT DEV\\E_SIGN PROJ DEMO CONTENTS\\epass.cer",
                "",
                X509KeyStorageFlags.Exportable);

        }
        public static string Encrypt(string textToEncrypt)
        {
            return Convert.ToBase64String(EncryptData(GetPublicKey()?.PublicKey?.Key as RSA, textToEncrypt));
        }

        #region
        //second encrypt function
        private static byte[] EncryptData(RSA rsa, string data)
        {
            var dataBytes = Encoding.UTF8.GetBytes(data);
            // PKCS#1 v1.5 padding takes 11 bytes, so a 2048-bit key (256 bytes) can encrypt at
            // most 245 bytes of UTF-8 text. Longer input returns null instead of being encrypted.
            int maxDataLength = rsa.KeySize / 8 - 11;

            if (dataBytes.Length > maxDataLength)
            {
                Console.WriteLine("Data is too large to encrypt with this key.");
                return null;
            }

            return rsa.Encrypt(dataBytes, RSAEncryptionPadding.Pkcs1);
        }
        #endregion
        /// <summary>
        /// decrypt
        /// </summary>
        public static ExecutionResult Decrypt(string encryptedText, X509Certificate2 selectedcertificate)
        {
            ExecutionResult result = new ExecutionResult();
            try
            {
                byte[] encryptedData = Convert.FromBase64String(encryptedText);

                // A certificate with no RSA private key gives null here; the exception from
                // DecryptData is then logged there and here, and rethrown.
                var privateKey = selectedcertificate.GetRSAPrivateKey();

                result = DecryptData(privateKey, encryptedData);

                Console.WriteLine("Decrypted Data: " + result?.ToString());
                return result;

            }
            catch (CryptographicException ex)
            {
                Console.WriteLine("Decryption failed: " + ex.Message);
                result.Message = "Dungle Removed!!Please Try Again";
                return result;
            }
            catch (Exception ex)
            {
                LogService.LogException(ex, "EncryptDecryptService.cs/Decrypt");
                throw;
            }
        }

        //second decrypt function
        private static ExecutionResult DecryptData(RSA rsa, byte[] encryptedData)
        {
            ExecutionResult result = new ExecutionResult();
            try
            {

                var decryptedBytes = rsa.Decrypt(encryptedData, RSAEncryptionPadding.Pkcs1);

                result.Data = Encoding.UTF8.GetString(decryptedBytes);
                result.Message = "Success";
                LogService.LogData("Login Successflly", "EncryptDecryptLoginService.cs");
                return result;

            }
            catch (CryptographicException ex)
            {
                Console.WriteLine("Decryption failed: " + ex.Message);
                result.Message = "Wrong Selected Certificate";
                LogService.LogData("Decryption failed:Wrong Selected Certificate.", "EncryptDecryptLoginService.cs");
                return result;
            }
            catch (Exception ex)
            {
                LogService.LogException(ex, "EncryptDecryptService.cs/DecryptData");
                throw;
            }
        }

    }
}
