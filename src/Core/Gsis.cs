using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace MyDataDocs.Core;

/// <summary>A refusal of the GSIS registry service (wrong codes, not authorised, limits), for the user.</summary>
public sealed class GsisException : Exception
{
    public GsisException(string message) : base(message) { }
}

/// <summary>GSIS «Αναζήτηση Βασικών Στοιχείων Μητρώου» (RgWsPublic2, SOAP 1.2) with the special access codes.</summary>
public sealed class GsisClient
{
    public const string Endpoint = "https://www1.gsis.gr/wsaade/RgWsPublic2/RgWsPublic2";
    private static readonly HashSet<string> NotFound = new() { "RG_WS_PUBLIC_WRONG_AFM", "RG_WS_PUBLIC_TAXPAYER_NF", "RG_WS_PUBLIC_EPIT_NF" };
    private readonly HttpClient _http;
    private readonly string _user, _password;

    public GsisClient(HttpClient http, string user, string password)
    {
        _http = http;
        _user = user ?? "";
        _password = password ?? "";
    }

    public bool HasCodes => _user.Trim().Length > 0 && _password.Length > 0;

    /// <summary>The registered name of the ΑΦΜ, or null when the registry has no such business.</summary>
    public async Task<string> GetNameAsync(string afm, CancellationToken ct)
    {
        var body = $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<env:Envelope xmlns:env=""http://www.w3.org/2003/05/soap-envelope"" xmlns:wsse=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd"" xmlns:srv=""http://rgwspublic2/RgWsPublic2Service"" xmlns:typ=""http://rgwspublic2/RgWsPublic2"">
<env:Header><wsse:Security><wsse:UsernameToken><wsse:Username>{SecurityElement.Escape(_user.Trim())}</wsse:Username><wsse:Password>{SecurityElement.Escape(_password)}</wsse:Password></wsse:UsernameToken></wsse:Security></env:Header>
<env:Body><srv:rgWsPublic2AfmMethod><srv:INPUT_REC><typ:afm_called_by/><typ:afm_called_for>{SecurityElement.Escape(afm)}</typ:afm_called_for><typ:as_on_date>{DateTime.Today:yyyy-MM-dd}</typ:as_on_date></srv:INPUT_REC></srv:rgWsPublic2AfmMethod></env:Body>
</env:Envelope>";
        using var content = new StringContent(body, Encoding.UTF8, "application/soap+xml");
        using var resp = await _http.PostAsync(Endpoint, content, ct);
        var text = await resp.Content.ReadAsStringAsync();
        XDocument doc;
        try { doc = XDocument.Parse(text); }
        catch (XmlException)
        {
            throw new GsisException($"Η ΓΓΠΣ απάντησε με σφάλμα (HTTP {(int)resp.StatusCode}).");
        }
        string value(string name) => Collapse(doc.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value);
        if (resp.StatusCode != HttpStatusCode.OK)
            throw new GsisException("Η ΓΓΠΣ απάντησε με σφάλμα: " + (value("Text") ?? $"HTTP {(int)resp.StatusCode}"));
        var code = value("error_code");
        if (code != null)
        {
            if (NotFound.Contains(code)) return null;
            throw new GsisException(code.Contains("TOKEN_USERNAME") ? "Λάθος όνομα χρήστη ή κωδικός ΓΓΠΣ (" + (value("error_descr") ?? code) + ")"
                : value("error_descr") ?? code);
        }
        return value("onomasia");
    }

    /// <summary>Trimmed, inner runs of spaces made one; nil and empty give null.</summary>
    private static string Collapse(string s) => string.IsNullOrWhiteSpace(s) ? null : Regex.Replace(s.Trim(), @"\s+", " ");
}

/// <summary>Fills the counterpart names of fetched documents from GSIS, once per ΑΦΜ for the program's run.</summary>
public sealed class AfmNameResolver
{
    private static readonly Dictionary<string, string> Known = new();
    private readonly GsisClient _gsis;

    public AfmNameResolver(GsisClient gsis) => _gsis = gsis;

    /// <summary>Why names are missing after the last ResolveAsync; null when nothing went wrong.</summary>
    public string LastWarning { get; private set; }

    /// <summary>Nine digits whose last is the check digit: Σ dᵢ·2^(9-i) over the first eight, mod 11, mod 10.
    /// 000000000 passes the arithmetic but is no real number.</summary>
    public static bool IsValidGreekAfm(string afm)
    {
        if (afm == null || afm.Length != 9 || !afm.All(c => c is >= '0' and <= '9') || afm == "000000000") return false;
        var sum = 0;
        for (var i = 0; i < 8; i++) sum += (afm[i] - '0') << (8 - i);
        return sum % 11 % 10 == afm[8] - '0';
    }

    /// <summary>GSIS problems end the lookups and go to LastWarning; only cancellation throws.</summary>
    public async Task ResolveAsync(IEnumerable<DocRecord> docs, IProgress<string> progress, CancellationToken ct)
    {
        LastWarning = null;
        var pending = docs.Where(d => string.IsNullOrWhiteSpace(d.CounterpartName) && IsValidGreekAfm(d.CounterpartAfm)).ToList();
        var afms = pending.Select(d => d.CounterpartAfm).Distinct().ToList();
        // Without GSIS codes the program works on without names; the status line says so.
        if (afms.Count == 0 || !_gsis.HasCodes) return;
        var done = 0;
        foreach (var afm in afms)
        {
            bool known;
            lock (Known) known = Known.ContainsKey(afm);
            if (!known)
            {
                progress?.Report($"Επωνυμίες από τη ΓΓΠΣ… {++done}/{afms.Count}");
                try
                {
                    var name = await _gsis.GetNameAsync(afm, ct);
                    lock (Known) Known[afm] = name;
                }
                catch (Exception ex) when (ex is GsisException or HttpRequestException or XmlException
                                           || ex is OperationCanceledException && !ct.IsCancellationRequested)
                {
                    LastWarning = "Χωρίς επωνυμίες αντισυμβαλλομένων: " + (ex is GsisException ? ex.Message
                        : ex is OperationCanceledException ? "η ΓΓΠΣ δεν απάντησε." : "δεν έγινε σύνδεση με τη ΓΓΠΣ.");
                    break;
                }
            }
        }
        lock (Known)
            foreach (var d in pending)
                if (Known.TryGetValue(d.CounterpartAfm, out var n) && n != null) d.CounterpartName = n;
    }
}
