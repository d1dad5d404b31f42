using System.Collections.Generic;
using Lordalin.Models;
using Lordalin.Helpers;

namespace Lordalin.Models
{
    /// <summary>
    /// Result of a read-only check of the source AD domain controller.
    /// </summary>
    public class AdDcCheckResult
    {
        /// <summary>True if the checked object was found.</summary>
        public bool ObjectFound { get; set; }

        /// <summary>Discovered/probed DC hostname.</summary>
        public string DCName { get; set; } = "";

        /// <summary>When the checked object last changed; empty if unknown.</summary>
        public string WhenChanged { get; set; } = "";

        /// <summary>Principals authorized to enroll.</summary>
        public List<string> EnrollPrincipals { get; set; } = new();

        /// <summary>Failure reason if anything didn't work.</summary>
        public string Error { get; set; } = "";
    }
}
