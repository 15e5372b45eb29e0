/*
 * Repeats the comma-separated byte text conversions and adds a check that reads a PDF stream with
 * iTextSharp to report whether it carries signatures.
 */
using System;
using System.IO;
using System.Linq;
using iTextSharp.text.pdf;

namespace Esigner.Services.EncryptDecrypt.Datasign;

public static class PDFSignHelper
{
    public static byte[] ConvertByteStringToByteArray(string byteString)
    {
        return byteString.Split(',').Select(val => byte.Parse(val)).ToArray();
    }
    
    public static string ConvertByteArrayToByteString(byte[] byteArray)
    {
        return string.Join(",", byteArray.Select(b => b.ToString()));
    }

    public static bool IsPdfSigned(Stream pdfStream)
    {
        try
        {
            // A non-seekable stream throws here, and the catch below turns that into false.
            pdfStream.Position = 0; // Reset the stream position to the beginning

            using (PdfReader pdfReader = new (pdfStream))
            {
                AcroFields acroFields = pdfReader.AcroFields;

                // Check if there are any signature fields in the PDF
                return acroFields.GetSignatureNames().Count > 0;
            }
        }
        catch (Exception ex)
        {
            // Any failure, such as input that is not a PDF, yields false, so callers cannot tell
            // an unreadable file from an unsigned one.
            Console.WriteLine("Error checking if PDF is signed: " + ex.Message);
            return false;
        }
    }
}
