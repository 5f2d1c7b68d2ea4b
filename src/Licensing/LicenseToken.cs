using System;
using System.Security.Cryptography;
using System.Text;

namespace TorveFen.Licensing
{
    /// <summary>
    /// Sign/verify a <see cref="LicensePayload"/> with RSA + SHA-256, and
    /// read RSA keys from their XML form.
    /// </summary>
    public static class LicenseToken
    {
        /// <summary>
        /// Sign <paramref name="payload"/> using the supplied RSA private key.
        /// The token is Base64(payload) + "." + Base64(signature).
        /// </summary>
        public static string Sign(LicensePayload payload, RSAParameters privateKey)
        {
            // These UTF-8 bytes are both what gets signed and what is embedded in the token, so
            // Verify checks the very bytes it later parses.
            byte[] payloadBytes = Encoding.UTF8.GetBytes(payload.Serialize());
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(privateKey);
                // PKCS#1 v1.5 signature over a SHA-256 hash of the payload bytes.
                byte[] sig = rsa.SignData(payloadBytes, CryptoConfig.MapNameToOID("SHA256"));
                return Convert.ToBase64String(payloadBytes) + "." + Convert.ToBase64String(sig);
            }
        }

        /// <summary>
        /// Verify a signed token and parse its payload.  Returns null and sets
        /// <paramref name="error"/> ("signature mismatch" / "malformed..." /
        /// "malformed payload: ...") when the token is rejected.
        /// </summary>
        public static LicensePayload Verify(string tokenText, RSAParameters publicKey, out string error)
        {
            error = null;
            if (tokenText == null) { error = "malformed: empty token"; return null; }
            tokenText = tokenText.Trim();
            int dot = tokenText.IndexOf('.');
            // Requires a non-empty part on each side of the first '.'; for example "abc." and
            // ".abc" are both rejected here.
            if (dot <= 0 || dot >= tokenText.Length - 1) { error = "malformed: missing '.' separator"; return null; }

            byte[] payloadBytes;
            byte[] sig;
            try
            {
                payloadBytes = Convert.FromBase64String(tokenText.Substring(0, dot));
                sig = Convert.FromBase64String(tokenText.Substring(dot + 1));
            }
            catch (FormatException)
            {
                error = "malformed: not base64";
                return null;
            }

            // The signature is checked before the payload is decoded or parsed, so content that
            // fails the check is never interpreted.
            bool ok;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(publicKey);
                ok = rsa.VerifyData(payloadBytes, CryptoConfig.MapNameToOID("SHA256"), sig);
            }
            if (!ok) { error = "signature mismatch"; return null; }

            string payloadText = Encoding.UTF8.GetString(payloadBytes);
            string parseError;
            LicensePayload payload = LicensePayload.Parse(payloadText, out parseError);
            if (payload == null) { error = "malformed payload: " + parseError; return null; }
            return payload;
        }

        /// <summary>Read an RSA key from its XML form; throws CryptographicException on bad XML.</summary>
        public static RSAParameters KeyFromXml(string xml, bool includePrivate)
        {
            // The provider is used only to convert between XML and RSAParameters and is disposed
            // once the parameters are exported.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(xml);
                // With includePrivate true, this throws if the XML holds only the public key.
                return rsa.ExportParameters(includePrivate);
            }
        }
    }
}
