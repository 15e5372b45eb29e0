using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Esigner.Library;
using Esigner.Model;
using Esigner.Services.EncryptDecrypt.Datasign;
using Esigner.Services.Library;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.X509;

namespace Esigner.Services.EncryptDecrypt.PDFSign
{
    /// <summary>
    /// Provides methods for signing PDF documents held in memory using a certificate.
    /// </summary>
    /// <remarks>This class supports signing PDF files from various input formats, including base64 strings and
    /// byte strings. The signed PDF is returned in the same format as the input. Logging is performed for successful
    /// operations and exceptions encountered during signing.</remarks>
    public static class SignPDF
    {
        /// <summary>
        /// Signs a PDF file held in memory using a certificate.
        /// </summary>
        /// <remarks>This method supports input and output in base64 or byte string format. The input file
        /// can be either a base64 encoded string or a byte string representation of the PDF content, and the output will
        /// be in the same format as the input.</remarks>
        /// <param name="file">The input PDF file, which can be in base64 encoded string format or byte string format.</param>
        /// <param name="certificate">The certificate used for signing the PDF, provided as an X509Certificate2 object.</param>
        /// <param name="codinate">The coordinates for placing the signature on the PDF, including page number and x, y positions.</param>
        /// <param name="progress">A progress reporter; currently not used.</param>
        /// <returns>An ExecutionResult containing the signed PDF in the same format as the input file, along with a success or
        /// failure message.</returns>
        public static ExecutionResult SignPdfMemoryStream(string file, X509Certificate2 certificate,
            PDFSignCodinateModel codinate, IProgress<int> progress)
        {
            ExecutionResult result = new ExecutionResult();
            byte[] pdfBytes = null;
            // Base64 is tested before the byte-list form, so input matching both is read as
            // base64; the same order picks the output form below.
            if (DataFormatValidator.IsBase64String(file))
            {
                pdfBytes = Convert.FromBase64String(file);
            }
            else if (DataFormatValidator.IsByteString(file))
            {
                pdfBytes = PDFSignHelper.ConvertByteStringToByteArray(file);
            }
            // If the input is neither base64 nor a byte list, pdfBytes is still null here and the
            // stream constructor throws outside the try block, so no ExecutionResult is returned.
            using (MemoryStream inputStream = new MemoryStream(pdfBytes))
            using (MemoryStream outputStream = new MemoryStream())
            {
                try
                {
                    using (PdfReader reader = new PdfReader(inputStream))
                    {
                        // The '\0' argument keeps the PDF version of the input file.
                        var stamper = PdfStamper.CreateSignature(reader, outputStream, '\0');
                        PdfSignatureAppearance signatureAppearance = stamper.SignatureAppearance;
                        signatureAppearance.Acro6Layers = false;
                        signatureAppearance.Layer4Text = "";
                        signatureAppearance.Reason = "Document signed electronically";

                        // Page 0 means "every page": each page gets its own signature, and each
                        // pass signs the output of the previous pass.
                        if (codinate.pageNumber == 0)
                        {
                            // currentPdfBytes starts as the original bytes and is replaced by the
                            // newly signed bytes after every page, so the last pass holds all the
                            // signatures.
                            var currentPdfBytes = pdfBytes;
                            for (int i = 1; i <= reader.NumberOfPages; i++)
                            {
                                // The shared coordinate model is changed in place; after the loop
                                // the caller's pageNumber is left at the last page number.
                                codinate.pageNumber = i;
                                // A fresh reader and stamper are needed per page, because a
                                // stamper created for signing is closed by SignDetached and cannot
                                // take a second signature.
                                using (MemoryStream pageInputStream = new MemoryStream(currentPdfBytes))
                                using (PdfReader pageReader = new PdfReader(pageInputStream))
                                using (MemoryStream pageOutputStream = new MemoryStream())
                                {
                                    using (PdfStamper pageStamper = PdfStamper.CreateSignature(pageReader, pageOutputStream, '\0', null, true))
                                    {
                                        PdfSignatureAppearance pageAppearance = pageStamper.SignatureAppearance;
                                        pageAppearance.Acro6Layers = false;
                                        pageAppearance.Layer4Text = "";
                                        pageAppearance.Reason = "Document signed electronically";

                                        // Each pass appends to the previous output, so earlier
                                        // signatures stay valid, and gets a fresh field name.
                                        ApplySignatureToPage(pageReader, pageAppearance, codinate);

                                        // Establish the certificate chain
                                        Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(certificate);
                                        X509Chain chain = new X509Chain();
                                        // The chain is built from the local certificate stores; if
                                        // it cannot be completed, ChainElements may hold only the
                                        // signer's certificate.
                                        chain.Build(certificate);
                                        IList<Org.BouncyCastle.X509.X509Certificate> certChain =
                                            new List<Org.BouncyCastle.X509.X509Certificate>();
                                        // Convert each element of the chain to a BouncyCastle certificate
                                        foreach (X509ChainElement element in chain.ChainElements)
                                        {
                                            certChain.Add(
                                                Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(
                                                    element.Certificate));
                                        }

                                        IExternalSignature pks =
                                            new PDFeSIGNER(certificate, "SHA-256");
                                        // Null CRL, OCSP and timestamp clients and an estimated
                                        // size of 0 make the signature carry only the certificate
                                        // chain, and iTextSharp picks the reserved size.
                                        MakeSignature.SignDetached(pageAppearance, pks, certChain, null, null, null, 0,
                                            CryptoStandard.Cms);
                                    }

                                    currentPdfBytes = pageOutputStream.ToArray();
                                }
                            }
                            // The outer stamper is never closed on this path, so outputStream
                            // holds only the bytes from the final per-page pass.
                            outputStream.Write(currentPdfBytes, 0,
                                currentPdfBytes.Length);
                        }
                        else
                        {
                            ApplySignatureToPage(reader, signatureAppearance, codinate);

                            // Establish the certificate chain
                            Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(certificate);
                            X509Chain chain = new X509Chain();
                            chain.Build(certificate);
                            IList<Org.BouncyCastle.X509.X509Certificate> certChain =
                                new List<Org.BouncyCastle.X509.X509Certificate>();



                            // Convert each element of the chain to a BouncyCastle certificate
                            foreach (X509ChainElement element in chain.ChainElements)
                            {
                                certChain.Add(Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(
                                    element.Certificate));
                            }

                            IExternalSignature pks =
                              new PDFeSIGNER(certificate,"SHA-256");
                                MakeSignature.SignDetached(signatureAppearance, pks, certChain, null, null, null, 0,
                                  CryptoStandard.Cms);
                              // Closing the stamper flushes the signed document into outputStream
                              // before it is read below.
                              stamper.Close();
                        }
                    }

                    // The output form follows the input form, checked in the same order as on
                    // entry.
                    if (DataFormatValidator.IsBase64String(file))
                    {
                        result.Data = Convert.ToBase64String(outputStream.ToArray());
                    }
                    else if (DataFormatValidator.IsByteString(file))
                    {
                        result.Data = PDFSignHelper.ConvertByteArrayToByteString(outputStream.ToArray());
                    }

                    result.Message = "Success";
                    LogService.LogData("Pdf Signed Successfully", "SignPDF.cs");
                }
                catch (CryptographicException ex)
                {
                    Console.WriteLine("Signing failed: " + ex.Message);
                    // Results that fail carry a message and placeholder text in Data, never a
                    // null, so callers must check Message rather than Data.
                    result.Message = "Signing failed. Please try again." + ex.Message;
                    LogService.LogData(result.Message, "SignPDF.cs");
                    result.Data = "No data found";
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Internal system error during signing");
                    result.Message = "Internal system error during PDF signing" + ex.Message;
                    result.Data = "Error";
                    LogService.LogException(ex, "SignPDF/SignPdfMemoryStream.cs");
                }

                return result;
            }
        }

        /// <summary>
        /// Applies a signature to a specified page of a PDF document at given coordinates.
        /// </summary>
        /// <remarks>This method converts the provided coordinates from pixels to PDF points based on a
        /// fixed DPI setting, ensuring accurate placement of the signature on the PDF page. The coordinates are
        /// expected to be in pixels, and the method handles the conversion internally.</remarks>
        /// <param name="pdfReader">The PDF reader instance containing the document to which the signature will be applied.</param>
        /// <param name="signatureAppearance">The appearance settings for the visible signature that will be applied to the PDF.</param>
        /// <param name="coordinate">The coordinates defining the placement of the signature on the specified page.</param>
        private static void ApplySignatureToPage(PdfReader pdfReader, PdfSignatureAppearance signatureAppearance,
            PDFSignCodinateModel coordinate)
        {
            // Screen pixels are scaled by 72/140 into PDF points; for example, pixel 280 becomes
            // 144 points.
            float pointsPerInch = 72f; // Points per inch in iTextSharp
            int dpi = 140; // Your coordinate system's DPI
                           // Convert from pixels to points
            float conversionFactor = pointsPerInch / dpi;
            // A null coordinate becomes 0 through Convert.ToInt32.
            float startXPoints = Convert.ToInt32(coordinate.startX) * conversionFactor;
            float startYPoints = Convert.ToInt32(coordinate.startY) * conversionFactor;
            float endXPoints = Convert.ToInt32(coordinate.endX) * conversionFactor;
            float endYPoints = Convert.ToInt32(coordinate.endY) * conversionFactor;
            // Directly invert the y-coordinates
            float pageHeight = pdfReader.GetPageSizeWithRotation(coordinate.pageNumber).Height;
            float invertedStartYPoints = pageHeight - endYPoints;
            float invertedEndYPoints = pageHeight - startYPoints;


            // The box is grown by 20 points to the right and upward beyond the converted end
            // corner.
            signatureAppearance.SetVisibleSignature(
                new Rectangle(startXPoints, invertedStartYPoints, endXPoints + 20, invertedEndYPoints + 20),
                coordinate.pageNumber, null);
        }
    }
}
