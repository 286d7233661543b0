/*
 * Walks the invoice folder, and for each file rewrites the source in memory through PdfCopyFields.
 * It then reads the PFX and signs page by page, moving each output back over the source so every
 * pass adds one more signature revision. The signed copy keeps the file name in the Signinvoice
 * folder. The PFX is loaded again for every file, and failing to open it stops the run.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

namespace DigitalSignConsole
{
    /// <summary>
    /// Signs every page of each PDF in the invoice folder with the first private key in a PFX
    /// file, then deletes the source.
    /// </summary>
    class SignPDFUsingPFX
    {
        /// <summary>
        /// Only opening the PFX is guarded. Any other exception ends the program and leaves the
        /// files not yet handled in the folder.
        /// </summary>
        static void Main(string[] args)
        {
            int StatusOrLineReference = 0;
            string oldFilePath = "";
            string newFilePath = "";
            int numberOfPages = 0;
            string destFolder = @"E:/DigitalSignature/invoice/";
            string destFolder1 = @"E:/DigitalSignature/Signinvoice/";
            string[] imagePath = Directory.GetFiles(destFolder);

            DirectoryInfo d = new DirectoryInfo(destFolder);
            // Each invoice in the folder is copied, signed on every page and removed in turn.
            foreach (var file in d.GetFiles())
            {
                string filename = "";
                string savedfile = "";
                filename = file.Name;
                string getFilePath = "OldFilePath:" + file.DirectoryName + @"\" + filename + "$";
                // destFolder1 already ends with a slash, so the file name is appended directly.
                savedfile = "NewFilePath:" + destFolder1 + filename + "$";
                oldFilePath = getBetween(getFilePath, "OldFilePath:", "$");
                newFilePath = getBetween(savedfile, "NewFilePath:", "$");
                // The pages and fields are copied into memory and written back over the source
                // before signing starts.
                using (MemoryStream ms = new MemoryStream())
                {
                    PdfCopyFields copy = new PdfCopyFields(ms);
                    copy.Writer.ViewerPreferences = PdfWriter.PageModeUseOutlines;

                    ArrayList bookmarks = new ArrayList();
                    int pageOffset = 0;
                    PdfReader reader = new PdfReader(oldFilePath);
                    copy.AddDocument(reader);
                    pageOffset += reader.NumberOfPages;
                    copy.Close();
                    reader.Close();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    MemoryStreamToFile(ms, oldFilePath);
                }

                // The PFX is opened and parsed again for each file in the folder.
                const string pfxPath = "E:\\DigitalSignature\\local.pfx";
                const string pfxPassword = "<pfx-password>";

                var pwd = pfxPassword.ToCharArray();
                FileStream fs;

                try
                {
                    fs = new FileStream(pfxPath, FileMode.Open);
                }
                catch (Exception ex)
                {
                    // If the PFX cannot be opened, the program says why and exits without signing,
                    // and the rewritten source stays in the invoice folder.
                    Console.WriteLine(ex.Message);
                    return;
                }

                var pfxStore = new Pkcs12StoreBuilder().Build();
                // A wrong password makes Load throw, and with no catch around it the run stops.
                pfxStore.Load(fs, pwd);
                fs.Close();
                var keyAlias = "";

                // keyAlias stays empty when no entry holds a private key.
                foreach (var name in pfxStore.Aliases)
                    if (pfxStore.IsKeyEntry(name) && pfxStore.GetKey(name).Key.IsPrivate)
                    {
                        keyAlias = name;
                        break;
                    }

                var pk = pfxStore.GetKey(keyAlias);
                var chain = pfxStore.GetCertificateChain(keyAlias).Select(c => c.Certificate).ToList();
                // The as-cast keeps only RSA keys in CRT form, and any other key type becomes null
                // here.
                var privateKey = pk.Key as RsaPrivateCrtKeyParameters;

                var documentReader = new PdfReader(oldFilePath);
                numberOfPages = documentReader.NumberOfPages;
                documentReader.Close();
                Console.WriteLine("Signing file...");
                // For a 2-page invoice, pass 1 writes the signed copy with a signature on page 1.
                // Pass 2 copies that over the source, removes the output and writes it again with
                // a second signature on page 2.
                for (int page = 1; page <= numberOfPages; page++)
                {
                    if (page != 1)
                    {
                        System.IO.File.Delete(oldFilePath);
                        System.IO.File.Copy(newFilePath, oldFilePath);
                        System.IO.File.Delete(newFilePath);
                    }
                    var originalPdf = new PdfReader(oldFilePath);
                    var outStream = new FileStream(newFilePath, FileMode.Create);
                    // Append mode keeps each earlier signature intact by adding the new one as an
                    // incremental update.
                    var pdfStamper = PdfStamper.CreateSignature(originalPdf, outStream, '\0', null, true);
                    var signatureAppearance = pdfStamper.SignatureAppearance;
                    signatureAppearance.Acro6Layers = false;
                    signatureAppearance.Reason = "Digitily Sign Invoice";
                    signatureAppearance.Location = "Testing";
                    signatureAppearance.SignDate = DateTime.Now;
                    // x runs from 600 to 450 and y from 55 to 90 on the current page.
                    signatureAppearance.SetVisibleSignature(new iTextSharp.text.Rectangle(600, 55, 450, 90), page, null);
                    signatureAppearance.SetVisibleSignature(new iTextSharp.text.Rectangle(600, 55, 450, 90), page, null);
                    var signature = new PrivateKeySignature(privateKey, DigestAlgorithms.Sha256);
                    // CMS gives the adbe.pkcs7.detached form, embedding the full PFX chain.
                    MakeSignature.SignDetached(signatureAppearance, signature, chain, null, null, null, 0, CryptoStandard.Cms);
                    outStream.Close();
                    originalPdf.Close();
                    pdfStamper.Close();
                }
                // The source is removed only after every page is signed.
                File.Delete(oldFilePath);
            }
        }

        /// <summary>
        /// Returns the text between the first strStart and the last strEnd, or "" when either
        /// marker is missing.
        /// </summary>
        public static string getBetween(string strSource, string strStart, string strEnd)
        {
            if (strSource.Contains(strStart) && strSource.Contains(strEnd))
            {
                int Start, End;
                Start = strSource.IndexOf(strStart, 0) + strStart.Length;
                End = strSource.LastIndexOf(strEnd);
                return strSource.Substring(Start, End - Start);
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// ToArray writes the whole buffer whatever the stream's Position is, and FileMode.Create
        /// replaces the file.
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
