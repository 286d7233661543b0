// Stand-in for iText's PrivateKeySignature, which iTextSharp.LGPLv2.Core does not have: an
// IExternalSignature that signs with a BouncyCastle RSA private key through SignerUtilities.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace iTextSharp.text.pdf.security
{
    public class PrivateKeySignature : IExternalSignature
    {
        private readonly AsymmetricKeyParameter privateKey;
        private readonly string hashAlgorithm;
        private readonly string encryptionAlgorithm;

        public PrivateKeySignature(AsymmetricKeyParameter privateKey, string hashAlgorithm)
        {
            this.privateKey = privateKey;
            this.hashAlgorithm = DigestAlgorithms.GetDigest(DigestAlgorithms.GetAllowedDigests(hashAlgorithm));
            // Always RSA in this stub, whatever the key; iText picks RSA, DSA or ECDSA from the
            // key's type and throws for any other key.
            encryptionAlgorithm = "RSA";
        }

        public string GetHashAlgorithm()
        {
            return hashAlgorithm;
        }

        public string GetEncryptionAlgorithm()
        {
            return encryptionAlgorithm;
        }

        public byte[] Sign(byte[] message)
        {
            ISigner signer = SignerUtilities.GetSigner(hashAlgorithm + "with" + encryptionAlgorithm);
            signer.Init(true, privateKey);
            signer.BlockUpdate(message, 0, message.Length);
            return signer.GenerateSignature();
        }
    }
}
