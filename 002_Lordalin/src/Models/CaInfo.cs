using System;
using System.Collections.Generic;

namespace Lordalin.Models
{
    /// <summary>One entry per CA.</summary>
    public class CaInfo
    {
        /// <summary>
        /// CAConfig and ServerName are stored separately and nothing here derives one from the
        /// other, so callers must set both.
        /// </summary>
        public string CAName    { get; set; } = "";
        public string CAConfig  { get; set; } = "";   // "SERVERNAME\CANAME"
        public string ServerName { get; set; } = "";  // server portion of CAConfig

        /// <summary>
        /// Certificate template shorthand names currently published on this CA.
        /// Empty until first refreshed.
        /// </summary>
        public HashSet<string> PublishedTemplates { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Remote calls to this CA's server use these credentials instead of the logged-on user's
        /// when UseCredentials is set; the password is kept protected (CredPasswordEnc).
        /// </summary>
        public bool UseCredentials { get; set; }
        public string CredUsername { get; set; } = "";
        public string CredPasswordEnc { get; set; } = "";
    }
}
