/*
 * Signs every PDF in a configured folder with a certificate the user picks from the current user's
 * personal store, putting one visible signature on each page. Main first picks the certificate and
 * builds its chain. For each file it then rewrites the file through a PDF copy, signs it page by
 * page into the output folder by reading back the previous pass's output, and deletes the source.
 * getBetween and MemoryStreamToFile serve that loop, and SignTestMessage is called when the key
 * sits on a hardware device unlocked with a PIN from configuration. ExternalSigner, Sign and
 * Verify sign or check raw data with RSA keys outside that flow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;

using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Collections;


using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using iTextSharp.text.pdf.security;
using System.Configuration;

namespace DigitalSignConsole
{
    class TestingDigitalSign
    {


        /// <summary>
        /// Any exception, including one raised by a single file, ends the whole run. The outer
        /// catch prints its message and the console waits for a key, so files after the failing one
        /// stay unsigned.
        /// </summary>
        static void Main(string[] args)
        {


            try {
    
                X509Certificate2 cert = null;

                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

                store.Open(OpenFlags.OpenExistingOnly);

                X509Certificate2Collection col = store.Certificates;

                // Open the store.
                store.Open(OpenFlags.MaxAllowed);
                // Select certificate from certificate store

                X509Certificate2Collection collection = X509Certificate2UI.SelectFromCollection(store.Certificates, "Please choose certificate:", "", X509SelectionFlag.SingleSelection);
                // If the dialog is cancelled, the collection is empty and cert stays null, so the
                // chain build below throws and the run ends at the outer catch.
                if (collection.Count > 0)
                {
                    cert = collection[0];
                }
                store.Close();
                // iText's signing call takes the chain as BouncyCastle certificates, so each
                // element of the .NET chain is converted. ChainElements starts with the signing
                // certificate itself.
                IList<Org.BouncyCastle.X509.X509Certificate> chain = new List<Org.BouncyCastle.X509.X509Certificate>();
                X509Chain ch = new X509Chain();
                // The Build result is ignored: whatever elements were found are used even if the
                // chain does not validate.
                ch.Build(cert);
                foreach (X509ChainElement element in ch.ChainElements)
                {
                    chain.Add(DotNetUtilities.FromX509Certificate(element.Certificate));
                }
                int loop = 0;
                string filePath = "";
                string signFilePath = "";
                int noofPages = 0;
                string oldfilepath = "";
                string newfilepath = "";
                string targetfilepath = "";
                filePath = ConfigurationManager.AppSettings["FilePath"];
                signFilePath = ConfigurationManager.AppSettings["SignFilePath"];
                string[] files = Directory.GetFiles(filePath);

                DirectoryInfo d = new DirectoryInfo(filePath);
                // Each file in the folder is copied, signed on every page and removed in turn.
                foreach (var file in d.GetFiles())
                {
                    oldfilepath = file.Name;
                    string oldpath = "OldFilePath:" + file.DirectoryName + "\\" + oldfilepath + "$";
                    // signFilePath is joined to the file name by plain concatenation, so the
                    // SignFilePath setting must end with a directory separator; e.g. "C:\out\" and
                    // "a.pdf" give "C:\out\a.pdf".
                    newfilepath = "NewFilePath:" + signFilePath + oldfilepath + "$";
                    // getBetween strips the markers again. For example, "OldFilePath:C:\in\a.pdf$"
                    // gives "C:\in\a.pdf".
                    oldfilepath = getBetween(oldpath, "OldFilePath:", "$");
                    newfilepath = getBetween(newfilepath, "NewFilePath:", "$");
                    using (MemoryStream outFile = new MemoryStream())
                    {
                        // The source is passed through PdfCopyFields into memory and written back
                        // over itself, so the signing below starts from a freshly written copy of
                        // the document.
                        PdfCopyFields copy = new PdfCopyFields(outFile);
                        copy.Writer.ViewerPreferences = PdfWriter.PageModeUseOutlines;
                        ArrayList outs = new ArrayList();
                        int totalPages = 0;
                        PdfReader reader = new PdfReader(oldfilepath);
                        copy.AddDocument(reader);
                        totalPages += reader.NumberOfPages;
                        copy.Close();
                        reader.Close();
                        // Collection and pending finalizers run after the reader on this same file
                        // is closed and before the file is overwritten below.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        MemoryStreamToFile(outFile, oldfilepath);
                    }


                    Console.WriteLine("Reading PDF File");

                    // The page count is taken from the rewritten file and fixes how many signing
                    // passes run.
                    PdfReader readerfile = new PdfReader(oldfilepath);
                    noofPages = readerfile.NumberOfPages;
                    readerfile.Close();
                    Console.WriteLine("Signing file...");

                    // Each pass adds one signature on page currPage. With 3 pages, pass 1 signs
                    // the source into newfilepath. Passes 2 and 3 first move the previous output
                    // over oldfilepath and sign that into a fresh newfilepath, so the final file
                    // holds three signatures.
                    for (int currPage = 1; currPage <= noofPages; currPage++)
                    {
                        // From the second pass on, the previous pass's output is moved over
                        // oldfilepath so it becomes the input and newfilepath is free for the new
                        // output.
                        if (currPage != 1)
                        {
                            File.Delete(oldfilepath);
                            File.Copy(newfilepath, oldfilepath);
                            File.Delete(newfilepath);
                        }


                        //Create the PDF Reader Object by giving the stream of the pdf.
                        PdfReader pdfReader = new PdfReader(oldfilepath);

                        //Create the STAMPER Object by using the Pdf Reader  created abv
                        FileStream st = new FileStream(newfilepath, FileMode.Create, FileAccess.ReadWrite);
                        // Append mode (true) adds each signature as an incremental update, so
                        // signatures from earlier passes stay intact. The '\0' keeps the source PDF
                        // version, and with no temp file the signed output is built in memory.
                        PdfStamper stamper = PdfStamper.CreateSignature(pdfReader, st, '\0', null, true);


                        PdfSignatureAppearance signatureAppearance = stamper.SignatureAppearance;
                        signatureAppearance.Acro6Layers = false;
                        signatureAppearance.Reason = "Digitily Sign Invoice";
                        signatureAppearance.Location = "Delhi";
                        signatureAppearance.SignDate = DateTime.Now;
                        // The box is given in PDF user-space units from the page's lower-left
                        // corner, and the null field name lets iText name the signature field
                        // itself.
                        signatureAppearance.SetVisibleSignature(new Rectangle(600, 55, 450, 90), currPage, null);

                        // USING X509Certificate2
                        IExternalSignature iesCert2 = new X509Certificate2Signature(cert, DigestAlgorithms.Sha256);

                        //check for smart card pin
                        var cspProv = new RSACryptoServiceProvider();
                        try
                        {
                            // Only a key held by an RSA CSP on a hardware device gets the PIN
                            // step; other keys go straight to signing.
                            if (cert.HasPrivateKey)
                            {
                                cspProv = cert.PrivateKey as RSACryptoServiceProvider;
                                if (cspProv.CspKeyContainerInfo.HardwareDevice)
                                {
                                    System.Security.SecureString secureString = new System.Security.SecureString();
                                    string Secstr = ConfigurationManager.AppSettings["DscPassword"];
                                    foreach (char c in Secstr) secureString.AppendChar(c);
                                    // Reopening the same provider and key container supplies the
                                    // configured PIN as a SecureString through the CSP parameters.
                                    // SignTestMessage then performs one signature with the
                                    // certificate, so the key is used once before iText signs.
                                    CspParameters _cp = new CspParameters(cspProv.CspKeyContainerInfo.ProviderType,
                                                                          cspProv.CspKeyContainerInfo.ProviderName,
                                                                          cspProv.CspKeyContainerInfo.KeyContainerName,
                                                                          new System.Security.AccessControl.CryptoKeySecurity(),
                                                                          secureString);
                                    cspProv = new RSACryptoServiceProvider(_cp);
                                    SignTestMessage(cert);
                                    bool isPINLess = true;
                                }
                            }

                        }
                        catch (Exception exc)
                        {
                            // Any failure in the PIN step is rethrown as a CryptographicException
                            // carrying only the inner message, which ends the run at the outer
                            // catch. A missing DscPassword setting fails here too, since iterating
                            // its null value throws.
                            throw new CryptographicException("Bypassing PIN Exception: " + exc.Message);
                        }
                        finally
                        {
                            // Runs once per page, whether or not the block above succeeded. The
                            // certificate's own key is not cleared, as the signing below uses it.
                            if (cspProv != cert.PrivateKey) cspProv.Clear();
                        }

                        // This makes a CMS detached signature with no CRL, OCSP or timestamp
                        // clients, and size 0 lets iText estimate the space to reserve. The signed
                        // document is written through the stamper to newfilepath, which the next
                        // pass reads back.
                        iTextSharp.text.pdf.security.MakeSignature.SignDetached(signatureAppearance, iesCert2, chain, null, null, null, 0, CryptoStandard.Cms);
                        st.Close();
                        pdfReader.Close();
                        stamper.Close();
                    }
                    // After the last pass only the signed copy in the output folder remains; the
                    // source file is deleted.
                    File.Delete(oldfilepath);
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine("EXCEPTION: " + exc.Message);
            }
            Console.ReadKey();

        }





        /// <summary>
        /// Produces a CMS signature over a fixed short message with the certificate and discards
        /// it, so calling it uses the private key once. Passing false for silent lets Windows show
        /// a prompt if the key needs one. Any error is rethrown as a plain Exception with only the
        /// message, losing the original type.
        /// </summary>
        public static void SignTestMessage(X509Certificate2 cert)
        {
            try
            {
                byte[] message = new byte[] { 166, 100, 234, 184, 137, 4, 194, 172, 72, 67, 65, 14 };
                var content = new System.Security.Cryptography.Pkcs.ContentInfo(message);
                var signedCms = new System.Security.Cryptography.Pkcs.SignedCms(content);
                var signer = new System.Security.Cryptography.Pkcs.CmsSigner(cert);
                signer.IncludeOption = X509IncludeOption.EndCertOnly;
                signedCms.ComputeSignature(signer, false);
                signedCms.Encode();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }




        /// <summary>
        /// Finds the certificate by a fixed serial number in the current user's personal store and
        /// signs data with its key through a new CSP handle. If no certificate matches, indexing
        /// the empty result throws before any signing. The store is closed in finally even when the
        /// lookup fails.
        /// </summary>
        private byte[] ExternalSigner(byte[] data)
        {
            var serial = "00F45794";
            SecureString secureString = new SecureString();
            X509Certificate2 certificate = null;
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.MaxAllowed | OpenFlags.OpenExistingOnly);
                certificate = store.Certificates.Find(
                    X509FindType.FindBySerialNumber,
                    serial,
                    false)[0];
            }
            finally
            {
                store.Close();
            }
            if (!(certificate.PrivateKey is RSACryptoServiceProvider))
                throw new Exception("Unsupported key type.");

            RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)certificate.PrivateKey;
            // The handle reopens the key by its unique container name with provider type 1, an
            // empty SecureString as key password and NoPrompt, so the CSP is asked not to show UI.
            // SignData then hashes and signs data with the algorithm named by the OID.
            CspParameters cspParameters = new CspParameters(1,
                rsa.CspKeyContainerInfo.ProviderName,
                rsa.CspKeyContainerInfo.UniqueKeyContainerName)
            {
                KeyPassword = secureString,
                Flags = CspProviderFlags.NoPrompt
            };
            RSACryptoServiceProvider secureRsa = new RSACryptoServiceProvider(cspParameters);
            return secureRsa.SignData(data, "2.16.840.1.101.3.4.2.3");
        }









        /// <summary>
        /// Signs the UTF-16 bytes of text with SHA-1, using the key of a certificate whose subject
        /// contains certSubject. All certificates are scanned and each match replaces csp, so with
        /// several matches the last one in store order signs. An exception is thrown if none
        /// matches.
        /// </summary>
        private static byte[] Sign(string text, string certSubject)
        {
            // Access Personal (MY) certificate store of current user
            X509Store my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            my.Open(OpenFlags.ReadOnly);

            // Find the certificate we'll use to sign         
            RSACryptoServiceProvider csp = null;
            foreach (X509Certificate2 cert in my.Certificates)
            {
                if (cert.Subject.Contains(certSubject))
                {
                    // We found it.
                    // Get its associated CSP and private key
                    csp = (RSACryptoServiceProvider)cert.PrivateKey;

                    // aescsp opens the matched key container with NoPrompt; the signing below uses
                    // csp, not this handle.
                    CspParameters cspParams = new CspParameters();
                    cspParams.KeyContainerName = csp.CspKeyContainerInfo.KeyContainerName;
                    cspParams.ProviderName = csp.CspKeyContainerInfo.ProviderName;
                    cspParams.ProviderType = csp.CspKeyContainerInfo.ProviderType;
                    cspParams.Flags = CspProviderFlags.NoPrompt;
                    RSACryptoServiceProvider aescsp = new RSACryptoServiceProvider(cspParams);


                    // csp is now in persist mode
                    csp.PersistKeyInCsp = true;
                }
            }
            my.Close();
            if (csp == null)
            {
                throw new Exception("No valid cert was found");
            }
            // Hash the data
            SHA1Managed sha1 = new SHA1Managed();
            // UnicodeEncoding here is UTF-16 little-endian without a byte-order mark, so "ab"
            // becomes the four bytes 61 00 62 00.
            UnicodeEncoding encoding = new UnicodeEncoding();
            byte[] data = encoding.GetBytes(text);
            byte[] hash = sha1.ComputeHash(data);
            // Sign the hash
            return csp.SignHash(hash, CryptoConfig.MapNameToOID("SHA1"));
        }

        /// <summary>
        /// Checks a signature from Sign against text, using the public key of a certificate loaded
        /// from certPath with a password. It must hash exactly as Sign does, UTF-16 then SHA-1, and
        /// returns false on any mismatch.
        /// </summary>
        private static bool Verify(string text, byte[] signature, string certPath)
        {

            X509Certificate2 cert3 = new X509Certificate2(certPath, "YOUR_CERT_PASSWORD");


            RSACryptoServiceProvider csp = (RSACryptoServiceProvider)cert3.PublicKey.Key;

            // Hash the data
            SHA1Managed sha1 = new SHA1Managed();
            UnicodeEncoding encoding = new UnicodeEncoding();
            byte[] data = encoding.GetBytes(text);
            byte[] hash = sha1.ComputeHash(data);
            // Verify the signature with the hash
            return csp.VerifyHash(hash, CryptoConfig.MapNameToOID("SHA1"), signature);
        }


        /// <summary>
        /// Returns the text between the first strStart and the last strEnd, or "" if either
        /// marker is missing. For example, ("[ab]", "[", "]") gives "ab".
        /// </summary>
        public static string getBetween(string strSource, string strStart, string strEnd)
        {
            if (strSource.Contains(strStart) && strSource.Contains(strEnd))
            {
                int Start, End;
                // Taking the last end marker keeps one that appears inside the text itself.
                Start = strSource.IndexOf(strStart, 0) + strStart.Length;
                End = strSource.LastIndexOf(strEnd);
                // If the last strEnd lies before the end of the first strStart, the length is
                // negative and Substring throws; e.g. ("$a:", "a:", "$") gives Start 3 and End 0.
                return strSource.Substring(Start, End - Start);
            }

            else
                return "";
        }

        public static void MemoryStreamToFile(MemoryStream MS, string FileName)
        {
            // FileMode.Create truncates an existing file, which is how the PDF source is
            // overwritten in place.
            using (FileStream fs = new FileStream(FileName, FileMode.Create))
            {
                // ToArray returns the whole buffer regardless of Position and still works after
                // the PDF writer has closed the stream.
                var bytes = MS.ToArray();
                fs.Write(bytes, 0, bytes.Length);
                fs.Close();
            }
        }


    }
}
