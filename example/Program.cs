/*
 * Runs the lib.csp helpers on the first command-line argument with one generated key pair: it
 * signs the message and verifies both the message and a one-character variant, encrypts and
 * decrypts it, then builds a signed time token and reads its time back.
 */
using System;
using lib.csp;
using lib.span.SpanInfo;

namespace example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // Needs one non-empty argument, else args[0] or message[0] throws.
            string message = args[0];
            // Changes only the first character, "hello" to "xello" and "xray" to "yray", so the
            // signature check on it should print False.
            string altered = (message[0] == 'x' ? "y" : "x") + message.Substring(1);

            CSPKeyPair keys = CSPFunctions.Keys();
            Console.WriteLine("Public key: " + keys.PublicKey);

            string signature = CSPFunctions.Sign(keys.PrivateKey, message);
            Console.WriteLine("Signature: " + signature);
            Console.WriteLine("Verified: " + CSPFunctions.VerifySig(keys.PublicKey, message, signature));
            Console.WriteLine("Verified for \"" + altered + "\": " + CSPFunctions.VerifySig(keys.PublicKey, altered, signature));

            string ciphertext = CSPFunctions.Encrypt(keys.PublicKey, message);
            Console.WriteLine("Ciphertext: " + ciphertext);
            Console.WriteLine("Decrypted: " + CSPFunctions.Decrypt(keys.PrivateKey, ciphertext));

            string[] token = CSPFunctions.EncryptStringWithTimeAndSign(keys.PrivateKey, message).Split('|');
            Console.WriteLine("Token: " + token[0]);
            Console.WriteLine("Token signature verified: " + CSPFunctions.VerifySig(keys.PublicKey, token[0], token[1]));
            Console.WriteLine("Token time (UTC): " + CSPFunctions.DecryptTimeByString(token[0], message).ToString("o"));

            Console.WriteLine("Option styles: " + string.Join(", ", Enum.GetNames(typeof(OptionStyle))));
        }
    }
}
