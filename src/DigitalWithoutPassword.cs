/*
 * Signs every PDF in a configured folder with a certificate from the current user's Windows store,
 * found by its simple name and digital-signature key usage. Each file is first rewritten in place
 * through PdfCopyFields. It is then signed once per page: after each pass the output is copied
 * back over the source and signed again as a new revision, so the final file carries one signature
 * per page. The source is deleted once all its pages are signed. getBetween and MemoryStreamToFile
 * serve this loop, while SignTestMessage and GetMACAddress stand apart from it.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Collections;
using System.Configuration;
using System.Net.NetworkInformation;
using System.Linq;
using System.IO.Compression;

namespace DigitalSignConsole
{
    class DigitalWithoutPassword
    {
        /// <summary>
        /// Set to the subject of each matching certificate. Being static, it keeps its value across
        /// files.
        /// </summary>
        private static string subj = "";
        static void Main(string[] args)
        {
            // A missing setting gives null, and float.Parse below then throws before any file is
            // touched. The four box values parse with the current culture's decimal separator.
            string CertificateName = ConfigurationManager.AppSettings["TokenCertificateName"];
            int StatusOrLineReference = 0;
            string oldFilePath = "";
            string newFilePath = "";
            int numberOfPages = 0;
            string filePath = ConfigurationManager.AppSettings["FilePath"];
            // SignFilePath is joined to the file name by plain concatenation, so it needs a
            // trailing separator, for example C:\out\ plus a.pdf.
            string signFilePath = ConfigurationManager.AppSettings["SignFilePath"];
            string dscPassword = ConfigurationManager.AppSettings["DscPassword"];
            float left = float.Parse(ConfigurationManager.AppSettings["Left"]);
            float top = float.Parse(ConfigurationManager.AppSettings["Top"]);
            float right = float.Parse(ConfigurationManager.AppSettings["Right"]);
            float bottom = float.Parse(ConfigurationManager.AppSettings["Bottom"]);
            string[] imagePath = Directory.GetFiles(filePath);

            DirectoryInfo d = new DirectoryInfo(filePath);
            // Each file in the folder is copied, signed on every page and removed in turn.
            foreach (var file in d.GetFiles())
            {
                string filename = "";
                string savedfile = "";
                filename = file.Name;
                // Wrapping the path in markers and unwrapping it with getBetween gives back the
                // directory, a backslash and the name unchanged.
                string getFilePath = "OldFilePath:" + file.DirectoryName + @"\" + filename + "$";
                savedfile = "NewFilePath:" + signFilePath + filename + "$";
                oldFilePath = getBetween(getFilePath, "OldFilePath:", "$");
                newFilePath = getBetween(savedfile, "NewFilePath:", "$");
                // PdfCopyFields copies the pages and form fields into memory, and the result
                // overwrites the source, so all later readers open this rewritten copy.
                using (MemoryStream ms = new MemoryStream())
                {
                    PdfCopyFields copy = new PdfCopyFields(ms);
                    copy.Writer.ViewerPreferences = PdfWriter.PageModeUseOutlines;

                    ArrayList bookmarks = new ArrayList();
                    int pageOffset = 0;
                    // This block lies outside the try below, so an unreadable PDF here ends the
                    // whole run.
                    PdfReader reader = new PdfReader(oldFilePath);
                    copy.AddDocument(reader);
                    pageOffset += reader.NumberOfPages;
                    copy.Close();
                    reader.Close();
                    // Pending finalizers run before MemoryStreamToFile recreates the same file.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    MemoryStreamToFile(ms, oldFilePath);
                }
                Console.WriteLine("Reading File Path");
                Console.WriteLine(oldFilePath + " " + newFilePath);
                try
                {
                    X509Certificate2 cert = null;

                    // OpenExistingOnly opens the CurrentUser My store without creating it.
                    var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    store.Open(OpenFlags.OpenExistingOnly);

                    X509Certificate2Collection FindCollection = store.Certificates;


                    X509Certificate2 c1 = new X509Certificate2();

                    // The loop never breaks, so when several certificates pass both tests the last
                    // one is used.
                    for (int i = 0; i < FindCollection.Count; i++)
                    {
                        c1 = FindCollection[i];
                        var ku = c1.Extensions.OfType<X509KeyUsageExtension>().ToList();
                        // The configured name is compared exactly and case-sensitively with the
                        // certificate's simple name.
                        if (c1.GetNameInfo(X509NameType.SimpleName, false) == CertificateName)
                        {
                            for (int j = 0; j < ku.Count; j++)
                            {
                                // A certificate without a key usage extension has an empty ku and
                                // is never chosen.
                                if ((ku[j].KeyUsages & X509KeyUsageFlags.DigitalSignature) == X509KeyUsageFlags.DigitalSignature)
                                {
                                    cert = c1;
                                    subj = c1.Subject;
                                }
                            }
                        }
                    }
                    store.Close();

                    IList<Org.BouncyCastle.X509.X509Certificate> chain = new List<Org.BouncyCastle.X509.X509Certificate>();
                    X509Chain c = new X509Chain();
                    // When no certificate matched, cert is null and Build throws, which the catch
                    // below reports.
                    c.Build(cert);

                    // ChainElements lists the signer first, then its issuers. Each is converted
                    // for iText to embed.
                    var cEnumerator = c.ChainElements.GetEnumerator();
                    while (cEnumerator.MoveNext())
                    {
                        X509ChainElement element = cEnumerator.Current;
                        chain.Add(Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(element.Certificate));
                    }

                    // The page count is read once from the rewritten source, before any signature
                    // is added.
                    var documentReader = new PdfReader(oldFilePath);
                    numberOfPages = documentReader.NumberOfPages;
                    documentReader.Close();
                    Console.WriteLine("Signing file...");
                    // For a 3-page file, pass 1 signs page 1 into the output. Passes 2 and 3 first
                    // move the previous output over the source, so each pass adds one more
                    // signature to the last result.
                    for (int page = 1; page <= numberOfPages; page++)
                    {
                        if (page != 1)
                        {
                            System.IO.File.Delete(oldFilePath);
                            System.IO.File.Copy(newFilePath, oldFilePath);
                            System.IO.File.Delete(newFilePath);
                        }
                        var reader = new PdfReader(oldFilePath);
                        var outStream = new FileStream(newFilePath, FileMode.Create);
                        // Append mode adds each signature as an incremental update, so earlier
                        // signatures stay intact.
                        var stamper = PdfStamper.CreateSignature(reader, outStream, '\0', null, true);
                        var signatureAppearance = stamper.SignatureAppearance;
                        signatureAppearance.Acro6Layers = false;
                        signatureAppearance.Reason = "Digitily Sign Invoice";
                        signatureAppearance.Location = "Testing";
                        // Each pass stamps its own local time, so pages can carry slightly
                        // different dates.
                        signatureAppearance.SignDate = DateTime.Now;
                        // Left, Top, Right and Bottom fill Rectangle's lower-left x, lower-left y,
                        // upper-right x and upper-right y, in that order. The same box is used on
                        // every page.
                        signatureAppearance.SetVisibleSignature(new iTextSharp.text.Rectangle(left, top, right, bottom), page, null);
                        // Signs with the private key linked to cert in the store, using SHA-256.
                        var pks = new iTextSharp.text.pdf.security.X509Certificate2Signature(cert, DigestAlgorithms.Sha256);
                        MakeSignature.SignDetached(signatureAppearance, pks, chain, null, null, null, 0, CryptoStandard.Cms);
                        outStream.Close();
                        reader.Close();
                        stamper.Close();
                    }
                    // The source is removed only after the last page is signed, leaving the signed
                    // file in SignFilePath.
                    File.Delete(oldFilePath);

                }
                catch (Exception signEx)
                {
                    // The failed file's source is not deleted. The program waits for Enter and
                    // then moves on to the next file.
                    Console.WriteLine(signEx.Message);
                    Console.ReadLine();
                }
            }
        }

        /// <summary>
        /// Returns the text between the first strStart and the last strEnd, or "" when either
        /// marker is missing; "OldFilePath:C:\a$b.pdf$" yields "C:\a$b.pdf".
        /// </summary>
        public static string getBetween(string strSource, string strStart, string strEnd)
        {
            if (strSource.Contains(strStart) && strSource.Contains(strEnd))
            {
                int Start, End;
                Start = strSource.IndexOf(strStart, 0) + strStart.Length;
                // strSource.Contains(strEnd) can be satisfied by a match that comes before Start,
                // and End then lies before Start and Substring throws.
                End = strSource.LastIndexOf(strEnd);
                return strSource.Substring(Start, End - Start);
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// Returns the first non-empty physical address as separator-free hex, or an empty string
        /// when there is none.
        /// </summary>
        public static string GetMACAddress()
        {
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            String sMacAddress = string.Empty;
            foreach (NetworkInterface adapter in nics)
            {
                if (sMacAddress == String.Empty)// only return MAC Address from first card  
                {
                    IPInterfaceProperties properties = adapter.GetIPProperties();
                    sMacAddress = adapter.GetPhysicalAddress().ToString();
                }
            }
            return sMacAddress;
        }

        /// <summary>
        /// Signs a fixed byte array into a CMS message with cert and encodes it. ComputeSignature
        /// needs cert's private key, so the call fails when that key cannot be used.
        /// </summary>
        public static void SignTestMessage(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
        {
            try
            {
                byte[] msg = { 0xa6, 0x64, 0xea, 0xb8, 0x89, 0x4, 0xc2, 0xac, 0x48, 0x43, 0x41, 0x0e };
                var p7ContentInfo = new System.Security.Cryptography.Pkcs.ContentInfo(msg);
                var signedCms = new System.Security.Cryptography.Pkcs.SignedCms(p7ContentInfo);

                var signer = new System.Security.Cryptography.Pkcs.CmsSigner(cert);
                // EndCertOnly embeds only the signer certificate, not its issuers.
                signer.IncludeOption = System.Security.Cryptography.X509Certificates.X509IncludeOption.EndCertOnly;
                // Passing false for silent lets Windows show a prompt when the key requires one.
                signedCms.ComputeSignature(signer, false);

                signedCms.Encode();
            }
            catch (Exception ee)
            {
                // The new exception carries only the message, so the original type and stack trace
                // are lost.
                throw new Exception(ee.Message);
            }
        }

        /// <summary>
        /// ToArray copies every byte whatever the stream's Position is. FileMode.Create replaces
        /// any existing FileName.
        /// </summary>
        public static void MemoryStreamToFile(MemoryStream MS, string FileName)
        {
            using (System.IO.FileStream fs = new System.IO.FileStream(FileName, System.IO.FileMode.Create))
            {
                byte[] bytes = MS.ToArray();
                fs.Write(bytes, 0, bytes.Length);
                fs.Close();
            }
        }
    }
}
