/*
 * Decides whether one group member is flagged: first by the required object type, then by the
 * first rule in Rules that matches, so rule order decides the outcome.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Lordalin.Models
{
    public class GroupConfig
    {
        public MemberTypeFilter MemberType { get; set; }
        public List<FilterRule> Rules { get; set; } = new List<FilterRule>();

        public (bool flagged, string reason) EvaluateMember(string sam, string displayName, string objectType)
        {
            if (MemberType != MemberTypeFilter.Any)
            {
                // A type mismatch is flagged at once, before any rule runs; the type test ignores
                // case.
                bool typeMatch = MemberType == MemberTypeFilter.User
                    ? objectType.Equals("User", StringComparison.OrdinalIgnoreCase)
                    : objectType.Equals("Computer", StringComparison.OrdinalIgnoreCase);
                if (!typeMatch)
                {
                    return (true, $"Wrong type: expected {MemberType}, got {objectType}");
                }
            }

            foreach (FilterRule rule in Rules)
            {
                // Only DisplayName rules test the display name; every other field tests the sam
                // value.
                string candidate = rule.Field == FilterField.DisplayName ? displayName : sam;
                if (rule.Matches(candidate))
                {
                    // The first match ends the loop, so an Accept rule clears the member even if a
                    // later rule would flag it.
                    if (rule.Action == FilterAction.Accept)
                    {
                        return (false, "");
                    }

                    string reason = string.IsNullOrWhiteSpace(rule.Label) ? "Flagged by filter" : rule.Label;
                    return (true, reason);
                }
            }

            // No matching rule leaves the member unflagged.
            return (false, "");
        }
    }
}
