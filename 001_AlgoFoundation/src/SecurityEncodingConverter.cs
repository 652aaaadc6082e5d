using System; 
using System.Security.Cryptography; 
using System.Text; 
using System.Text.RegularExpressions; 

namespace AlgoFoundation
{
    /// <summary>
    /// Converts SEC1, PKCS1, and PEM-encoded keys into PKCS#8 format.
    /// </summary>
    public static class SecurityEncodingConverter
    {
        /// <summary>
        /// Converts SEC1 ECPrivateKey DER bytes to PKCS#8 PrivateKeyInfo DER bytes.
        /// </summary>
        public static byte[] Sec1ToPkcs8(byte[] sec1Der)
        {
            int bytesRead;
            using (ECDsa ecdsa = ECDsa.Create())
            {
                // The byte count read is not checked, so trailing bytes after the key go
                // unnoticed. Malformed input throws CryptographicException.
                ecdsa.ImportECPrivateKey(sec1Der, out bytesRead);
                return ecdsa.ExportPkcs8PrivateKey();
            }
        }

        /// <summary>
        /// Converts PKCS#1 RSAPrivateKey DER bytes to PKCS#8 PrivateKeyInfo DER bytes.
        /// </summary>
        public static byte[] Pkcs1ToPkcs8(byte[] pkcs1Der)
        {
            using (RSA rsa = RSA.Create())
            {
                int bytesRead;
                rsa.ImportRSAPrivateKey(pkcs1Der, out bytesRead);
                return rsa.ExportPkcs8PrivateKey();
            }
        }

        /// <summary>
        /// Converts a PEM-encoded key (with headers/footers and base64 data) into DER bytes.
        /// </summary>
        public static byte[] PemToDer(string pem)
        {
            // The patterns are non-greedy, so each strips one dash-wrapped BEGIN or END label,
            // whatever key type it names.
            string base64 = Regex.Replace(pem, @"-+BEGIN.*?-+", string.Empty);
            base64 = Regex.Replace(base64, @"-+END.*?-+", string.Empty);
            // Only CR, LF and spaces are removed. Tabs or other characters left in the text make
            // FromBase64String throw FormatException.
            base64 = base64.Replace("\r", "").Replace("\n", "").Replace(" ", "");
            return System.Convert.FromBase64String(base64);
        }

        /// <summary>
        /// Converts DER bytes back into PEM format using Base64 encoding and inserting headers/footers.
        /// </summary>
        public static string DerToPem(byte[] derBytes, string pemType)
        {
            // An empty array still yields the BEGIN and END lines with no body between them.
            string base64 = System.Convert.ToBase64String(derBytes);
            StringBuilder pemBuilder = new StringBuilder();
            pemBuilder.AppendLine($"-----BEGIN {pemType}-----");
            // Insert line breaks every 64 characters per PEM convention
            for (int i = 0; i < base64.Length; i += 64)
            {
                // The last slice takes only what is left. For example, 100 base64 characters give
                // lines of 64 and 36.
                pemBuilder.AppendLine(base64.Substring(i, Math.Min(64, base64.Length - i)));
            }
            pemBuilder.AppendLine($"-----END {pemType}-----");
            return pemBuilder.ToString();
        }
    }
}
