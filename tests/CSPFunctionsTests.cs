/*
 * xUnit tests pinning what callers rely on from CSPFunctions: signatures bind to exact text,
 * encryption round-trips non-ASCII text, "text|signature" time tokens give their time back only
 * for the same string, and failures surface as ApplicationException naming the call.
 */
using System;
using lib.csp;
using Xunit;

namespace tests
{
    public class CSPFunctionsTests
    {
        /// <summary>
        /// Static, so one key pair is generated once and shared by every test.
        /// </summary>
        private static readonly CSPKeyPair keys = CSPFunctions.Keys();

        [Fact]
        public void SignThenVerify()
        {
            string signature = CSPFunctions.Sign(keys.PrivateKey, "pay 100 to Anna");

            Assert.True(CSPFunctions.VerifySig(keys.PublicKey, "pay 100 to Anna", signature));
            Assert.False(CSPFunctions.VerifySig(keys.PublicKey, "pay 900 to Anna", signature));
        }

        [Fact]
        public void EncryptThenDecryptGivesPlaintextBack()
        {
            // Non-ASCII letters check that the text encoding survives the round trip.
            string plaintext = "Grüße, Łódź, naïve café";

            string ciphertext = CSPFunctions.Encrypt(keys.PublicKey, plaintext);

            Assert.NotEqual(plaintext, ciphertext);
            Assert.Equal(plaintext, CSPFunctions.Decrypt(keys.PrivateKey, ciphertext));
        }

        [Fact]
        public void TimeTokenIsSignedAndCarriesItsTime()
        {
            string[] token = CSPFunctions.EncryptStringWithTimeAndSign(keys.PrivateKey, "user-42").Split('|');

            Assert.True(CSPFunctions.VerifySig(keys.PublicKey, token[0], token[1]));
            DateTime time = CSPFunctions.DecryptTimeByString(token[0], "user-42");
            // Allows 60 seconds either way for run time and clock differences.
            Assert.InRange((DateTime.UtcNow - time).TotalSeconds, -60, 60);
            // A different string gives DateTime.MinValue rather than throwing.
            Assert.Equal(DateTime.MinValue, CSPFunctions.DecryptTimeByString(token[0], "user-43"));
        }

        [Fact]
        public void FailuresComeOutAsApplicationExceptionNamingTheCall()
        {
            // A 200-character plaintext is expected to be rejected.
            var encrypt = Assert.Throws<ApplicationException>(() => CSPFunctions.Encrypt(keys.PublicKey, new string('a', 200)));
            Assert.StartsWith("Exception Encrypt!", encrypt.Message);

            var sign = Assert.Throws<ApplicationException>(() => CSPFunctions.Sign("not base64!", "data"));
            Assert.StartsWith("Exception Sign!", sign.Message);

            var decryptTime = Assert.Throws<ApplicationException>(() => CSPFunctions.DecryptTimeByString("not base64!", "data"));
            Assert.StartsWith("Exception DecryptTimeByString!", decryptTime.Message);
        }
    }
}
