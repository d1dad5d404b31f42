namespace Lordalin.Models;

/// <summary>
/// One certificate found in a server's certificate store (collected live or from a collector package).
/// Dates are kept as the strings the source gave ("yyyy-MM-ddTHH:mm:ss" when parsed here).
/// </summary>
public class CertificateEntry
{
    public string Thumbprint   { get; set; } = "";
    public string Subject      { get; set; } = "";
    public string Issuer       { get; set; } = "";
    public string ValidFrom    { get; set; } = "";
    public string ValidTo      { get; set; } = "";
    public bool   IsExpired    { get; set; }
    public bool   IsSelfSigned { get; set; }
    /// <summary>Comma-separated friendly names of the extended key usages.</summary>
    public string Purpose      { get; set; } = "";
    public string Store        { get; set; } = "";
    public string Template     { get; set; } = "";
    public string TemplateOid  { get; set; } = "";
    public string KeyAlgorithm { get; set; } = "";
    public int    KeySize      { get; set; }
    /// <summary>SAN entries as "DNS:...", "IP:...", "Email:...".</summary>
    public List<string> SubjectAlternativeNames { get; set; } = new List<string>();
}
