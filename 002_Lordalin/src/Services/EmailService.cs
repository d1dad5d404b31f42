using System.Net;
using System.Net.Mail;

namespace Lordalin.Services;

/// <summary>Sends notification mail through the configured SMTP server.</summary>
public static class EmailService
{
    /// <summary>
    /// Sends one message. <paramref name="to"/> and <paramref name="cc"/> take ';' or ','
    /// separated lists. <paramref name="mode"/> is the SMTP mode of the settings: "None" and
    /// "Relay" send without credentials, "Authenticated" and "AppPassword" log on with
    /// <paramref name="user"/> / <paramref name="password"/>.
    /// </summary>
    public static void Send(string server, int port, bool useSsl, string from,
        string? user, string? password, string to, string? cc, string subject, string body,
        IEnumerable<string>? attachments, string? mode)
    {
        using var msg = new MailMessage { From = new MailAddress(from), Subject = subject, Body = body };
        foreach (var a in SplitAddresses(to)) msg.To.Add(a);
        foreach (var a in SplitAddresses(cc)) msg.CC.Add(a);
        msg.IsBodyHtml = body.TrimStart().StartsWith("<", StringComparison.Ordinal);
        if (attachments != null)
            foreach (var path in attachments) msg.Attachments.Add(new Attachment(path));

        using var client = new SmtpClient(server, port > 0 ? port : 25) { EnableSsl = useSsl };
        bool auth = mode is "Authenticated" or "AppPassword";
        if (auth && !string.IsNullOrEmpty(user))
            client.Credentials = new NetworkCredential(user, password ?? "");
        else
            client.UseDefaultCredentials = false;
        client.Send(msg);
    }

    private static IEnumerable<string> SplitAddresses(string? list) =>
        (list ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(a => a.Trim()).Where(a => a.Length > 0);
}
