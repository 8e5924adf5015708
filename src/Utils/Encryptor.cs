/*
 * Builds and encrypts text tokens and hashes strings. createTicket joins ticket fields into one
 * semicolon-separated string and passes it to Encryptor.Aes256Encrypt. That method derives an AES
 * key and IV from the passphrase, salt and iteration count held in Shared, encrypts the UTF-8
 * bytes, and returns Base64, URL-encoded when asked. The hash helpers hash UTF-8 text and print
 * the digest as uppercase hex through byteArrayToString. The key and IV are derived again from the
 * same static fields on every call, so equal input gives equal output for as long as those fields
 * are unchanged.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace RenleVia.V5.Utils
{
    public static class Shared
    {
        /// <summary>
        /// Passphrase and salt for the key derivation in Aes256Encrypt; because they are public and
        /// static, changing either alters every later encryption in the process.
        /// </summary>
        public static string SALT = "YOUR_SALT_HERE";
        public static string AESKEY = "YOUR_AES_KEY_HERE";
        public static int ITERATION = 1000;
        /// <summary>
        /// Byte counts read from the derived stream: 32 selects AES-256, and 16 matches the AES
        /// block size, which the IV length must equal.
        /// </summary>
        public static int PSEUDOKEY = 32;
        public static int PSEUDOIV = 16;

        /// <summary>
        /// Each byte becomes two uppercase hex digits, so {0x0A, 0xFF} gives "0AFF" and a 20-byte
        /// SHA-1 digest gives 40 characters.
        /// </summary>
        public static string byteArrayToString(byte[] inputArray)
        {
            StringBuilder output = new StringBuilder("");
            for (int i = 0; i < inputArray.Length; i++)
            {
                output.Append(inputArray[i].ToString("X2"));
            }
            return output.ToString();
        }

        public static string EncodeTo64(string toEncode)
        {
            byte[] toEncodeAsBytes = System.Text.Encoding.UTF8.GetBytes(toEncode);
            return System.Convert.ToBase64String(toEncodeAsBytes);
        }

        /// <summary>
        /// Reverses EncodeTo64 ("hi" ↔ "aGk="); input that is not valid Base64 makes
        /// Convert.FromBase64String throw FormatException.
        /// </summary>
        public static string DecodeFrom64(string encodedData)
        {
            byte[] encodedDataAsBytes = System.Convert.FromBase64String(encodedData);
            return System.Text.Encoding.UTF8.GetString(encodedDataAsBytes, 0, encodedDataAsBytes.Length);
        }

        /// <summary>
        /// These only percent-encode and decode and do no Base64 work; UrlEncode turns the Base64
        /// characters '+', '/' and '=' into "%2b", "%2f" and "%3d".
        /// </summary>
        public static string DecodeFrom64URL(string encodedData)
        {
            return System.Web.HttpUtility.UrlDecode(encodedData);
        }

        public static string EncodeTo64URL(string toEncode)
        {
            return System.Web.HttpUtility.UrlEncode(toEncode);
        }

        public static string createTicket
            (
            bool urlSafe,
            string guid,
            string repository,
            string repositoryPort,
            DateTime validFrom,
            DateTime validTo,
            int validCount,
            string ticketType,
            string objectId,
            string aclId,
            string formName,
            string version,
            string objectName,
            bool SSLEnable
            )
        {
            // The order of the thirteen fields fixes the token layout; both dates are written to
            // the second on a 24-hour clock, and SSLEnable becomes "T" or "F".
            String rawToken = String.Format("{0};{1};{2};{3};{4};{5};{6};{7};{8};{9};{10};{11};{12}",
                                              guid, repository, repositoryPort, validFrom.ToString("yyyy-MM-dd HH:mm:ss"), validTo.ToString("yyyy-MM-dd HH:mm:ss"), validCount, ticketType, objectId,
                                              aclId, formName, version, objectName, SSLEnable ? "T" : "F");

            return Encryptor.Aes256Encrypt(rawToken, urlSafe);
        }
    }

    public class Encryptor
    {
        /// <summary>
        /// Hashes rather than encrypts: returns the SHA-1 digest of the UTF-8 bytes as 40 uppercase
        /// hex characters.
        /// </summary>
        public static string sha1encrypt(string phrase)
        {
            UTF8Encoding encoder = new UTF8Encoding();
            SHA1Managed sha1hasher = new SHA1Managed();
            byte[] hashedDataBytes = sha1hasher.ComputeHash(encoder.GetBytes(phrase));
            return Shared.byteArrayToString(hashedDataBytes);
        }
        /// <summary>
        /// Same as sha1encrypt but with SHA-256, so the result is 64 hex characters.
        /// </summary>
        public static string sha256encrypt(string phrase)
        {
            UTF8Encoding encoder = new UTF8Encoding();
            SHA256Managed sha256hasher = new SHA256Managed();
            byte[] hashedDataBytes = sha256hasher.ComputeHash(encoder.GetBytes(phrase));
            return Shared.byteArrayToString(hashedDataBytes);
        }

        /// <summary>
        /// AesManaged defaults to CBC with PKCS7 padding, so the ciphertext is rounded up to the
        /// next 16-byte block: 5 input bytes give 16 bytes (24 Base64 characters), and 16 input
        /// bytes give 32.
        /// </summary>
        public static string Aes256Encrypt(string dataToEncrypt, bool urlSafe)
        {
            AesManaged aes = null;
            MemoryStream memoryStream = null;
            CryptoStream cryptoStream = null;
            try
            {

                // Rfc2898DeriveBytes returns bytes from one continuing stream, so the key must be
                // read before the IV; reading them in the other order changes both.
                Rfc2898DeriveBytes cryptKey = new System.Security.Cryptography.Rfc2898DeriveBytes(Shared.AESKEY, Encoding.UTF8.GetBytes(Shared.SALT), Shared.ITERATION);

                aes = new AesManaged();
                aes.Key = cryptKey.GetBytes(Shared.PSEUDOKEY);//256/8
                aes.IV = cryptKey.GetBytes(Shared.PSEUDOIV);//128/8

                memoryStream = new MemoryStream();
                cryptoStream = new CryptoStream(memoryStream, aes.CreateEncryptor(), CryptoStreamMode.Write);

                byte[] clearBytes = Encoding.UTF8.GetBytes(dataToEncrypt);
                cryptoStream.Write(clearBytes, 0, clearBytes.Length);
                // Writes the padded last block; it must come before memoryStream.ToArray, or the
                // final block is missing from the result.
                cryptoStream.FlushFinalBlock();

                string result = System.Convert.ToBase64String(memoryStream.ToArray());

                return urlSafe ? Shared.EncodeTo64URL(result) : result;

            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a plain Exception whose message is the prefix
                // followed directly by the original message; the original exception is not
                // attached as the inner exception.
                throw new Exception("Enc. Error Occur" + ex.Message);
            }
            finally
            {
                // Runs on success and on failure, and closes the streams in the reverse of the
                // order they were created.
                if (cryptoStream != null)
                {
                    cryptoStream.Close();
                }
                if (memoryStream != null)
                {
                    memoryStream.Close();
                }
                if (aes != null)
                {
                    aes.Clear();
                }
            }
        }
    }
}
