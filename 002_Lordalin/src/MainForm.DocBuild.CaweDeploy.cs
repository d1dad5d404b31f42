/*
 * Builds a fixed deployment note for the CA Web Enrollment (CAWE) role as Markdown-style text, in
 * French or English, with a header stamped with the organization and generation date. The method
 * only assembles and returns text; it reads no other state of the form and does no I/O, so callers
 * decide where the result is shown or saved.
 */
namespace Lordalin
{
    public partial class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// The fr flag picks the whole language branch; org and date go verbatim into the second
        /// line with no checks, and a null string interpolates as empty text.
        /// </summary>
        private string DocBuild_CaweDeploy(string org, string date, bool fr)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // The French branch is not a full translation: it has no "Under No Circumstances" or
            // "Modern Replacement" sections and no IIS restart or follow-up notes. An edit to the
            // guidance therefore has to be made in each branch on its own.
            if (fr)
            {
                sb.AppendLine("# Inscription Web CA (CAWE) — ⚠ DÉPRÉCIÉ");
                sb.AppendLine($"Organisation : {org}   |   Généré le : {date}");
                // Blank lines separate the header, warning block and sections, so that headings
                // and bullet lists stay distinct paragraphs when the text is rendered as Markdown.
                sb.AppendLine();
                sb.AppendLine("⚠ IMPORTANT : Le CAWE (Certification Authority Web Enrollment, certsrv) est DÉPRÉCIÉ.");
                sb.AppendLine("⚠ N'installez PAS ce rôle, surtout pas sur le serveur de l'AC.");
                sb.AppendLine("⚠ Utilisez CEWS + CEPS à la place pour l'inscription web moderne.");
                sb.AppendLine();
                sb.AppendLine("## Pourquoi déprécié");
                sb.AppendLine("• Dépendance à ActiveX (Internet Explorer requis) — non supporté sur les navigateurs modernes");
                sb.AppendLine("• Surfaces d'attaque importantes si déployé directement sur l'AC");
                sb.AppendLine("• Remplacé par CEWS/CEPS depuis Windows Server 2008 R2");
                sb.AppendLine("• Microsoft recommande officiellement de migrer vers CEWS/CEPS");
                sb.AppendLine();
                sb.AppendLine("## Si déjà déployé : suppression recommandée");
                // The four-space indent makes the command a code block in Markdown rendering
                // rather than ordinary paragraph text.
                sb.AppendLine("    Remove-WindowsFeature ADCS-Web-Enrollment");
            }
            else
            {
                // The English branch carries the extended guidance: reasons, prohibitions,
                // replacement options and post-removal checks.
                sb.AppendLine("# CA Web Enrollment (CAWE) — ⚠ DEPRECATED");
                sb.AppendLine($"Organization: {org}   |   Generated: {date}");
                sb.AppendLine();
                sb.AppendLine("⚠ CRITICAL WARNING: CA Web Enrollment (CAWE / certsrv) is DEPRECATED.");
                sb.AppendLine("⚠ Do NOT deploy this role in new environments.");
                sb.AppendLine("⚠ Do NOT install CAWE on the CA server directly — this significantly expands the CA attack surface.");
                sb.AppendLine("⚠ Use Certificate Enrollment Web Services (CEWS) + Certificate Enrollment Policy Service (CEPS) instead.");
                sb.AppendLine();
                sb.AppendLine("## Why CAWE is Deprecated");
                sb.AppendLine("• Relies on ActiveX controls — only works in legacy Internet Explorer (not Edge/Chrome/Firefox)");
                sb.AppendLine("• Co-locating CAWE on the CA server exposes the CA directly to web traffic, violating the principle of minimal footprint");
                sb.AppendLine("• Microsoft has officially replaced it with CEWS/CEPS since Windows Server 2008 R2");
                sb.AppendLine("• No modern browser support — cannot be used for certificate enrollment in 2024+ environments");
                sb.AppendLine("• Creates an unnecessary attack surface for the most sensitive component in the PKI hierarchy");
                sb.AppendLine();
                sb.AppendLine("## Under No Circumstances");
                sb.AppendLine("• Do NOT install CAWE on a Root CA — Root CAs must be kept offline; web services violate this requirement");
                sb.AppendLine("• Do NOT install CAWE on an Issuing CA server directly — IIS co-location is a known security risk (CA-017)");
                sb.AppendLine("• Do NOT use CAWE as a substitute for CEWS/CEPS — they serve different protocols and cannot be compared");
                sb.AppendLine();
                sb.AppendLine("## Modern Replacement");
                sb.AppendLine("• Domain-joined clients: configure auto-enrollment via Group Policy (Default Domain Policy)");
                sb.AppendLine("• Non-domain clients: deploy CEWS + CEPS on a dedicated enrollment server");
                sb.AppendLine("• Network devices: deploy NDES for SCEP-based enrollment");
                sb.AppendLine("• Manual enrollment: use certreq.exe or the MMC Certificates snap-in");
                sb.AppendLine();
                sb.AppendLine("## Removal (if currently deployed)");
                sb.AppendLine("    Remove-WindowsFeature ADCS-Web-Enrollment");
                // The text after # is a PowerShell comment inside the emitted command, so the line
                // can still be pasted and run as shown.
                sb.AppendLine("    Restart-Service W3SVC   # Restart IIS");
                sb.AppendLine("ℹ After removal, verify that the certsrv virtual directory is gone from IIS Manager.");
                sb.AppendLine("ℹ Review CA event logs to confirm no enrollment requests were pending.");
            }
            // AppendLine ends every line, including the last, with Environment.NewLine. The
            // returned text therefore ends with a trailing newline, and its line endings follow
            // the platform.
            return sb.ToString();
        }
    }
}
