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
    /// <summary>
    /// IssuedAfterHours is a count of hours, unlike the other text fields.
    /// </summary>
    IssuedAfterHours,
    TemplateOid,
}

public enum SearchConditional
{
    And,
    Or,
}

public enum AttemptDisposition
{
    Issued,
    /// <summary>
    /// Only Unavailable lets the caller fall through to another CA; Denied ends the attempt.
    /// </summary>
    Unavailable, // CA could not be reached — try the next CA
    Denied,      // CA actively refused
}

public enum CaIssueStatus
{
    Issued,
    /// <summary>
    /// NoCaPublishesTemplate and AllPublishingCasUnavailable separate never finding an eligible CA
    /// from finding only unreachable ones.
    /// </summary>
    NoCaPublishesTemplate,    // no eligible CA
    AllPublishingCasUnavailable, // every eligible CA was unavailable
    Denied,                   // an eligible CA acted on the request and refused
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
