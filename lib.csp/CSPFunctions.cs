/*
 * Wraps RSACryptoServiceProvider and AES in string-in, string-out helpers that pass every key,
 * signature and ciphertext as base64 text. Keys creates a key pair. Its PrivateKey blob feeds Sign
 * and Decrypt, and its PublicKey blob feeds VerifySig and Encrypt. Each of those methods imports
 * the blob into a fresh provider and disposes it afterwards, so calls share no state.
 * EncryptStringWithTimeAndSign and DecryptTimeByString form a second pair that derive the same AES
 * key and IV from one fixed salt: the first stamps a string with the current time and signs it,
 * and the second recovers that time. Failures are rethrown as ApplicationException carrying only
 * the original message.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace lib.csp
{
    public class CSPFunctions
    {
        /// <summary>
        /// Returns both halves of one newly generated RSA key as CSP blobs. ExportCspBlob(false)
        /// holds only the public parameters, while ExportCspBlob(true) also includes the private
        /// ones. The key comes from a provider built with its default constructor, which is
        /// disposed in finally once both blobs are copied out as base64.
        /// </summary>
        public static CSPKeyPair Keys()
        {
            CspParameters cspParams = null;
            RSACryptoServiceProvider rsaProvider = null;
            CSPKeyPair result = new CSPKeyPair();

            try
            {
                cspParams = new CspParameters();

                cspParams.ProviderType = 1; // PROV_RSA_FULL
                cspParams.Flags = CspProviderFlags.UseArchivableKey;
                cspParams.KeyNumber = (int)KeyNumber.Exchange;

                // Create a new instance of
                // RSACryptoServiceProvider.
                rsaProvider = new RSACryptoServiceProvider();

                //Get Keys
                result.PublicKey = Convert.ToBase64String(rsaProvider.ExportCspBlob(false));
                result.PrivateKey = Convert.ToBase64String(rsaProvider.ExportCspBlob(true));

            }
            catch (Exception ex)
            {
                throw new ApplicationException("Exception Keys! More info: " + ex.Message);
            }
            finally
            {
                rsaProvider?.Dispose();
            }

            return result;

        }

        /// <summary>
        /// Hashes the UTF-8 bytes of a_data2bSigned with SHA-1 and signs the hash with the imported
        /// key, using PKCS#1 v1.5 padding as SignData does on this provider. The key must be a
        /// PrivateKey blob, since a public-only blob cannot sign. The base64 result is what
        /// VerifySig checks against the same text.
        /// </summary>
        public static string Sign(string a_privateKey, string a_data2bSigned)
        {
            CspParameters cspParams = null;
            RSACryptoServiceProvider rsaProvider = null;

            byte[] signedBytes = null;
            byte[] originalData = null;

            string result = string.Empty;

            try
            {
                cspParams = new CspParameters();

                cspParams.ProviderType = 1; // PROV_RSA_FULL 
                rsaProvider = new RSACryptoServiceProvider(cspParams);
                rsaProvider.ImportCspBlob(Convert.FromBase64String(a_privateKey));

                //sign data 
                originalData = Encoding.UTF8.GetBytes(a_data2bSigned);
                signedBytes = rsaProvider.SignData(originalData, new SHA1CryptoServiceProvider());

                result = Convert.ToBase64String(signedBytes);

            }
            catch (Exception ex)
            {
                throw new ApplicationException("Exception Sign! More info: " + ex.Message);
            }
            finally
            {
                rsaProvider?.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Returns false when the signature does not match the UTF-8 text under the public key, but
        /// malformed base64 or a bad key blob throws ApplicationException instead, so callers must
        /// handle both outcomes. The text must be byte-identical to what was signed, including case
        /// and whitespace.
        /// </summary>
        public static bool VerifySig(string a_publicKey, string a_msg, string a_signature)
        {
            CspParameters cspParams = null;
            RSACryptoServiceProvider rsaProvider = null;

            byte[] signature = null;
            bool result = false;

            try
            {
                cspParams = new CspParameters();

                cspParams.ProviderType = 1; // PROV_RSA_FULL

                rsaProvider = new RSACryptoServiceProvider(cspParams);
                rsaProvider.ImportCspBlob(Convert.FromBase64String(a_publicKey));

                signature = Convert.FromBase64String(a_signature);
                result = rsaProvider.VerifyData(Encoding.UTF8.GetBytes(a_msg), new SHA1CryptoServiceProvider(), signature);

            }
            catch (Exception ex)
            {
                throw new ApplicationException("Exception VerySign! More info: " + ex.Message);
            }
            finally
            {
                rsaProvider?.Dispose();
            }

            return result;
        }

        /// <summary>
        /// encrypt plaintext with public key
        /// </summary> 
        /// <param name="a_publicKey">public key</param>
        /// <param name="a_plaintext">plaintext</param> 
        public static string Encrypt(string a_publicKey, string a_plaintext)
        {
            CspParameters cspParams = null;
            RSACryptoServiceProvider rsaProvider = null;

            byte[] bytesPlaintext = null;
            byte[] bytesCiphertext = null;

            string result = string.Empty;

            try
            {
                cspParams = new CspParameters();

                cspParams.ProviderType = 1; //PROV_RSA_FULL 
                rsaProvider = new RSACryptoServiceProvider(cspParams);
                // The blob may be public-only. Encrypt with false below uses PKCS#1 v1.5 padding,
                // which limits the UTF-8 plaintext to the modulus size minus 11 bytes, for example
                // 117 bytes for a 1024-bit key. Longer input throws and surfaces as
                // ApplicationException.
                rsaProvider.ImportCspBlob(Convert.FromBase64String(a_publicKey));

                //read plaintext, encrypt it to ciphertext
                bytesPlaintext = Encoding.UTF8.GetBytes(a_plaintext);

                //encrypt
                bytesCiphertext = rsaProvider.Encrypt(bytesPlaintext, false);

                // Return the ciphertext as base64.
                result = Convert.ToBase64String(bytesCiphertext);

            }
            catch (Exception ex)
            {
                throw new ApplicationException("Exception Encrypt! More info: " + ex.Message);
            }
            finally
            {
                rsaProvider?.Dispose();
            }

            return result;

        }

        /// <summary>
        /// decrypt ciphertext with private key
        /// </summary> 
        /// <param name="a_privateKey">private key</param>
        /// <param name="a_ciphertext">ciphertext</param> 
        public static string Decrypt(string a_privateKey, string a_ciphertext)
        {
            CspParameters cspParams = null;
            RSACryptoServiceProvider rsaProvider = null;

            byte[] bytesCipherText = null;
            byte[] bytesPlainTextData = null;

            string result = string.Empty;

            try
            {
                cspParams = new CspParameters();

                cspParams.ProviderType = 1; // PROV_RSA_FULL 
                rsaProvider = new RSACryptoServiceProvider(cspParams);
                rsaProvider.ImportCspBlob(Convert.FromBase64String(a_privateKey));
                bytesCipherText = Convert.FromBase64String(a_ciphertext);
                // The false flag must match the padding chosen in Encrypt. A ciphertext from
                // another key or padding throws CryptographicException here, which is rewrapped
                // below.
                bytesPlainTextData = rsaProvider.Decrypt(bytesCipherText, false);

                // Decodes as UTF-8 to mirror the encoding Encrypt used on the plaintext.
                result = Encoding.UTF8.GetString(bytesPlainTextData);

            }
            catch (Exception ex)
            {
                throw new ApplicationException("Exception Decrypt! More info: " + ex.Message);
            }
            finally
            {
                rsaProvider?.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Builds a token of the form ciphertext|signature. The plaintext is the current Unix time
        /// in milliseconds as 8 BitConverter bytes in machine byte order, followed by the UTF-8
        /// string. It is AES-encrypted, base64-encoded, then signed with Sign. Because '|' is not a
        /// base64 character, the first '|' splits the two halves unambiguously.
        /// </summary>
        public static string EncryptStringWithTimeAndSign(string a_prikey, string a_string)
        {
            DateTime dt1970 = new DateTime(1970, 1, 1);
            string salt = "<AES_KEY_SALT>";

            // Subtracting 1970-01-01 from UtcNow gives Unix milliseconds, and the cast drops any
            // fraction.
            Int64 current_millis = (Int64)DateTime.UtcNow.Subtract(dt1970).TotalMilliseconds;

            try
            {
                var b_current_millis = BitConverter.GetBytes(current_millis);
                var AESByte = b_current_millis.Concat(Encoding.UTF8.GetBytes(a_string));

                // Create SALT byte for key
                byte[] keyByte = Encoding.UTF8.GetBytes(salt);
                // SHA-256 of the salt yields exactly 32 bytes, matching KeySize 256.
                // DecryptTimeByString must repeat this derivation with the same salt, or
                // decryption fails.
                keyByte = SHA256.Create().ComputeHash(keyByte);
                byte[] encryptedByte;

                using (MemoryStream ms = new MemoryStream())
                {
                    using (RijndaelManaged AES = new RijndaelManaged())
                    {
                        AES.KeySize = 256;
                        AES.BlockSize = 128;
                        AES.Key = keyByte;

                        // Create IV byte
                        byte[] ivByte = new byte[AES.BlockSize / 8];
                        // The IV is the first 16 of the 32 key bytes (BlockSize 128 / 8), so the
                        // same millisecond and string always produce the same ciphertext.
                        for (int i = 0; i < ivByte.Length; i++)
                            ivByte[i] = keyByte[i];

                        AES.Mode = CipherMode.CBC;
                        AES.IV = ivByte;

                        using (var cs = new CryptoStream(ms, AES.CreateEncryptor(),
                            CryptoStreamMode.Write))
                        {
                            var message = AESByte.ToArray();
                            cs.Write(message, 0, message.Length);
                            // Closing flushes the final padded block (PKCS7 by default) into ms
                            // before ToArray, which still works on the closed MemoryStream. For
                            // example, a 5-byte string plus 8 time bytes is 13 bytes, padded to
                            // one 16-byte block, which becomes 24 base64 characters.
                            cs.Close();
                        }
                        encryptedByte = ms.ToArray();
                    }
                }

                var base64Encrypted = Convert.ToBase64String(encryptedByte);
                // The signature covers the base64 text, not the raw bytes, so a verifier must pass
                // the token's left half to VerifySig unchanged.
                var signature = Sign(a_prikey, base64Encrypted);

                return base64Encrypted + "|" + signature;

            }
            catch (Exception ex)
            {
                throw new ApplicationException("Exception EncryptStringWithTime! More info: " + ex.Message);
            }
            finally
            {
                //nothing to clear
            }

        }

        /// <summary>
        /// Reverses EncryptStringWithTimeAndSign for the base64 left half of its token only;
        /// passing the whole token fails base64 decoding and throws. Returns the embedded time when
        /// the decrypted text equals a_string, otherwise DateTime.MinValue.
        /// </summary>
        public static DateTime DecryptTimeByString(string a_encrypted, string a_string)
        {
            DateTime result = DateTime.MinValue;
            DateTime dt1970 = new DateTime(1970, 1, 1);
            string salt = "<AES_KEY_SALT>";
            byte[] decryptedBytes = null;
            try
            {
                var encryptedBytes = Convert.FromBase64String(a_encrypted);
                byte[] keyByte = Encoding.UTF8.GetBytes(salt);
                // Uses the same key and IV derivation as the encrypting side, so any change must
                // be made in both methods.
                keyByte = SHA256.Create().ComputeHash(keyByte);

                using (MemoryStream ms = new MemoryStream())
                {
                    using (RijndaelManaged AES = new RijndaelManaged())
                    {

                        AES.KeySize = 256;
                        AES.BlockSize = 128;
                        AES.Key = keyByte;

                        // Create IV byte
                        byte[] ivByte = new byte[AES.BlockSize / 8];
                        for (int i = 0; i < ivByte.Length; i++)
                            ivByte[i] = keyByte[i];

                        AES.Mode = CipherMode.CBC;
                        AES.IV = ivByte;

                        using (var cs = new CryptoStream(ms, AES.CreateDecryptor(),
                            CryptoStreamMode.Write))
                        {
                            cs.Write(encryptedBytes, 0, encryptedBytes.Length);
                            // Close processes the final block. A wrong key or truncated or altered
                            // ciphertext normally throws on padding here.
                            cs.Close();
                        }
                        decryptedBytes = ms.ToArray();

                    }
                }

                if(decryptedBytes != null)
                {
                    // The first 8 bytes are the millisecond stamp in machine byte order. Fewer
                    // than 8 decrypted bytes makes ToInt64 throw.
                    Int64 millis = BitConverter.ToInt64(decryptedBytes, 0);

                    string decryptedString = Encoding.UTF8.GetString(decryptedBytes, 8, decryptedBytes.Length - 8);

                    // Only an exact ordinal match yields the stamp. The returned DateTime has
                    // Unspecified kind although its value is UTC, because dt1970 was built without
                    // a kind.
                    if(decryptedString == a_string)
                        result = dt1970.AddMilliseconds(millis);
                }

                return result;

            }
            catch (Exception ex)
            {
                throw new ApplicationException("Exception DecryptTimeByString! More info: " + ex.Message);
            }
            finally
            {
                //nothing to clear
            }

        }
    }
}
