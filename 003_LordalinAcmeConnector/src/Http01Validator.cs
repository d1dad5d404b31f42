using System.Net.Http;

namespace Lordalin.AcmeConnector;

/// <summary>
/// HTTP-01 challenge validation. Fetches the challenge token from the challenged domain over
/// HTTP/80 and compares the body with the expected key authorization. The address the domain
/// resolved to is reported with the result for operator evidence.
/// </summary>
public static class Http01Validator
{
    /// <summary>
    /// One client is shared by the whole process. It follows up to five redirects, and each fetch,
    /// redirects included, is capped at ten seconds.
    /// </summary>
    private static readonly HttpClient _http = new(new HttpClientHandler
    {
        AllowAutoRedirect = true,
        MaxAutomaticRedirections = 5,
    })
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    public sealed record Result(bool Ok, string ReachedIp, string? Error);

    /// <summary>Resolves <paramref name="domain"/> and fetches the challenge token over HTTP/80.</summary>
    public static async Task<Result> ValidateAsync(string domain, string token, string expectedKeyAuth)
    {
        var reachedIp = "";
        try
        {
            var addrs = await System.Net.Dns.GetHostAddressesAsync(domain);
            // Only the first address is reported, and it is empty if resolution fails or returns
            // nothing. The fetch resolves on its own and may reach a different address.
            reachedIp = addrs.FirstOrDefault()?.ToString() ?? "";
        }
        catch
        {
            // The resolved address is evidence only; the fetch below decides the outcome.
        }

        var url = $"http://{domain}/.well-known/acme-challenge/{token}";
        try
        {
            using var resp = await _http.GetAsync(url);
            if (!resp.IsSuccessStatusCode)
                return new Result(false, reachedIp, $"challenge fetch returned HTTP {(int)resp.StatusCode}");

            // Surrounding whitespace, such as a trailing newline, is trimmed before the exact,
            // case-sensitive comparison.
            var body = (await resp.Content.ReadAsStringAsync()).Trim();
            if (!string.Equals(body, expectedKeyAuth, StringComparison.Ordinal))
                return new Result(false, reachedIp, "challenge response did not match the expected key authorization");

            return new Result(true, reachedIp, null);
        }
        catch (Exception ex)
        {
            return new Result(false, reachedIp, $"challenge fetch failed: {ex.Message}");
        }
    }
}
