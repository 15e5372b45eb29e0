/*
 * Signs data supplied as Base64 or as a byte string with a certificate's RSA private key. The
 * decoded bytes are hashed with SHA-256, the hash is signed with PKCS#1 v1.5 padding, and the
 * signature is returned in the same text form as the input.
 */
using Esigner.Model;
using Esigner.Services.EncryptDecrypt.Datasign;
using Esigner.Services.Library;
using Esigner.Services.Notification;
using Esigner.Library;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Avalonia.Threading;

namespace Esigner.Services;

public static class EncryptDecryptDatasignService
{
    public static ExecutionResult SignFileWithCertificate(string file, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
    {
        var result = new ExecutionResult();
        try
        {
            byte[] fileContent;
            // Check if the input is Base64 or ByteString and convert accordingly
            if (DataFormatValidator.IsBase64String(file))
            {
                fileContent = Convert.FromBase64String(file); // Convert Base64 to byte array
            }
            else if (DataFormatValidator.IsByteString(file))
            {
                fileContent = PDFSignHelper.ConvertByteStringToByteArray(file); // Convert ByteString to byte array
            }
            else
            {
                throw new ArgumentException("Invalid input format. The input must be a Base64 string or a valid byte string.");
            }

            // Hashing the file content
            using (var rsa = certificate.GetRSAPrivateKey())
            {
                using (var sha256 = SHA256.Create())
                {
                    var hash = sha256.ComputeHash(fileContent); // Hash the file content

                    // Sign the hash using the RSA private key
                    if (DataFormatValidator.IsBase64String(file))
                    {
                        result.Data = Convert.ToBase64String(rsa.SignHash(hash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                    }
                    else if (DataFormatValidator.IsByteString(file))
                    {
                        result.Data = PDFSignHelper.ConvertByteArrayToByteString(rsa.SignHash(hash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                    }

                    result.Message = "Success";
                    LogService.LogData("Data Signed Successfully.", "EncryptDecryptDatasignService.cs");
                    return result;
                }
            }
        }
        catch (CryptographicException ex)
        {
            Console.WriteLine("Conversion of base 64format or byte  failed: " + ex.Message);
            result.Message = "Dongle Removed.Try Again!";
            LogService.LogData("Failed:Dongle Removed.", "EncryptDecryptDatasignService.cs");
            return result;
        }
        catch (Exception ex)
        {
            LogService.LogException(ex, "EncryptDecryptService.cs/SignFileWithCertificate");
            throw;
        }
    }
}
