// Stand-in for the COM ProgID lookup of the AD CS client objects (certadm.dll / certcli.dll):
// Type.GetTypeFromProgID("CertificateAuthority.View" | ".Request" | ".Admin"). Where COM exists the
// real lookup answers; only where it is absent (Mono throws NotImplementedException, .NET on Linux
// returns null) the plain stand-in classes of this project are handed out.
namespace Lordalin.Stubs.Ca;

public static class ComStandIn
{
    public static Type? GetTypeFromProgID(string progId) => GetTypeFromProgID(progId, false);

    public static Type? GetTypeFromProgID(string progId, bool throwOnError)
    {
        Type? real;
        try
        {
            real = Type.GetTypeFromProgID(progId, throwOnError);
        }
        catch (NotImplementedException)
        {
            real = null; // Mono: no COM at all
        }
        catch (PlatformNotSupportedException)
        {
            real = null;
        }
        if (real is not null) return real;
        // Only where COM is absent: on Windows a missing registration keeps its real answer.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) return null;
        return StandInFor(progId);
    }

    /// <summary>The stand-in class for one of the AD CS ProgIDs, or null for any other ProgID.</summary>
    public static Type? StandInFor(string progId)
    {
        switch ((progId ?? "").Trim().ToLowerInvariant())
        {
            case "certificateauthority.view":
            case "certificateauthority.view.1":
                return typeof(CertView);
            case "certificateauthority.request":
            case "certificateauthority.request.1":
                return typeof(CertRequest);
            case "certificateauthority.admin":
            case "certificateauthority.admin.1":
                return typeof(CertAdmin);
            default:
                return null;
        }
    }
}
