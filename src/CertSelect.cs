/*
 * Signs one invoice PDF twice with keys loaded from a PFX file, and holds two helpers that Main
 * never calls. Main first runs SignPdf, which takes the first alias holding a private key and
 * writes an incrementally signed copy carrying the PFX chain. Main then loads the same PFX again,
 * takes the first key entry, and writes a fully rewritten signed copy that embeds only the signer
 * certificate. SignWithThisCert signs a different path with a certificate from the Windows store
 * as a certification signature. GetMACAddress reads the network adapters and is separate from the
 * signing.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Linq;

namespace DigitalSignConsole
{
    class CertSelect
    {
        /// <summary>
        /// The two signings run in sequence and write separate output files. An exception from
        /// either one, including one thrown inside SignPdf, ends Main and only its message is
        /// printed.
        /// </summary>
        public static void Main(string[] args)
        {
            try
            {
                SignPdf();

                var stream = File.OpenRead("E:/DigitalSignature/local.pfx");
                var password = "<pfx-password>";
                // The store holds keys and certificates under string aliases, and Load decrypts
                // the file with the password. If Load throws, control goes to the catch at the end
                // of Main.
                var pfxFile = new Org.BouncyCastle.Pkcs.Pkcs12StoreBuilder().Build();
                pfxFile.Load(stream, password.ToCharArray());
                // The store is fully read by Load, so the file stream can be released
                // before any key is looked up.
                stream.Dispose();

                // The first alias with a key entry is taken. alias keeps null when the store holds
                // no key entry.
                string alias = null;
                foreach (string tAlias in pfxFile.Aliases)
                {
                    if (pfxFile.IsKeyEntry(tAlias))
                    {
                        alias = tAlias;
                        break;
                    }
                }
                // The key and the certificate passed to the signing call both come from this
                // alias, so the signature matches the embedded certificate.
                AsymmetricKeyParameter privateKey = pfxFile.GetKey(alias).Key;

                string src = "E:/DigitalSignature/invoice/0900000120.pdf";
                string dest = "E:/DigitalSignature/Signinvoice/123.pdf";
                PdfReader reader = new PdfReader(src);
                // FileMode.Create truncates an existing output, so a rerun replaces the earlier
                // signed copy.
                using (FileStream fs = new FileStream(dest, FileMode.Create, FileAccess.ReadWrite))
                {
                    // '\0' keeps the source PDF version. Without the append flag the stamper
                    // writes the whole document again instead of adding an incremental revision.
                    using (PdfStamper pdfStamp = PdfStamper.CreateSignature(reader, fs, '\0'))
                    {
                        PdfSignatureAppearance signature = pdfStamp.SignatureAppearance;
                        signature.Reason = "testing";
                        signature.Location = "Testing";
                        // Rectangle takes lower-left x, lower-left y, upper-right x and
                        // upper-right y. Here that gives a box 150 by 50 points near the
                        // bottom-left of page 1, in a field named by the third argument.
                        signature.SetVisibleSignature(new Rectangle(20, 10, 170, 60), 1, "Lornemex-Vendor");
                        IExternalSignature es = new PrivateKeySignature(privateKey, DigestAlgorithms.Sha256);
                        // The chain holds only the signer certificate. The three nulls and 0 leave
                        // out CRLs, OCSP and a timestamp and let iText estimate the space it
                        // reserves for the signature.
                        MakeSignature.SignDetached(signature, es, new Org.BouncyCastle.X509.X509Certificate[] { pfxFile.GetCertificate(alias).Certificate }, null, null, null, 0, CryptoStandard.Cms);
                        pdfStamp.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message reaches the console, and Main returns normally afterwards.
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Signs the last page of the invoice with a store certificate, which is parsed from its
        /// raw bytes into a one-element BouncyCastle chain for iText.
        /// </summary>
        static void SignWithThisCert(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
        {
            var orgFilename = @"D:\DigitalSignature\invoice\0900000120.pdf";
            var outputFilename = @"D:\DigitalSignature\Signinvoice\0900000120_sign2.pdf";
            X509CertificateParser certParser = new X509CertificateParser();
            Org.BouncyCastle.X509.X509Certificate[] certChain = new Org.BouncyCastle.X509.X509Certificate[] { certParser.ReadCertificate(cert.RawData) };

            var reader = new PdfReader(orgFilename);
            FileStream fout = new FileStream(outputFilename, FileMode.Create);
            // The temp file path and the true flag add the signature as an incremental revision
            // and buffer the output through that file instead of memory.
            PdfStamper stamper = PdfStamper.CreateSignature(reader, fout, '\0', Path.GetTempFileName(), true);
            PdfSignatureAppearance appearance = stamper.SignatureAppearance;

            appearance.SetVisibleSignature(new Rectangle(20, 10, 170, 60), reader.NumberOfPages, null);
            // This makes the document certified, with no changes permitted after this signature.
            appearance.CertificationLevel = iTextSharp.text.pdf.PdfSignatureAppearance.CERTIFIED_NO_CHANGES_ALLOWED;
            // Description draws only the signature text in the box, with no graphic.
            appearance.Render = iTextSharp.text.pdf.PdfSignatureAppearance.SignatureRender.Description;
            // The cast works only for a key held by a CryptoAPI RSA provider. Any other key object
            // makes it throw.
            var privKey = (RSACryptoServiceProvider)cert.PrivateKey;
            CspParameters cspParams = new CspParameters();
            cspParams.KeyContainerName = privKey.CspKeyContainerInfo.KeyContainerName;
            cspParams.ProviderName = privKey.CspKeyContainerInfo.ProviderName;
            cspParams.ProviderType = privKey.CspKeyContainerInfo.ProviderType;
            // NoPrompt tells the provider to fail rather than show a user interface.
            cspParams.Flags = CspProviderFlags.NoPrompt;
            RSACryptoServiceProvider privateKey = new RSACryptoServiceProvider(cspParams);

            // Signing goes through the private key linked to cert, with SHA-256 as the digest.
            IExternalSignature pks = new X509Certificate2Signature(cert, DigestAlgorithms.Sha256);

            // Cades writes the ETSI.CAdES.detached form, while the other methods use the CMS
            // adbe.pkcs7.detached form.
            MakeSignature.SignDetached(appearance, pks, certChain, null, null, null, 0, CryptoStandard.Cades);
        }

        /// <summary>
        /// Signs page 1 of the invoice with the PFX's first private key and its full chain. Returns
        /// without output when the PFX or the input is missing or cannot be opened.
        /// </summary>
        static void SignPdf()
        {
            const string pfxPath = "E:/DigitalSignature/local.pfx";
            const string pfxPassword = "<pfx-password>";
            if (!File.Exists(pfxPath))
            {
                return;
            }

            var pwd = pfxPassword.ToCharArray();
            FileStream fs;

            try
            {
                fs = new FileStream(pfxPath, FileMode.Open);
            }
            catch (Exception)
            {
                return;
            }

            var pfxStore = new Pkcs12StoreBuilder().Build();
            pfxStore.Load(fs, pwd);
            fs.Close();
            var keyAlias = "";

            // Unlike the loop in Main, this also checks that the key is private. keyAlias stays
            // empty when nothing matches.
            foreach (var name in pfxStore.Aliases)
                if (pfxStore.IsKeyEntry(name) && pfxStore.GetKey(name).Key.IsPrivate)
                {
                    keyAlias = name;
                    break;
                }

            var pk = pfxStore.GetKey(keyAlias);
            // The chain for the alias, starting with the signer certificate, is unwrapped into
            // plain certificates and embedded in full.
            var chain = pfxStore.GetCertificateChain(keyAlias).Select(c => c.Certificate).ToList();
            // The as-cast keeps only RSA keys in CRT form, and any other key type becomes null
            // here.
            var privateKey = pk.Key as RsaPrivateCrtKeyParameters;
                string inFile = "E:/DigitalSignature/invoice/0900000120.pdf";
                string outFile = "E:/DigitalSignature/Signinvoice/0900000120sign.pdf";
                if (!File.Exists(inFile))
                {
                    return;
                }

                var originalPdf = new PdfReader(inFile);
                FileStream os;

                try
                {
                    os = new FileStream(outFile, FileMode.Create);
                }
                catch (Exception)
                {
                    // The reader is closed before returning, so the input file is not left open.
                    originalPdf.Close();
                    return;
                }

                // A null temp file with append set keeps the revision in memory and leaves the
                // original bytes in front of the new signature.
                var pdfStamper = PdfStamper.CreateSignature(originalPdf, os, '\0', null, true);
                var signatureAppearance = pdfStamper.SignatureAppearance;
                signatureAppearance.Reason = "Testing";
                // x runs from 600 to 450 and y from 55 to 90 on page 1, a span of 150 by 35
                // points.
                signatureAppearance.SetVisibleSignature(new iTextSharp.text.Rectangle(600f, 55f, 450f, 90f), 1, null);
                var signature = new PrivateKeySignature(privateKey, DigestAlgorithms.Sha256);
                MakeSignature.SignDetached(signatureAppearance, signature, chain, null, null, null, 0, CryptoStandard.Cms); 
                os.Close();
                originalPdf.Close();
            pdfStamper.Close();

        }
        /// <summary>
        /// Returns the first non-empty physical address in enumeration order as hex digits without
        /// separators, for example 001A2B3C4D5E. Returns an empty string when no interface reports
        /// one.
        /// </summary>
        public static string GetMACAddress()
        {
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            String sMacAddress = string.Empty;
            foreach (NetworkInterface adapter in nics)
            {
                // Because of this test, interfaces with an empty physical address are passed over
                // until one yields digits. After that, later adapters are ignored.
                if (sMacAddress == String.Empty)// only return MAC Address from first card  
                {
                    IPInterfaceProperties properties = adapter.GetIPProperties();
                    sMacAddress = adapter.GetPhysicalAddress().ToString();
                }
            }
            return sMacAddress;
        }
    }
}
