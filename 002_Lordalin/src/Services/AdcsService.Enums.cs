/*
 * Defines three value sets: which field a search filter targets, how successive filters are
 * joined, and the outcome states of an update check.
 */
using System.DirectoryServices;
using System.Security.Cryptography;

namespace Lordalin.Services;

public enum SearchField
{
    RequestId,
    RequesterName,
    TemplateName,
    CommonName,
    DnsName,
    OrgUnit,
    SerialNumber,
    IssuedAfterHours,
    TemplateOid,
}

/// <summary>
/// None is declared last, so its value is 2, and a default-initialized SearchConditional is And
/// rather than None.
/// </summary>
public enum SearchConditional
{
    And,
    Or,
    /// <summary>The first filter of a search: joined to nothing.</summary>
    None,
}

public enum UpdateStatus
{
    UpToDate,
    UpdateAvailable,
    Updated,
    RestartRequired,
    NetworkUnavailable,
    Failed,
}
