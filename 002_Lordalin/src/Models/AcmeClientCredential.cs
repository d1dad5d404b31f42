using System.Text.Json;
using Lordalin.Helpers;

namespace Lordalin.Models
{
    /// <summary>
    /// One ACME client credential: an ACME client machine authenticating to the
    /// local ACME server with an EAB Key ID + HMAC key pair.
    /// </summary>
    public sealed class AcmeClientCredential
    {
        /// <summary>
        /// The ACME "kid" (Key Identifier) sent in the EAB JWS header.
        /// </summary>
        public string KeyId { get; set; } = "";

        /// <summary>
        /// The HMAC shared secret (base64) that signs the EAB JWS.
        /// </summary>
        public string HmacKey { get; set; } = "";

        /// <summary>Change Request ticket this key was issued against (free text).</summary>
        public string ChangeTicket { get; set; } = "";

        /// <summary>Hostname/IP the ACME client will connect from.</summary>
        public string SourceIp { get; set; } = "";

        /// <summary>Who owns this PKI element.</summary>
        public string ServerOwner { get; set; } = "";

        /// <summary>Creation information for this credential.</summary>
        public string Created { get; set; } = "";

        /// <summary>Per-credential enable/disable switch.</summary>
        public bool Enabled { get; set; } = true;
    }
}
