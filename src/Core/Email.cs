using System.Net.Mail;
using System.Text.Json.Serialization;

namespace MyDataDocs.Core;

public enum SmtpSecurity { Ssl, StartTls }

/// <summary>The office's SMTP account. Strings are never null; the password is stored encrypted.</summary>
public sealed class EmailSettings
{
    public string Host { get; set; } = "";
    public int Port { get; set; } = 465;
    public SmtpSecurity Security { get; set; } = SmtpSecurity.Ssl;
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
    public string FromName { get; set; } = "";
    public string FromEmail { get; set; } = "";
    public bool BccMe { get; set; }
    public string Signature { get; set; } = "";

    [JsonIgnore] public bool IsConfigured => Host.Trim().Length > 0 && FromEmail.Trim().Length > 0;
}

public sealed class EmailTemplate
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    /// <summary>True for a template the user made: it can be renamed and deleted. Built-ins can only be reset.</summary>
    public bool Custom { get; set; }
}

public static class EmailTemplates
{
    public const string Debts = "debts", Monthly = "monthly", RequestAnswer = "request-answer";

    /// <summary>The fields that a composer fills in every mail it makes.</summary>
    public static readonly string[] Fields =
        { "{Πελάτης}", "{ΑΦΜ}", "{Λογιστής}", "{Περίοδος}", "{Σύνολο}", "{Οφειλές}", "{Αίτημα}", "{Απάντηση}" };

    public static string NewId() => Guid.NewGuid().ToString("N");

    public static List<EmailTemplate> Defaults() => new()
    {
        new() { Id = Debts, Name = "Οφειλές ΑΑΔΕ & ΚΕΑΟ", Subject = "{Πελάτης} — οφειλές ΑΑΔΕ & ΚΕΑΟ",
            Body = "Καλημέρα!\n\nΣας στέλνουμε τις οφειλές σας προς ΑΑΔΕ και ΚΕΑΟ (σύνολο {Σύνολο}):\n\n{Οφειλές}\n\nΤα αναλυτικά PDF είναι συνημμένα.\n\n{Λογιστής}" },
        new() { Id = Monthly, Name = "Μηνιαία Ενημέρωση", Subject = "{Πελάτης} — Μηνιαία Ενημέρωση {Περίοδος}",
            Body = "Καλημέρα!\n\nΣας στέλνουμε τη Μηνιαία Ενημέρωση της ΑΑΔΕ για την περίοδο {Περίοδος}.\n\n{Λογιστής}" },
        new() { Id = RequestAnswer, Name = "Απάντηση ΑΑΔΕ σε αίτημα", Subject = "{Πελάτης} — απάντηση ΑΑΔΕ: {Αίτημα}",
            Body = "Καλημέρα!\n\nΗ ΑΑΔΕ απάντησε στο αίτημα «{Αίτημα}»:\n\n{Απάντηση}\n\n{Λογιστής}" },
    };
}

/// <summary>A mail as the review form edits it. Values holds what the composer knew, so a
/// template can be applied again later.</summary>
public sealed class OutgoingEmail
{
    public Guid ClientId { get; set; }
    public string ClientName { get; set; } = "";
    public string Kind { get; set; } = "";
    public List<string> To { get; set; } = new();
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    public List<string> Attachments { get; set; } = new();
    public bool Selected { get; set; } = true;
    public string TemplateId { get; set; } = "";
    public List<string> LogKeys { get; set; } = new();
    public Dictionary<string, string> Values { get; set; } = new();

    /// <summary>Subject and body from the template with the known fields filled; recipients stay.</summary>
    public void Apply(EmailTemplate t)
    {
        string fill(string s) => Values.Aggregate(s ?? "", (acc, kv) => acc.Replace(kv.Key, kv.Value));
        TemplateId = t.Id;
        Subject = fill(t.Subject);
        Body = fill(t.Body);
    }
}

public static partial class Mailer
{
    /// <summary>The valid addresses in a text separated by commas, semicolons or spaces, without repeats.</summary>
    public static List<string> ParseAddresses(string text)
    {
        var list = new List<string>();
        foreach (var part in (text ?? "").Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var a = new MailAddress(part);
                // MailAddress also takes «name <addr>» and bare words with '@' inside quotes; only plain
                // addresses with a dotted domain count.
                if (a.Address == part && a.Host.Contains('.') && !list.Contains(a.Address, StringComparer.OrdinalIgnoreCase))
                    list.Add(a.Address);
            }
            catch (FormatException) { }
        }
        return list;
    }
}

/// <summary>Which mail keys were sent to which client, so a mail is not sent twice by mistake.</summary>
public sealed class SentLog
{
    public Dictionary<Guid, List<string>> Clients { get; set; } = new();

    public bool WasSent(Guid clientId, string key) => Clients.TryGetValue(clientId, out var keys) && keys.Contains(key);

    public void Add(OutgoingEmail mail)
    {
        if (!Clients.TryGetValue(mail.ClientId, out var keys)) Clients[mail.ClientId] = keys = new();
        foreach (var k in mail.LogKeys) if (!keys.Contains(k)) keys.Add(k);
    }
}
