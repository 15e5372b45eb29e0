using System.Xml;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;
using Esigner.Services.Loader;
using Esigner.Services.Library;
using Esigner.Model;
using Esigner.Library;


namespace Esigner.Services.EncryptDecrypt.XMLSign
{
    public static class SignXML
    {
        public static ExecutionResult GetSignedXMLDocument(string file, X509Certificate2 certificate, string signType, IProgress<int> progress)
        {
            // Item1 is the signature method URI and Item2 is the reference digest URI.
            var signatureDigest = GetSignatureDigest(signType);

            XmlDocument DataToSign;
            var signData = new ExecutionResult();
            // Determine input type and convert to XmlDocument
            if (DataFormatValidator.IsBase64String(file))
            {
                DataToSign = XMLHelper.ConvertBase64ToXmlDocument(file);
            }
            else if (DataFormatValidator.IsByteString(file))
            {
                DataToSign = XMLHelper.ConvertByteStringToXmlDocument(file);
            }
            else
            {
                throw new ArgumentException("Invalid input format. The input must be a Base64 string or a valid byte string.");
            }

            // Check if the document is already signed
            if (XMLHelper.CheckIfDocumentPreviouslySigned(DataToSign))
            {
                signData.Message = "Already Signed XML!!Please Provide Another";
                signData.Data = "No data";
                LogService.LogData($"{signData.Message}:{signData.Data}", "SignXML.cs");
                return signData;
            }


            try
            {
                SignedXml signedXML = new SignedXml(DataToSign);
                signedXML.SigningKey = certificate.GetRSAPrivateKey();
                signedXML.SignedInfo.SignatureMethod = signatureDigest.Item1;

                Reference reference = new Reference();
                // An empty URI references the whole containing document.
                reference.Uri = "";
                reference.DigestMethod = signatureDigest.Item2;
                // The enveloped transform leaves the Signature element out of the digest. Without
                // it the appended signature would change what it signs and verification would
                // fail.
                XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform(true);
                reference.AddTransform(env);
                // The reference is stored by object, so the C14N transform added after this call
                // still becomes part of it. The transforms run in the order added: enveloped
                // first, then C14N.
                signedXML.AddReference(reference);

                //created transform  and add to this reference.
                XmlDsigC14NTransform trans = new XmlDsigC14NTransform();
                reference.AddTransform(trans);

                //add key info
                KeyInfo keyInfo = new KeyInfo();
                KeyInfoX509Data keyInfoData = new KeyInfoX509Data(certificate);
                var keyName = new KeyInfoName();
                // KeyInfo carries the RSA public key, the certificate's FriendlyName and the X509
                // data, in that order.
                keyName.Value = certificate.FriendlyName;
                var key = new RSAKeyValue(certificate.GetRSAPublicKey());
                keyInfo.AddClause(key);
                keyInfo.AddClause(keyName);
                keyInfo.AddClause(keyInfoData);

                signedXML.KeyInfo = keyInfo;
                // Progress covers 15–30 before signing and 31–40 after signing.
                TaskProgressHelper.ReportProgressToCompletion(DateTime.Now, progress, 15, 30);

                //Compute
                signedXML.ComputeSignature();
                TaskProgressHelper.ReportProgressToCompletion(DateTime.Now, progress, 31, 40);

                //get XML element
                XmlElement xmlDigSig = signedXML.GetXml();

                // GetXml returns an element owned by another document. It has to be imported
                // before it can be appended under the root.
                DataToSign.DocumentElement.AppendChild(DataToSign.ImportNode(xmlDigSig, true));
                // Return the signed document in the same format as the input
                if (DataFormatValidator.IsBase64String(file))
                {
                    signData.Data = XMLHelper.ConvertXmlDocumentToBase64(DataToSign);
                }
                else if (DataFormatValidator.IsByteString(file))
                {
                    signData.Data = XMLHelper.ConvertXmlDocumentToByteString(DataToSign);
                }

                signData.Message = "Success";
                LogService.LogData("XmlFile Signed Successfully.", "SignXML.cs");
            }
            catch (CryptographicException ex)
            {
                Console.WriteLine($"Signing  failed: " + ex.Message);
                signData.Message = "Dungle Removed!!Please Try Again";
                signData.Data = "No data Found";
                LogService.LogData("Signing faild:" + ex.Message + " or Dungle Removed.", "SignXML.cs");
            }
            catch (System.Exception ex)
            {
                Console.WriteLine("Internal System Error during sign");
                signData.Message = "Internal System Error during XML sign" + ex.Message;
                LogService.LogException(ex, "SignXML/GetSignedXMLDocument.cs");
            }
            return signData;
        }

        public static Tuple<string, string> GetSignatureDigest(string signType)
        {
            // Matching is exact and case-sensitive. Any other value, including null, falls back to
            // RSA-SHA1 with a SHA-1 digest.
            switch (signType)
            {
                case "RSASHA256":
                    return new Tuple<string, string>(SignedXml.XmlDsigRSASHA256Url,
                        EncryptedXml.XmlEncSHA256Url);
                case "RSASHA512":
                    return new Tuple<string, string>(SignedXml.XmlDsigRSASHA512Url,
                        EncryptedXml.XmlEncSHA512Url);
                default:
                    return new Tuple<string, string>(SignedXml.XmlDsigRSASHA1Url, SignedXml.XmlDsigSHA1Url);

            }
        }

    }

    public static class XMLHelper
    {
        /// <summary>
        /// Turns Base64 text into an XmlDocument. A bad Base64 input surfaces as ArgumentException
        /// and a parse failure as InvalidOperationException.
        /// </summary>
        public static XmlDocument ConvertBase64ToXmlDocument(string base64Content)
        {
            try
            {
                // Decode the Base64 content into a byte array
                byte[] decodedBytes = Convert.FromBase64String(base64Content);

                // Convert the byte array to a string using UTF-8 encoding
                string xmlContent = Encoding.UTF8.GetString(decodedBytes);

                // Clean up the string: Remove leading/trailing whitespace and other unwanted characters
                xmlContent = xmlContent.Trim();  // Remove leading and trailing whitespaces

                // Optionally, remove the BOM character if it's still there (though it should be handled by UTF-8)
                xmlContent = xmlContent.Replace("\uFEFF", "");

                // Log the cleaned XML content (optional)
                Console.WriteLine("Decoded XML Content:");
                Console.WriteLine(xmlContent);

                // Parse the string into an XmlDocument
                XmlDocument xmlDoc = new XmlDocument();
                // Whitespace is kept so the signed bytes match what a verifier reloads.
                // Normalising it would change the digest.
                xmlDoc.PreserveWhitespace = true;
                xmlDoc.LoadXml(xmlContent);

                return xmlDoc;
            }
            catch (FormatException ex)
            {
                throw new ArgumentException("Invalid Base64 input string.", ex);
            }
            catch (XmlException ex)
            {
                throw new InvalidOperationException("Error parsing XML content.", ex);
            }
        }
        public static string ConvertXmlDocumentToBase64(XmlDocument xmldoc)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Writes UTF-8 without a BOM.
                using (XmlWriter writer = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                {
                    xmldoc.WriteTo(writer);
                    // Flush has to come before ToArray, or buffered output would be missing from
                    // the stream.
                    writer.Flush();
                    return Convert.ToBase64String(ms.ToArray());
                }
            }

        }

        /// <summary>
        /// Expects decimal byte values separated by commas, e.g. "60,97,47,62" → bytes 60,97,47,62
        /// → "&lt;a/&gt;". An empty item, such as one from a trailing comma, throws
        /// FormatException. A value above 255 throws OverflowException, which falls through to the
        /// generic catch.
        /// </summary>
        public static XmlDocument ConvertByteStringToXmlDocument(string byteString)
        {
            try
            {
                // Split the byte string into individual numeric byte values
                byte[] byteArray = byteString.Split(',')
                    .Select(byteValue => Convert.ToByte(byteValue.Trim()))
                    .ToArray();

                // Convert the byte array back to a UTF-8 encoded string
                string xmlContent = Encoding.UTF8.GetString(byteArray);

                // Clean up the string: Remove leading/trailing whitespace and other unwanted characters
                xmlContent = xmlContent.Trim();  // Remove leading and trailing whitespaces

                // Optionally, remove the BOM character if it's still there
                xmlContent = xmlContent.Replace("\uFEFF", "");

                // Log the cleaned XML content (optional)
                Console.WriteLine("Decoded XML Content:");
                Console.WriteLine(xmlContent);

                // Parse the string into an XmlDocument
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.PreserveWhitespace = true;
                xmlDoc.LoadXml(xmlContent);

                return xmlDoc;
            }
            catch (FormatException ex)
            {
                throw new ArgumentException("Invalid byte string format. Ensure the input is a comma-separated list of byte values.", ex);
            }
            catch (XmlException ex)
            {
                throw new ArgumentException("The provided byte string does not represent valid XML content.", ex);
            }
            catch (Exception ex)
            {
                throw new Exception("An error occurred while converting the byte string to an XmlDocument.", ex);
            }
        }


        /// <summary>
        /// Example: "&lt;a/&gt;" → UTF-8 bytes 60,97,47,62 → "60,97,47,62". OuterXml carries no
        /// BOM.
        /// </summary>
        public static string ConvertXmlDocumentToByteString(XmlDocument xmlDocument)
        {
            try
            {
                // Serialize the XmlDocument to a string
                string xmlString = xmlDocument.OuterXml;

                // Convert the XML string to a byte array using UTF-8 encoding
                byte[] byteArray = Encoding.UTF8.GetBytes(xmlString);

                // Join the byte array values into a comma-separated string
                return string.Join(",", byteArray);
            }
            catch (Exception ex)
            {
                throw new Exception("An error occurred while converting the XmlDocument to a byte string.", ex);
            }
        }

        public static bool CheckIfDocumentPreviouslySigned(XmlDocument xmlDocument)
        {
            // Define the XML namespaces
            var nsMgr = new XmlNamespaceManager(xmlDocument.NameTable);
            nsMgr.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");  // Digital Signature Namespace

            // Check for the existence of the Signature element
            var signatureNodes = xmlDocument.SelectNodes("//ds:Signature", nsMgr);
            return signatureNodes != null && signatureNodes.Count > 0;
        }

    }
}
