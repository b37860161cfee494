/*
 * Holds the two base64 CSP key blobs that CSPFunctions.Keys fills. Both start as empty strings and
 * can be set freely.
 */
namespace lib.csp
{
    public class CSPKeyPair
    {
        #region Private Declaration
        private string _publicKey = string.Empty;
        private string _privateKey = string.Empty;
        #endregion

        public string PublicKey { get => _publicKey; set => _publicKey = value; }
        public string PrivateKey { get => _privateKey; set => _privateKey = value; }
    }
}
