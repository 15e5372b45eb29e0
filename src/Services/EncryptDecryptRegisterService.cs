/*
 * Turns a certificate into Base64 text of its DER encoding for registration and wraps it in an
 * ExecutionResult. Failures never escape; they come back as a message.
 */
using Esigner.Model;
using Esigner.Library;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Security.Cryptography;

namespace Esigner.Services
{
    public static class EncryptDecryptRegisterService
    {
        public static ExecutionResult ExportToPEM(X509Certificate cert)
        {
            ExecutionResult result = new ExecutionResult();
            try
            {
                StringBuilder builder = new StringBuilder();
                // Only the Base64 body is written, with a trailing line break from AppendLine and
                // no PEM header or footer lines.
                builder.AppendLine(Convert.ToBase64String(cert.Export(X509ContentType.Cert)));
                result.Data = builder.ToString();
                result.Message = "Success";
                LogService.LogData("Registered Successfully.", "EncryptDecryptRegisterService.cs");
                return result;

            }
            catch (CryptographicException ex)
            {
                Console.WriteLine("Conversion of base 64format  failed: " + ex.Message);
                result.Message = "Wrong in Registration" + ex.Message;
                LogService.LogData(result.Message, "EncryptDecryptRegisterService.cs");
                return result;
            }
            catch (Exception ex)
            {
                // Other errors are logged and also returned, with the exception message appended
                // directly to the text.
                LogService.LogException(ex, "EncryptDecryptService.cs/ExportToPEM");
                result.Message = "Error in Registration" + ex.Message;
                return result;
            }
        }

    }
}
