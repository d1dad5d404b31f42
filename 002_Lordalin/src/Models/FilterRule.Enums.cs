using System.Text.RegularExpressions;

namespace Lordalin.Models;

/// <summary>
/// Username and DisplayName are the only member fields a rule can test.
/// </summary>
public enum FilterField     { Username, DisplayName }
public enum FilterAction    { Accept, Flag }
/// <summary>
/// Regex and Wildcard take a pattern, and the Not operators invert their positive counterparts.
/// </summary>
public enum FilterOperator  { StartsWith, EndsWith, Contains, NotStartsWith, NotEndsWith, NotContains, Wildcard, Regex }
public enum MemberTypeFilter
{
    /// <summary>No filtering on member type.</summary>
    Any,
    /// <summary>Only user entries.</summary>
    User,
    /// <summary>Only computer entries.</summary>
    Computer,
}

public enum SecurityLevel
{
    Unknown,
    OK,
    Warning,
    Critical,
}
