/*
 * Builds the mails that the screens send and sends them over SMTP. EmailComposer fills a
 * template's values for a client and gives each mail its recipients, attachments and sent-log
 * keys. Debts leaves out debts whose key the SentLog already holds for the client. SendAsync sends
 * a list over one connection and returns the mails that went out, apart from refused ones.
 * Friendly turns a thrown failure into a message for the user.
 */
using System.Net.Sockets;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace MyDataDocs.Core;

public static partial class Mailer
{
    /// <summary>Sends over one SMTP connection (implicit TLS or STARTTLS, certificate checks on). A mail
    /// the server refuses becomes a line in Failed; a failure to connect or log in throws.</summary>
    public static async Task<(List<OutgoingEmail> Sent, List<string> Failed)> SendAsync(EmailSettings settings, IReadOnlyList<OutgoingEmail> mails,
        IProgress<string> progress = null, CancellationToken ct = default)
    {
        var sent = new List<OutgoingEmail>();
        var failed = new List<string>();
        // MailKit's Timeout is in milliseconds: 60 seconds per operation.
        using var smtp = new SmtpClient { Timeout = 60000 };
        // Ssl means TLS from the first byte. Any other setting asks for STARTTLS, which MailKit
        // requires the server to offer.
        await smtp.ConnectAsync(ServiceRouting.SmtpHost(settings.Host.Trim()), settings.Port,
            settings.Security == SmtpSecurity.Ssl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls, ct);
        // A blank user name skips login.
        if (settings.User.Trim().Length > 0) await smtp.AuthenticateAsync(settings.User.Trim(), settings.Password, ct);
        var i = 0;
        foreach (var mail in mails)
        {
            // Cancellation throws before the next mail, and then no lists are returned.
            ct.ThrowIfCancellationRequested();
            progress?.Report($"Αποστολή {++i}/{mails.Count}: {mail.ClientName}…");
            try
            {
                // Building the message sits inside the try. A bad address (ParseException) or an
                // unreadable attachment (IOException) therefore fails only that mail.
                await smtp.SendAsync(Message(settings, mail), ct);
                sent.Add(mail);
            }
            catch (Exception ex) when (ex is SmtpCommandException or SmtpProtocolException or IOException or FormatException or ParseException)
            {
                failed.Add($"{mail.ClientName}: {ex.Message}");
            }
        }
        await smtp.DisconnectAsync(true, ct);
        return (sent, failed);
    }

    private static MimeMessage Message(EmailSettings s, OutgoingEmail mail)
    {
        var m = new MimeMessage { Subject = mail.Subject };
        m.From.Add(new MailboxAddress(s.FromName.Trim(), s.FromEmail.Trim()));
        foreach (var to in mail.To) m.To.Add(MailboxAddress.Parse(to));
        // With BccMe, the sender gets a blind copy.
        if (s.BccMe) m.Bcc.Add(MailboxAddress.Parse(s.FromEmail.Trim()));
        // Line ends become CRLF, as mail text uses.
        var body = new BodyBuilder { TextBody = mail.Body.Replace("\n", "\r\n") };
        // Each attachment is a file path, and the file is read here.
        foreach (var a in mail.Attachments) body.Attachments.Add(a);
        m.Body = body.ToMessageBody();
        return m;
    }

    /// <summary>What went wrong, in words for the user.</summary>
    public static string Friendly(Exception ex) => ex switch
    {
        AuthenticationException => "Ο server email δεν δέχτηκε το όνομα χρήστη ή τον κωδικό. (Στο Gmail χρειάζεται «κωδικός εφαρμογής».)",
        SslHandshakeException => "Δεν έγινε ασφαλής σύνδεση με τον server email — έλεγξε τη θύρα και την ασφάλεια (SSL/STARTTLS).",
        SocketException => "Δεν έγινε σύνδεση με τον server email — έλεγξε τη διεύθυνση και τη θύρα.",
        SmtpCommandException c => "Ο server email απάντησε: " + c.Message,
        OperationCanceledException or TimeoutException => "Ο server email δεν απάντησε εγκαίρως.",
        _ => ex.Message
    };
}

/// <summary>The mails that the screens prepare: a template, the fields it fills and the sent-log keys.</summary>
public static class EmailComposer
{
    public static string LogKey(DebtItem d) => "debt:" + AadeDebts.Key(d);

    /// <summary>Null when there is nothing to send (only the new, unsent debts when onlyNew).</summary>
    public static OutgoingEmail Debts(AppSettings s, ClientInfo c, DebtsResult aade, KeaoResult keao, List<string> pdfs, bool onlyNew, SentLog log)
    {
        // Either source may be null. With onlyNew, only debts marked new and not yet logged for
        // this client are kept.
        var items = (aade?.All ?? Enumerable.Empty<DebtItem>()).Concat(keao?.Items ?? Enumerable.Empty<DebtItem>())
            .Where(d => !onlyNew || d.IsNew && !log.WasSent(c.Id, LogKey(d))).ToList();
        if (items.Count == 0) return null;
        // Each debt becomes one bullet line, and the due date and payment code are added only when
        // not empty. The period is today's date.
        var mail = Make(s, c, EmailTemplates.Debts, onlyNew ? "Νέες οφειλές" : "Οφειλές", new()
        {
            ["{Σύνολο}"] = AadeDebts.Fmt(items.Sum(d => d.Amount)),
            ["{Οφειλές}"] = string.Join("\n", items.Select(d =>
                $"• {d.Source}: {d.Title} — {AadeDebts.Fmt(d.Amount)}" + (d.Due.Length > 0 ? $" — λήξη {d.Due}" : "") +
                (d.PaymentCode.Length > 0 ? $" — Τ.Ο. {d.PaymentCode}" : ""))),
            ["{Περίοδος}"] = DateTime.Today.ToString("dd/MM/yyyy"),
        });
        mail.Attachments = pdfs.ToList();
        // One key per included debt, the same keys that the onlyNew filter looks up.
        mail.LogKeys = items.Select(LogKey).ToList();
        return mail;
    }

    public static OutgoingEmail Monthly(AppSettings s, ClientInfo c, YearMonth month, string pdfPath)
    {
        var mail = Make(s, c, EmailTemplates.Monthly, "Μηνιαία Ενημέρωση " + month, new() { ["{Περίοδος}"] = month.ToString() });
        mail.Attachments = new() { pdfPath };
        mail.LogKeys = new() { "monthly:" + month };
        return mail;
    }

    public static OutgoingEmail RequestAnswer(AppSettings s, ClientInfo c, AadeRequest r)
    {
        var mail = Make(s, c, EmailTemplates.RequestAnswer, "Απάντηση ΑΑΔΕ", new()
        {
            ["{Αίτημα}"] = $"{r.Subject} (ΑΙΤ {r.CaseNumber})",
            ["{Απάντηση}"] = r.AnswerText,
        });
        mail.LogKeys = new() { "request:" + r.CaseNumber };
        return mail;
    }

    /// <summary>
    /// The client, ΑΦΜ and signature values overwrite any the caller set under those keys, and a
    /// blank signature falls back to the sender's name. The user's saved template with this Id is
    /// used; if there is none, the built-in default is used.
    /// </summary>
    private static OutgoingEmail Make(AppSettings s, ClientInfo c, string templateId, string kind, Dictionary<string, string> values)
    {
        values["{Πελάτης}"] = c.Name;
        values["{ΑΦΜ}"] = c.Afm;
        values["{Λογιστής}"] = s.Email.Signature.Trim().Length > 0 ? s.Email.Signature : s.Email.FromName;
        var mail = new OutgoingEmail { ClientId = c.Id, ClientName = c.Name, Kind = kind, To = Mailer.ParseAddresses(c.Emails), Values = values };
        mail.Apply(s.Templates.FirstOrDefault(t => t.Id == templateId) ?? EmailTemplates.Defaults().First(t => t.Id == templateId));
        return mail;
    }
}
