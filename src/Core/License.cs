using System.Text;
using System.Text.Json;
using MyDataDocs.App;

namespace MyDataDocs.Core;

/// <summary>A licence as the vendor's licence server issued it.</summary>
public sealed class LicenseInfo
{
    public string Holder { get; set; } = "";
    public DateTime ExpiresDate { get; set; }
    public int MaxClients { get; set; }
    public List<string> Modules { get; set; } = new();
    public string ModulesText => string.Join(", ", Modules);
    public bool Has(string module) => Modules.Contains(module, StringComparer.OrdinalIgnoreCase);
}

public static class Modules
{
    /// <summary>The myDATA lists come with the accounting package.</summary>
    public static bool HasMyDataLists(LicenseInfo l) => l != null && l.Has("mydata");
}

/// <summary>The packages a licence request can ask for.</summary>
public static class LicenseRequest
{
    public static readonly string[] Packages =
        { "Λογιστικά γραφεία (myDATA, Μηνιαία Ενημέρωση, Αιτήματα)", "Οφειλές ΑΑΔΕ & ΚΕΑΟ" };
    public static readonly string[] LitePackages = { "MyDataDocs Business (λίστες myDATA)" };
}

/// <summary>The licence in force: Ok only for a licence that the licence server confirmed,
/// that this edition accepts and that has not expired.</summary>
public sealed class LicenseState
{
    public static readonly LicenseState None = new(null, "");

    public LicenseState(LicenseInfo info, string message)
    {
        Info = info;
        Message = message;
    }

    public LicenseInfo Info { get; }
    /// <summary>Why there is no licence, for the dialog.</summary>
    public string Message { get; }
    public bool Ok => Info != null && Edition.Accepts(Info) && DaysLeft(DateTime.Today) >= 0;
    public int DaysLeft(DateTime today) => Info == null ? -1 : (int)(Info.ExpiresDate.Date - today.Date).TotalDays;
}

/// <summary>
/// Talks to the vendor's licence server. The program keeps only the activated key on disk
/// (license.json) and asks the server for the licence behind it at every start, so nothing
/// stored on this machine can stand in for the server's answer. Its requests go straight to
/// ServerUrl: MYDATADOCS_SERVICES does not reroute them.
/// </summary>
public sealed class LicenseClient
{
    public const string ServerUrl = "https://license.zalsanix.gr/api/v1/";
    private static readonly HttpClient Http = new(new HttpClientHandler()) { Timeout = TimeSpan.FromSeconds(30) };
    private readonly AppPaths _paths;

    public LicenseClient(AppPaths paths) => _paths = paths;

    /// <summary>Sends a licence request for the packages; gives the server's reply text.</summary>
    public async Task<string> RequestAsync(string holder, string afm, string email, IEnumerable<string> packages, CancellationToken ct)
    {
        var doc = await PostAsync("request", new Dictionary<string, object>
        {
            ["product"] = Edition.Name, ["holder"] = holder, ["afm"] = afm, ["email"] = email,
            ["packages"] = packages.ToArray(), ["machine"] = Environment.MachineName,
        }, ct);
        return doc.RootElement.TryGetProperty("message", out var m) ? m.GetString() : "";
    }

    /// <summary>Activates a key; on success the key is kept for the next start.</summary>
    public async Task<LicenseState> ActivateAsync(string key, CancellationToken ct)
    {
        var state = await CheckAsync(key, ct);
        if (state.Info != null) Json.Write(_paths.LicenseFile, new Dictionary<string, string> { ["key"] = key });
        return state;
    }

    /// <summary>The licence of the stored key, confirmed again by the server; None when there is no key.</summary>
    public async Task<LicenseState> LoadAsync(CancellationToken ct)
    {
        string key;
        try
        {
            key = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_paths.LicenseFile))["key"];
        }
        catch (Exception) { return LicenseState.None; }
        try { return await CheckAsync(key, ct); }
        catch (Exception ex) when (ex is LicenseException or OperationCanceledException)
        {
            return new LicenseState(null, ex is LicenseException ? ex.Message : "Ο διακομιστής αδειών δεν απάντησε.");
        }
    }

    private async Task<LicenseState> CheckAsync(string key, CancellationToken ct)
    {
        var doc = await PostAsync("activate", new Dictionary<string, object>
        {
            ["product"] = Edition.Name, ["key"] = key, ["machine"] = Environment.MachineName,
        }, ct);
        LicenseInfo info;
        // Not an object, no "license", or one that is null or not a licence: the reply is refused.
        try { info = doc.RootElement.GetProperty("license").Deserialize<LicenseInfo>() ?? throw new JsonException(); }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new LicenseException("Ο διακομιστής αδειών έστειλε απάντηση που δεν διαβάζεται.");
        }
        return Edition.Accepts(info) ? new LicenseState(info, "") : new LicenseState(null, Edition.NotForThisEdition);
    }

    private async Task<JsonDocument> PostAsync(string path, object body, CancellationToken ct)
    {
        HttpResponseMessage resp;
        try
        {
            var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            resp = await Http.PostAsync(ServerUrl + path, content, ct);
        }
        catch (HttpRequestException ex)
        {
            throw new LicenseException("Δεν έγινε σύνδεση με τον διακομιστή αδειών: " + ex.Message);
        }
        var text = await resp.Content.ReadAsStringAsync();
        JsonDocument doc = null;
        try { doc = JsonDocument.Parse(text); } catch (JsonException) { }
        if (!resp.IsSuccessStatusCode || doc == null)
        {
            var why = doc != null && doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("error", out var e)
                ? e.GetString() : $"HTTP {(int)resp.StatusCode}";
            throw new LicenseException("Ο διακομιστής αδειών αρνήθηκε: " + why);
        }
        return doc;
    }
}

public sealed class LicenseException : Exception
{
    public LicenseException(string message) : base(message) { }
}
