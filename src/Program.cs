/*
 * Reads a source and a target PDF path from a marker text file and lets the user pick a
 * certificate from the current user's store in a Windows dialog. It then signs every page of the
 * source in turn. Each pass after the first moves the previous output over the source, so the
 * target ends with one CAdES signature per page and the source path is overwritten along the way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.X509;

namespace DigitalSignConsole
{ class Program
    {
        static void Main(string[] args)
        {
            int StatusOrLineReference = 0;
            string oldFilePath = "";
            string newFilePath = "";
            int numberOfPages = 0;
            StreamReader reader = new StreamReader(@"E:/QRCodeImages/FilesInfo.txt");
            string line;

            // A line may carry either marker. When several lines hold the same marker, the last
            // one read wins.
            while ((line = reader.ReadLine()) != null)
            {
                if (line.Contains("OldFilePath:"))
                {
                    // This getBetween stops at the first $ after the marker, so
                    // OldFilePath:C:\a.pdf$ gives C:\a.pdf.
                    oldFilePath = getBetween(line, "OldFilePath:", "$");
                }
                if (line.Contains("NewFilePath:"))
                {
                    newFilePath = getBetween(line, "NewFilePath:", "$");
                }
                StatusOrLineReference++;
            }
            Console.WriteLine("Reading File Path");
            reader.Close();
            try
            {
                Console.WriteLine("Searching for certificate");
                X509CertificateParser certParser = new X509CertificateParser();
                X509Certificate2 cert = null;

                var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.MaxAllowed);
                // The dialog is modal. Cancelling returns an empty collection, leaving cert null,
                // and Build below then throws into the catch.
                X509Certificate2Collection scollection = X509Certificate2UI.SelectFromCollection(
                    store.Certificates, "Please choose certificate:", "", X509SelectionFlag.SingleSelection);
                if (scollection.Count > 0)
                {
                    cert = scollection[0];
                }
                store.Close();


                // convert cert to bouncy cert
                IList<Org.BouncyCastle.X509.X509Certificate> chain = new List<Org.BouncyCastle.X509.X509Certificate>();
                X509Chain c = new X509Chain();
                // The chain Windows builds is converted element by element into BouncyCastle
                // certificates, signer first.
                c.Build(cert);
                var cEnumerator = c.ChainElements.GetEnumerator();
                while (cEnumerator.MoveNext())
                {
                    X509ChainElement element = cEnumerator.Current;
                    chain.Add(Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(element.Certificate));
                }
                /*These three lines calculates number of pages in a file*/
                var documentReader = new PdfReader(oldFilePath);
                numberOfPages = documentReader.NumberOfPages;
                documentReader.Close();
                Console.WriteLine("Signing file...");
                // For a 2-page file, pass 1 writes the target with a signature on page 1. Pass 2
                // copies that over the source and writes the target again with a second signature
                // on page 2.
                for (int page = 1; page <= numberOfPages; page++)
                {
                    if (page != 1)
                    {
                        System.IO.File.Delete(oldFilePath);
                        System.IO.File.Copy(newFilePath, oldFilePath);
                        System.IO.File.Delete(newFilePath);
                    }
                    var pdfReader = new PdfReader(oldFilePath);
                    var outStream = new FileStream(newFilePath, FileMode.Create);
                    var stamper = PdfStamper.CreateSignature(pdfReader, outStream, '\0', null, true);
                    var signatureAppearance = stamper.SignatureAppearance;
                    signatureAppearance.Acro6Layers = false;
                    signatureAppearance.Reason = "Zenravel Invoice";
                    signatureAppearance.Location = "Norlevo Papers";
                    signatureAppearance.SignDate = DateTime.Now;
                    // x runs from 600 to 450 and y from 55 to 90 on each page.
                    signatureAppearance.SetVisibleSignature(new iTextSharp.text.Rectangle(600, 55, 450, 90), page, null);
                    var pks = new iTextSharp.text.pdf.security.X509Certificate2Signature(cert, DigestAlgorithms.Sha256);
                    // Cades writes the ETSI.CAdES.detached form instead of adbe.pkcs7.detached.
                    MakeSignature.SignDetached(signatureAppearance, pks, chain, null, null, null, 0, CryptoStandard.Cades);
                    outStream.Close();
                    pdfReader.Close();
                    stamper.Close();
                }
            }
            catch (Exception)
            {
                // Every error inside the try ends with this same text, without its cause. Failing
                // to open FilesInfo.txt throws earlier, outside the try.
                Console.WriteLine("Error occured while signing the document");
            }
        }
        /// <summary>
        /// Returns the text from just after the first strStart up to the next strEnd, or "" when
        /// either is absent. If strEnd appears only before strStart, IndexOf gives -1 and Substring
        /// throws.
        /// </summary>
        public static string getBetween(string strSource, string strStart, string strEnd)
        {
            if (strSource.Contains(strStart) && strSource.Contains(strEnd))
            {
                int Start, End;
                Start = strSource.IndexOf(strStart, 0) + strStart.Length;
                End = strSource.IndexOf(strEnd, Start);
                return strSource.Substring(Start, End - Start);
            }
            else
            {
                return "";
            }
        }
    }
}
