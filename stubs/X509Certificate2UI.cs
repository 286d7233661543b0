// Stand-in for the Windows certificate picker (X509Certificate2UI in System.Security), which Mono
// does not implement: lists the certificates on the console and reads the chosen number.
// Compiled only when not building on Windows.
using System;
using System.Security.Cryptography.X509Certificates;

namespace DigitalSignConsole
{
    static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            Console.WriteLine(title);
            for (int i = 0; i < certificates.Count; i++)
            {
                Console.WriteLine((i + 1) + ". " + certificates[i].Subject);
            }
            // Empty or wrong input returns an empty collection, as Cancel does.
            X509Certificate2Collection selected = new X509Certificate2Collection();
            int choice;
            if (int.TryParse(Console.ReadLine(), out choice) && choice >= 1 && choice <= certificates.Count)
            {
                selected.Add(certificates[choice - 1]);
            }
            return selected;
        }
    }
}
