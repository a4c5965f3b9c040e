using System.Security.Cryptography;
using System.Text;
using ducapi.Update;
using Xunit;

namespace DUC.Tests
{
    public class ManifestVerifierTests
    {
        [Fact]
        public void SignatureVerifiesWithItsKeyAndFailsOnceAByteChanges()
        {
            byte[] manifest = Encoding.UTF8.GetBytes("{\"version\":\"4.2.0\"}");
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
            {
                byte[] signature = rsa.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                string publicKey = rsa.ToXmlString(false);
                Assert.True(ManifestVerifier.VerifySignature(manifest, signature, publicKey));
                // Flipping the low bit of a single byte must be enough to fail the check.
                manifest[3] ^= 1;
                Assert.False(ManifestVerifier.VerifySignature(manifest, signature, publicKey));
            }
        }

        [Fact]
        public void CompareVersionsRanksReleaseAbovePrereleaseAndNumbersNumerically()
        {
            // A leading "v" is ignored, a release outranks its prerelease, and parts compare as
            // numbers: 10 beats 9, and beta.10 beats beta.2.
            Assert.Equal(1, ManifestVerifier.CompareVersions("v4.1.0", "4.1.0-beta.2"));
            Assert.Equal(1, ManifestVerifier.CompareVersions("4.10", "4.9"));
            Assert.Equal(-1, ManifestVerifier.CompareVersions("4.1.0-beta.2", "4.1.0-beta.10"));
        }
    }
}
