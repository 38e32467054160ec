using System;
using System.Security.Cryptography;
using System.Text;

namespace CalteVan.WebSetup
{
    /// <summary>
    /// The public half of the release signing key. Exponent and modulus are stored
    /// here as base64 strings.
    /// </summary>
    internal static class ReleaseKey
    {
        /// <summary>The 2048-bit modulus, base64.</summary>
        public const string Modulus
            = "5NZ990J7wofi4RjHX//ctZch5FmDAZ6ppdKJffcJPjlFE8XTf77FTgk3puUj0UHVGoGJeQukC95VwBNhZATUsiqCykl/" +
              "mI14csX/X5uFaJRIkYbPPUZWWQA3768ZLyOTr+xci4IMQVGU6HRvGefYBn9CMlrMin4Wo6EaKuRSUotW+fJgYnfO" +
              "9DITKBkYhlwdwprPcKAfAdnTkiibNvgDl2jpTed9FfGb5Xd4bnnW11kI8PfDxpuShRLT150bVJBx8rEFS0tCrVDa" +
              "5vWNBauCnvXZMFnb7GMsxFYnPZuA937LQnvyjdjXMNJQ/qMPDB/LyE0pDa6W1jeGuLR0HU1tJ3LTgRf6X+b2Y7CF" +
              "wnKEEZvqzfKsuMig7uiJoiEsTnnyIsnS4cTOwCy+/TjkLu6eWzZHGaufPgKQL5FW2PGuF49YWQ6P6Cktdbh0il6O" +
              "9AU6VtRRE3nImPl/A7JxfiFhuax0rryJ+tEO6FZi9D29cRW00397fv2/xUR8THnyQpEV";

        /// <summary>The exponent, base64.</summary>
        public const string Exponent = "AQAB";

        /// <summary>The release key, ready to import.</summary>
        public static RSAParameters Release => new RSAParameters
        {
            Modulus = Convert.FromBase64String(Modulus),
            Exponent = Convert.FromBase64String(Exponent),
        };

        /// <summary>What the active build verifies against. Changed only by /testkey.</summary>
        public static RSAParameters Current = Release;

        /// <summary>True when the signature covers the text, under the key.</summary>
        public static bool Verify(string text, string signature, RSAParameters key)
        {
            if (string.IsNullOrEmpty(signature)) return false;
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(key);
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(text), Convert.FromBase64String(signature),
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (FormatException) { return false; }
            catch (System.Security.Cryptography.CryptographicException) { return false; }
        }

        public static string Hex(byte[] hash)
        {
            var s = new StringBuilder(hash.Length * 2);
            foreach (var b in hash) s.Append(b.ToString("x2"));
            return s.ToString();
        }
    }
}
