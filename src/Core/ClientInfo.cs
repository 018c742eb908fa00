using System.Text.Json.Serialization;

namespace MyDataDocs.Core;

/// <summary>A company or client of the office, with its credentials. Strings are never null.</summary>
public sealed class ClientInfo
{
    /// <summary>Guid.Empty is kept for the «Όλοι οι πελάτες» row; every new client gets its own id.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Afm { get; set; } = "";
    public string UserId { get; set; } = "";
    public string SubscriptionKey { get; set; } = "";
    public string TaxisUsername { get; set; } = "";
    public string TaxisPassword { get; set; } = "";
    /// <summary>Addresses joined with ", ".</summary>
    public string Emails { get; set; } = "";
    public string Amka { get; set; } = "";
    public string Ame { get; set; } = "";

    // The same pairs that ClientForm requires: names and keys trimmed, the password untrimmed.
    [JsonIgnore] public bool HasMyData => UserId.Trim().Length > 0 && SubscriptionKey.Trim().Length > 0;
    [JsonIgnore] public bool HasTaxis => TaxisUsername.Trim().Length > 0 && TaxisPassword.Length > 0;
    [JsonIgnore] public bool HasKeao => Amka.Trim().Length > 0 || Ame.Trim().Length > 0;

    public ClientInfo Clone() => (ClientInfo)MemberwiseClone();

    public override string ToString() => Name;
}

public sealed class AppSettings
{
    public string ExportFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MyDataDocs");
    public bool UseDevEndpoint { get; set; }
    public string GsisUsername { get; set; } = "";
    public string GsisPassword { get; set; } = "";
    /// <summary>Blank until the monthly reports page first needs it (then ReportPaths.DefaultRoot).</summary>
    public string ReportsFolder { get; set; } = "";
    public EmailSettings Email { get; set; } = new();
    public List<EmailTemplate> Templates { get; set; } = EmailTemplates.Defaults();
}
