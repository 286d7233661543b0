/*
 * Runs the console signing programs end to end in-process and checks the PDFs they leave behind.
 * Each test gets its own temporary working folder. The constructor lays out that folder, writes
 * two identical three-page invoices and the FilesInfo.txt pointer file, and imports the test
 * certificate; Dispose moves back out and deletes the folder. Run feeds a program's Main scripted
 * console lines and captures what it prints. AssertSigned reopens a result to verify each
 * signature and the page it sits on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

// The programs share the working folder, the console and the certificate store.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DigitalSignConsole.Tests
{
    public class ProgramsTests : IDisposable
    {
        /// <summary>
        /// These paths are relative on Unix, where "E:" is an ordinary folder name, so once the
        /// constructor changes directory they point into the test's temp folder.
        /// </summary>
        const string Invoice = "E:/DigitalSignature/invoice/0900000120.pdf";
        const string Signed = "E:/DigitalSignature/Signinvoice/0900000120.pdf";
        const string SecondInvoice = "E:/DigitalSignature/invoice/0900000121.pdf";
        const string SecondSigned = "E:/DigitalSignature/Signinvoice/0900000121.pdf";
        static readonly string Pfx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "local.pfx");

        /// <summary>
        /// Field initialisers run before the constructor body, so this holds the directory from
        /// before the switch into the temp folder.
        /// </summary>
        readonly string previousFolder = Directory.GetCurrentDirectory();
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        // A fresh working folder with the E: layout, the key file and two 3-page invoices.
        public ProgramsTests()
        {
            Directory.CreateDirectory(Path.Combine(folder, "E:/QRCodeImages"));
            Directory.CreateDirectory(Path.Combine(folder, "E:/DigitalSignature/invoice"));
            Directory.CreateDirectory(Path.Combine(folder, "E:/DigitalSignature/Signinvoice"));
            // This must come before every relative path below, or the files would be written
            // outside the temp folder.
            Directory.SetCurrentDirectory(folder);
            File.Copy(Pfx, "E:/DigitalSignature/local.pfx");
            var document = new Document();
            PdfWriter.GetInstance(document, new FileStream(Invoice, FileMode.Create));
            document.Open();
            // iText ignores NewPage on a still-empty page, so the loop yields exactly three pages
            // with one line each.
            for (int page = 1; page <= 3; page++)
            {
                document.NewPage();
                document.Add(new Paragraph("Invoice page " + page));
            }
            // Closing finishes the file before it is copied as the second invoice.
            document.Close();
            File.Copy(Invoice, SecondInvoice);
            // Each path sits between its label and a "$", the markers the getBetween test uses;
            // only the first invoice is named here.
            File.WriteAllText("E:/QRCodeImages/FilesInfo.txt", "OldFilePath:" + Invoice + "$\nNewFilePath:" + Signed + "$\n");
            // The certificate is re-added for every test because one test removes it from the
            // store.
            AddToStore();
        }

        public void Dispose()
        {
            // Leave the folder before deleting it, since it is still the current directory.
            Directory.SetCurrentDirectory(previousFolder);
            Directory.Delete(folder, true);
        }

        // Puts the test certificate, with its private key, into Mono's CurrentUser My store.
        static void AddToStore()
        {
            using (Process certmgr = Process.Start(new ProcessStartInfo("certmgr", "-add -c -p <pfx-password> My \"" + Pfx + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Draining the redirected output before waiting keeps certmgr from blocking on a
                // full pipe.
                certmgr.StandardOutput.ReadToEnd();
                certmgr.WaitForExit();
            }
        }

        // Runs the program's own Main with the given console input and returns what it printed.
        static string Run(string program, string input)
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            // Input such as "1\n" answers the certificate picker; an empty string makes ReadLine
            // return null, which the console picker treats as no choice.
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            try
            {
                // Main may be private, hence NonPublic; an exception from it arrives wrapped in
                // TargetInvocationException, and the finally block still restores the real console
                // output.
                Assembly.Load("DigitalSignConsole").GetType("DigitalSignConsole." + program)
                    .GetMethod("Main", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    .Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        // Checks that the file holds one valid signature per listed page, in that order, and
        // returns the signatures' field names.
        static string[] AssertSigned(string path, params int[] pages)
        {
            var reader = new PdfReader(path);
            var fields = reader.AcroFields;
            var names = fields.GetSignatureNames().ToArray();
            Assert.Equal(pages.Length, names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                // Verify checks the signed bytes against the signature; the field name is the
                // message shown on failure.
                Assert.True(fields.VerifySignature(names[i]).Verify(), names[i]);
                // The first value of a field's positions is its page number; for example, pages 1,
                // 2, 3 require the first signature on page 1 and the third on page 3.
                Assert.Equal(pages[i], (int)fields.GetFieldPositions(names[i])[0]);
            }
            reader.Close();
            return names;
        }

        [Fact]
        public void ProgramSignsEveryPageWithCades()
        {
            Run("Program", "1\n");

            string[] names = AssertSigned(Signed, 1, 2, 3);
            var reader = new PdfReader(Signed);
            // Each signature dictionary must carry the ETSI.CAdES.detached subfilter.
            Assert.All(names, name => Assert.Equal(PdfName.EtsiCadesDetached, reader.AcroFields.GetSignatureDictionary(name).Get(PdfName.Subfilter)));
            reader.Close();
        }

        [Fact]
        public void CertSelectSignsBothOutputs()
        {
            Run("CertSelect", "");

            AssertSigned("E:/DigitalSignature/Signinvoice/0900000120sign.pdf", 1);
            Assert.Equal(new[] { "Lornemex-Vendor" }, AssertSigned("E:/DigitalSignature/Signinvoice/123.pdf", 1));
        }

        [Fact]
        public void DigitalWithoutPasswordSignsEveryPageWithTheNamedCertificateAndDeletesTheSource()
        {
            Run("DigitalWithoutPassword", "");

            // Both invoices are signed although FilesInfo.txt names only one, and each output
            // keeps its source file's name.
            AssertSigned(Signed, 1, 2, 3);
            AssertSigned(SecondSigned, 1, 2, 3);
            Assert.False(File.Exists(Invoice));
            Assert.False(File.Exists(SecondInvoice));
            // A second run finds the folder empty and has nothing to sign.
            Run("DigitalWithoutPassword", "");
        }

        [Fact]
        public void SignPDFUsingPFXSignsEveryPageAndDeletesTheSource()
        {
            Run("SignPDFUsingPFX", "");

            AssertSigned(Signed, 1, 2, 3);
            AssertSigned(SecondSigned, 1, 2, 3);
            Assert.False(File.Exists(Invoice));
            Assert.False(File.Exists(SecondInvoice));
        }

        [Fact]
        public void TestingDigitalSignSignsEveryPageWithThePickedCertificateAndDeletesTheSource()
        {
            Run("TestingDigitalSign", "1\n");

            AssertSigned(Signed, 1, 2, 3);
            AssertSigned(SecondSigned, 1, 2, 3);
            Assert.False(File.Exists(Invoice));
            Assert.False(File.Exists(SecondInvoice));
        }

        [Fact]
        public void ProgramReportsACancelledPickerAndWritesNothing()
        {
            // An empty line cancels the picker, so Program prints its error and writes no signed
            // file.
            string output = Run("Program", "\n");

            Assert.Contains("Error occured while signing the document", output);
            Assert.False(File.Exists(Signed));
        }

        [Fact]
        public void DigitalWithoutPasswordReportsAMissingCertificateAndKeepsTheSource()
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // This removes the test certificate so the program cannot find it; the constructor
            // restores it for the next test.
            store.Remove(new X509Certificate2(Pfx, "<pfx-password>"));
            store.Close();

            string output = Run("DigitalWithoutPassword", "\n");

            // The error comes after the paths, before any page is signed.
            Assert.DoesNotContain("Signing file...", output);
            Assert.False(output.TrimEnd().EndsWith(Signed));
            Assert.Empty(Directory.GetFiles("E:/DigitalSignature/Signinvoice"));
            Assert.True(File.Exists(Invoice));
        }

        [Fact]
        public void ProgramsWithTheKeyFileSignNothingWithoutIt()
        {
            File.Delete("E:/DigitalSignature/local.pfx");

            Run("SignPDFUsingPFX", "");
            // Both key-file programs run without local.pfx, but only CertSelect's output is
            // checked for the missing file's name.
            string output = Run("CertSelect", "");

            Assert.Contains("local.pfx", output);
            Assert.Empty(Directory.GetFiles("E:/DigitalSignature/Signinvoice"));
            Assert.True(File.Exists(Invoice));
        }

        [Fact]
        public void GetBetweenReturnsEmptyWhenAMarkerIsMissing()
        {
            MethodInfo getBetween = Assembly.Load("DigitalSignConsole").GetType("DigitalSignConsole.Program").GetMethod("getBetween");

            // The first case has the start marker but no "$" after it, and the second has "$" but
            // no start marker; each gives an empty string.
            Assert.Equal("", getBetween.Invoke(null, new object[] { "OldFilePath:E:/a.pdf", "OldFilePath:", "$" }));
            Assert.Equal("", getBetween.Invoke(null, new object[] { "E:/a.pdf$", "OldFilePath:", "$" }));
        }
    }
}
