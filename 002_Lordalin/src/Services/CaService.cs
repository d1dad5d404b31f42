using Lordalin.Models;

namespace Lordalin.Services;

/// <summary>
/// CA queries that need no arguments from the caller: the enterprise CA list and the template OID
/// map are read from the directory, then the work is done by <see cref="AdcsService"/>.
/// </summary>
public static class CaService
{
    /// <summary>Pending requests of every enterprise CA (see <see cref="AdcsService.GetPendingRequests"/>).</summary>
    public static List<FailedRequest> GetPendingRequests()
        => AdcsService.GetPendingRequests(LdapService.GetEnterpriseCAList(), LdapService.GetTemplateOIDMap());
}
