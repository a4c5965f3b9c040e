/*
 * Checks an update manifest's RSA signature and only then parses its JSON into an UpdateManifest.
 * The signature covers the exact manifest bytes, so VerifyAndParse parses those same bytes after
 * VerifySignature succeeds, and returns null on either failure. GetDownloadPageUrl filters the
 * manifest's link and falls back to the built-in page. Sha256Hex and Sha256HexFile return
 * lowercase hex digests, and CompareVersions orders dotted versions with prerelease tags.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using ClientSupport;

namespace ducapi.Update
{
    public static class ManifestVerifier
    {
        public const string DefaultDownloadPageUrl = "https://evbevan.me/download";

        // Only an absolute https address on the default port without user info is accepted.
        public static string GetDownloadPageUrl(UpdateManifest manifest)
        {
            Uri uri;
            // An https address with an explicit port such as 8443 fails IsDefaultPort, and a plain
            // http one fails the scheme test, so both yield the default. A null manifest does too.
            // An accepted address comes back normalized as AbsoluteUri.
            if (manifest != null
                && Uri.TryCreate(manifest.DownloadPageUrl, UriKind.Absolute, out uri)
                && uri.Scheme == Uri.UriSchemeHttps
                && uri.IsDefaultPort
                && string.IsNullOrEmpty(uri.UserInfo))
            {
                return uri.AbsoluteUri;
            }
            return DefaultDownloadPageUrl;
        }

        public static bool VerifySignature(byte[] manifestBytes, byte[] signatureBytes)
        {
            // Uses the built-in public key from RsaKeyHolder.
            return VerifySignature(manifestBytes, signatureBytes, RsaKeyHolder.RsaPublicKeyXml);
        }

        public static bool VerifySignature(byte[] manifestBytes, byte[] signatureBytes, string publicKeyXml)
        {
            // Null or empty inputs are rejected before any crypto work.
            if (manifestBytes == null || manifestBytes.Length == 0 || signatureBytes == null || signatureBytes.Length == 0)
                return false;

            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    // Malformed key XML or any exception thrown during verification lands in the
                    // catch and counts as not verified.
                    rsa.FromXmlString(publicKeyXml);
                    // RSA with PKCS#1 v1.5 padding over a SHA-256 hash of the whole byte array.
                    return rsa.VerifyData(manifestBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Throws on null input or on JSON that does not fit the contract. It does not check the
        /// signature.
        /// </summary>
        public static UpdateManifest Parse(byte[] manifestBytes)
        {
            using (MemoryStream stream = new MemoryStream(manifestBytes))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(UpdateManifest));
                return (UpdateManifest)serializer.ReadObject(stream);
            }
        }

        public static UpdateManifest VerifyAndParse(byte[] manifestBytes, byte[] signatureBytes)
        {
            // Parsing is skipped entirely when the signature fails.
            if (!VerifySignature(manifestBytes, signatureBytes))
                return null;

            try
            {
                return Parse(manifestBytes);
            }
            catch
            {
                // Null therefore means either an unverified or an unreadable manifest.
                return null;
            }
        }

        public static string Sha256Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // The digest is 32 bytes, so the result is 64 lowercase hex characters.
                return ToHex(sha.ComputeHash(data));
            }
        }

        public static string Sha256HexFile(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                // Reads the file as a stream rather than loading it whole, and throws if the file
                // cannot be opened.
                return ToHex(sha.ComputeHash(stream));
            }
        }

        static string ToHex(byte[] bytes)
        {
            StringBuilder hex = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                hex.Append(b.ToString("x2"));
            return hex.ToString();
        }

        // Compares dotted versions with an optional "v" prefix and "-prerelease" suffix;
        // a release sorts above any of its prereleases.
        public static int CompareVersions(string a, string b)
        {
            // Exact equality, including both null, returns 0 at once. A null or empty version
            // sorts below any non-empty one, and null equals empty.
            if (a == b)
                return 0;
            if (string.IsNullOrEmpty(a))
                return string.IsNullOrEmpty(b) ? 0 : -1;
            if (string.IsNullOrEmpty(b))
                return 1;

            int[] numbersA;
            string preA;
            SplitVersion(a, out numbersA, out preA);
            int[] numbersB;
            string preB;
            SplitVersion(b, out numbersB, out preB);

            // Missing parts count as 0, so 'v1.2' equals '1.2.0'. '1.10' is above '1.9' because
            // parts compare as numbers.
            int count = Math.Max(numbersA.Length, numbersB.Length);
            for (int i = 0; i < count; i++)
            {
                int partA = i < numbersA.Length ? numbersA[i] : 0;
                int partB = i < numbersB.Length ? numbersB[i] : 0;
                if (partA != partB)
                    return partA < partB ? -1 : 1;
            }

            bool hasPreA = !string.IsNullOrEmpty(preA);
            bool hasPreB = !string.IsNullOrEmpty(preB);
            // With equal numbers, a plain release beats a prerelease: '1.2.0' > '1.2.0-beta'.
            if (!hasPreA && !hasPreB)
                return 0;
            if (!hasPreA)
                return 1;
            if (!hasPreB)
                return -1;
            return ComparePrerelease(preA, preB);
        }

        static void SplitVersion(string version, out int[] numbers, out string prerelease)
        {
            version = version.Trim();
            // Only a lowercase 'v' is stripped, after surrounding whitespace is trimmed.
            if (version.StartsWith("v"))
                version = version.Substring(1);

            // Everything after the first '-' is the prerelease tag, further dashes included.
            // '1.0-' leaves an empty tag and counts as a release.
            int dash = version.IndexOf('-');
            string core = dash < 0 ? version : version.Substring(0, dash);
            prerelease = dash < 0 ? "" : version.Substring(dash + 1);

            string[] parts = core.Split('.');
            numbers = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                int.TryParse(parts[i], out numbers[i]);
        }

        static int ComparePrerelease(string a, string b)
        {
            string[] partsA = a.Split('.');
            string[] partsB = b.Split('.');
            int count = Math.Max(partsA.Length, partsB.Length);
            for (int i = 0; i < count; i++)
            {
                // With equal leading identifiers, fewer identifiers sort lower: 'alpha' <
                // 'alpha.1'.
                if (i >= partsA.Length)
                    return -1;
                if (i >= partsB.Length)
                    return 1;

                string partA = partsA[i];
                string partB = partsB[i];
                int numberA;
                bool isNumberA = int.TryParse(partA, out numberA);
                int numberB;
                bool isNumberB = int.TryParse(partB, out numberB);

                // Numeric identifiers compare by value, so 'beta.2' < 'beta.11'. A number too
                // large for int fails TryParse and is treated as text.
                if (isNumberA && isNumberB)
                {
                    if (numberA != numberB)
                        return numberA < numberB ? -1 : 1;
                }
                else if (isNumberA != isNumberB)
                {
                    // a numeric identifier sorts below a text one
                    return isNumberA ? -1 : 1;
                }
                else
                {
                    // Ordinal comparison is case-sensitive, so uppercase sorts before lowercase:
                    // 'RC' < 'beta'.
                    int order = string.CompareOrdinal(partA, partB);
                    if (order != 0)
                        return order < 0 ? -1 : 1;
                }
            }
            return 0;
        }
    }
}
