/*
 * Describes one name-matching rule for group members: the field to test, how to compare, the text
 * to compare with, and whether a match accepts or flags the member, with a label as reason;
 * GroupConfig chooses the field and reads Action and Label around Matches.
 */
using System;

namespace Lordalin.Models
{
    public class FilterRule
    {
        public FilterField Field { get; set; }
        public FilterOperator Operator { get; set; }
        public string Value { get; set; } = "";

        public FilterAction Action { get; set; } = FilterAction.Flag;
        public string Label { get; set; } = "";

        public bool Matches(string candidate)
        {
            // A rule with an empty Value matches nothing, even for the Not operators, so a blank
            // rule neither accepts nor flags.
            if (string.IsNullOrEmpty(Value))
            {
                return false;
            }

            // Every comparison ignores case; an operator outside the listed values gives no match.
            return Operator switch
            {
                FilterOperator.StartsWith  => candidate.StartsWith(Value, StringComparison.OrdinalIgnoreCase),
                FilterOperator.EndsWith    => candidate.EndsWith(Value, StringComparison.OrdinalIgnoreCase),
                FilterOperator.Contains    => candidate.Contains(Value, StringComparison.OrdinalIgnoreCase),
                FilterOperator.NotStartsWith => !candidate.StartsWith(Value, StringComparison.OrdinalIgnoreCase),
                FilterOperator.NotEndsWith   => !candidate.EndsWith(Value, StringComparison.OrdinalIgnoreCase),
                FilterOperator.NotContains   => !candidate.Contains(Value, StringComparison.OrdinalIgnoreCase),
                FilterOperator.Wildcard    => WildcardMatch(candidate, Value),
                FilterOperator.Regex       => RegexMatch(candidate, Value),
                _ => false
            };
        }

        private static bool WildcardMatch(string input, string pattern)
        {
            // Escapes the pattern, then turns * into any run of characters and ? into exactly one,
            // anchored at both ends: "svc_*" matches "SVC_backup" but not "xsvc_a".
            return System.Text.RegularExpressions.Regex.IsMatch(
                input,
                "^" + System.Text.RegularExpressions.Regex.Escape(pattern)
                          .Replace(@"\*", ".*")
                          .Replace(@"\?", ".") + "$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        private static bool RegexMatch(string input, string pattern)
        {
            try
            {
                return System.Text.RegularExpressions.Regex.IsMatch(
                    input, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            catch
            {
                // An invalid pattern makes the rule match nothing instead of throwing.
                return false;
            }
        }
    }
}
