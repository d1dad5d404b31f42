namespace Lordalin.Services;

public static partial class AuditService
{
    /// <summary>
    /// One membership transition.
    /// </summary>
    public partial record GroupChangeRecord
    {
    }
}
