using System.Net;
using System.Text.Json;

namespace MyDataDocs.Core;

/// <summary>A TAXISnet or AADE failure whose message is shown to the user as it is.</summary>
public sealed class AadeApiException : Exception
{
    public AadeApiException(string message) : base(message) { }
}

/// <summary>
/// The TAXISnet session that the requests, debts and monthly-report clients share: a handler that
/// keeps the session cookie, follows redirects and goes through the services setting; the login;
/// and the JSON calls behind it.
/// </summary>
public static class TaxisnetSession
{
    public const string Base = "https://www1.aade.gr/taxisnet/";

    public static HttpMessageHandler CreateHandler() =>
        ServiceRouting.Wrap(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = true, UseCookies = true });

    /// <summary>False for wrong codes; other failures throw.</summary>
    public static async Task<bool> LoginAsync(HttpClient http, string user, string password, CancellationToken ct)
    {
        using var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = user, ["password"] = password });
        using var resp = await http.PostAsync(Base + "login", form, ct);
        if (resp.StatusCode == HttpStatusCode.Unauthorized) return false;
        Check(resp);
        return true;
    }

    /// <summary>The client's login; wrong codes end the client's fetch with the user's message.</summary>
    public static async Task LoginAsync(HttpClient http, ClientInfo c, CancellationToken ct)
    {
        if (!await LoginAsync(http, c.TaxisUsername.Trim(), c.TaxisPassword, ct))
            throw new AadeApiException("Λάθος όνομα χρήστη ή κωδικός TAXISnet.");
    }

    /// <summary>A call behind the login, read as JSON.</summary>
    public static async Task<T> GetJsonAsync<T>(HttpClient http, string path, CancellationToken ct)
    {
        using var resp = await http.GetAsync(Base + path, ct);
        Check(resp);
        var text = await resp.Content.ReadAsStringAsync();
        try { return JsonSerializer.Deserialize<T>(text, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
        catch (JsonException) { throw new AadeApiException("Η ΑΑΔΕ έστειλε απάντηση που δεν διαβάζεται."); }
    }

    public static async Task<byte[]> GetBytesAsync(HttpClient http, string path, CancellationToken ct)
    {
        using var resp = await http.GetAsync(Base + path, ct);
        Check(resp);
        return await resp.Content.ReadAsByteArrayAsync();
    }

    private static void Check(HttpResponseMessage resp)
    {
        if (resp.IsSuccessStatusCode) return;
        throw new AadeApiException(resp.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "Η σύνδεση TAXISnet έληξε ή δεν έγινε.",
            HttpStatusCode.Forbidden => "Ο χρήστης TAXISnet δεν έχει πρόσβαση σε αυτόν τον ΑΦΜ.",
            _ => $"Η ΑΑΔΕ απάντησε με σφάλμα (HTTP {(int)resp.StatusCode})."
        });
    }
}

/// <summary>The taxpayer's requests to AADE («Αιτήματα»), read through TAXISnet.</summary>
public sealed class AadeRequestsClient
{
    private readonly HttpClient _http;

    public AadeRequestsClient(HttpClient http) => _http = http;

    public Task<bool> LoginAsync(string user, string password, CancellationToken ct) => TaxisnetSession.LoginAsync(_http, user, password, ct);

    /// <summary>Selects the ΑΦΜ whose requests are read next.</summary>
    public Task GetUserAsync(string afm, CancellationToken ct) =>
        TaxisnetSession.GetJsonAsync<JsonElement>(_http, "requests/user?afm=" + Uri.EscapeDataString(afm ?? ""), ct);

    public async Task<List<AadeRequest>> ListAsync(CancellationToken ct) =>
        await TaxisnetSession.GetJsonAsync<List<AadeRequest>>(_http, "requests/list", ct) ?? new List<AadeRequest>();

    /// <summary>
    /// With no previous list the fresh one is the baseline, unflagged. Otherwise a case number not
    /// seen before is "new"; a changed status or answer is "changed" (answered when it now has an
    /// answer that it did not have), and only a changed status records the previous one; an
    /// unchanged item keeps its stored flag and dates.
    /// </summary>
    public static (List<AadeRequest> Merged, int New, int Changed, int Answered) Merge(List<AadeRequest> previous, List<AadeRequest> fresh, DateTime now)
    {
        int added = 0, changed = 0, answered = 0;
        var old = (previous ?? new List<AadeRequest>()).GroupBy(r => r.CaseNumber).ToDictionary(g => g.Key, g => g.First());
        foreach (var r in fresh)
        {
            r.Flag = "";
            r.FirstSeen = now;
            if (previous == null) continue;
            if (!old.TryGetValue(r.CaseNumber, out var p))
            {
                r.Flag = "new";
                added++;
                continue;
            }
            r.FirstSeen = p.FirstSeen;
            var statusChanged = r.Status != p.Status;
            (r.PrevStatus, r.StatusChangedAt) = statusChanged ? (p.Status, now) : (p.PrevStatus, p.StatusChangedAt);
            if (statusChanged || r.AnswerText != p.AnswerText)
            {
                r.Flag = "changed";
                changed++;
                if (r.IsAnswered && r.AnswerText != p.AnswerText) answered++;
            }
            else r.Flag = p.Flag;
        }
        return (fresh, added, changed, answered);
    }
}
