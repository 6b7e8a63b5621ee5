using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace EvdeRio {
    /// <summary>
    /// Owner-signed files and the launcher's web requests. A signed file has beside it
    /// "&lt;file&gt;.sig": the Base64 RSA PKCS#1 v1.5 SHA-256 signature of its exact bytes, as text.
    /// </summary>
    internal static class LauncherSecurity {
        private const string OwnerPublicKey = "<RSAKeyValue><Modulus>t3aOI2tpY72kyr3pPGj+UwR7byfQaT2gYVRDTcYHcreGRwu0AKjc0/9seqLgYOPNWjdr7VF+AEZJ/B7iwCNkI58nmQqX2wIBLNYQyRsbQxu8XNMcC6CFOp8wxznI5Fa+k5dSpoR9Sg2euDIXQXS9S5RNdQ2ygyDNldq1AxBSTlmwRQcb8XmQfQQPHK/TATB5KPTxie417uqkTYiW+wRsxezotE7urQ+2x4Z+eKBwnVX2KMLlVP1cmRXkD/kgm+WilbFrXx/selcce3RgAS+DY+WqjthqLfHMHvyJTRKTguHJNKZpEG/2YHjT9iX2q+GQekbSwZnrC21n9qf4gUPuCQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        private const string UserAgent = "BeldeDex/2.0.141";

        internal static JavaScriptSerializer Serializer() {
            // Manifests list every client file, so the default 2 MB JSON limit is lifted.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        /// <summary>
        /// Only absolute https addresses on the two update hosts are trusted.
        /// </summary>
        internal static bool TrustedHttpsUrl(string url) {
            Uri value;
            return Uri.TryCreate(url, UriKind.Absolute, out value) && value.Scheme == Uri.UriSchemeHttps
                && (string.Equals(value.Host, "updates.example", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(value.Host, "launcher-updates.example", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// On success signature holds the signature text; on failure it holds the reason.
        /// </summary>
        internal static bool TryReadSigned(string path, out byte[] data, out string signature) {
            data = null;
            try {
                if (!File.Exists(path) || !File.Exists(path + ".sig")) {
                    signature = "Нет файла или его подписи: " + Path.GetFileName(path);
                    return false;
                }
                byte[] body = File.ReadAllBytes(path);
                string text = File.ReadAllText(path + ".sig").Trim();
                if (!Verify(body, text)) {
                    signature = "Подпись не совпадает: " + Path.GetFileName(path);
                    return false;
                }
                data = body; signature = text;
                return true;
            } catch (Exception ex) {
                signature = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The signature is read from the same address with ".sig" added to its path, before the
        /// query. Never throws: a failure returns false with the reason in error.
        /// </summary>
        internal static bool TryDownloadSigned(string url, out byte[] data, out string signature, out string error, int timeoutMs) {
            data = null; signature = null;
            try {
                UriBuilder signatureUrl = new UriBuilder(url);
                signatureUrl.Path += ".sig";
                byte[] body = DownloadBytes(url, 64 * 1024 * 1024, null, timeoutMs);
                string text = Encoding.UTF8.GetString(DownloadBytes(signatureUrl.Uri.AbsoluteUri, 64 * 1024, null, timeoutMs)).Trim();
                if (!Verify(body, text)) {
                    error = "Подпись не совпадает: " + new Uri(url).AbsolutePath;
                    return false;
                }
                data = body; signature = text; error = null;
                return true;
            } catch (Exception ex) {
                error = ex.Message;
                return false;
            }
        }

        private static bool Verify(byte[] data, string signature) {
            byte[] value;
            try { value = Convert.FromBase64String(signature); } catch (FormatException) { return false; }
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
                rsa.FromXmlString(OwnerPublicKey);
                return rsa.VerifyData(data, "SHA256", value);
            }
        }

        /// <summary>
        /// An HTTP error surfaces as its WebException. A body past maxBytes is refused.
        /// </summary>
        internal static byte[] DownloadBytes(string url, int maxBytes, Action<int> percent, int timeoutMs) {
            HttpWebRequest request = CreateRequest(url, timeoutMs, NextDirectTransport());
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream input = response.GetResponseStream())
            using (MemoryStream output = new MemoryStream()) {
                if (response.ContentLength > maxBytes) throw new InvalidDataException("Ответ сервера слишком большой: " + response.ContentLength + " байт.");
                byte[] buffer = new byte[81920];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                    if (output.Length + read > maxBytes) throw new InvalidDataException("Ответ сервера больше " + maxBytes + " байт.");
                    output.Write(buffer, 0, read);
                    if (percent != null && response.ContentLength > 0) percent((int)(output.Length * 100 / response.ContentLength));
                }
                return output.ToArray();
            }
        }

        internal static HttpWebRequest CreateRequest(string url, int timeoutMs, IWebProxy transport) {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = timeoutMs;
            request.UserAgent = UserAgent;
            request.Proxy = transport;
            return request;
        }

        /// <summary>
        /// A proxy with no address: requests go straight to the host.
        /// </summary>
        internal static IWebProxy NextDirectTransport() {
            return new WebProxy();
        }
    }
}
