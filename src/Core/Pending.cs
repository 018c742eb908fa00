namespace MyDataDocs.Core;

// Members whose work belongs to the later issues (myDATA, GSIS, PDF/Excel, requests, monthly
// reports, debts, e-mail, import) and is not written yet.

public sealed record SelectOption(string Value, string Label);

public enum PageState { OnPage, Navigated, Failed }

public sealed class ReportBrowserException : Exception
{
    public ReportBrowserException(string message) : base(message) { }
    public ReportBrowserException(string message, Exception inner) : base(message, inner) { }
}

public interface IReportBrowser
{
    Task ResetSessionAsync(CancellationToken ct);
    Task<bool> LoginAsync(string username, string password, CancellationToken ct);
    Task OpenReportsAsync(CancellationToken ct);
    Task<IReadOnlyList<SelectOption>> GetYearOptionsAsync(CancellationToken ct);
    Task<IReadOnlyList<SelectOption>> GetMonthOptionsAsync(CancellationToken ct);
    Task SelectYearAsync(SelectOption o, CancellationToken ct);
    Task SelectMonthAsync(SelectOption o, CancellationToken ct);
    Task<bool> HasDigitalFileAsync(CancellationToken ct);
    Task DownloadDigitalFileAsync(string path, CancellationToken ct);
    Task<PageState> EnsureOnReportsAsync(CancellationToken ct);
}

public sealed class AadeDebtsClient
{
    public AadeDebtsClient(HttpClient http) { }
    public Task<DebtsResult> FetchAsync(ClientInfo c, IProgress<(int Percent, string Message)> progress, CancellationToken ct) => throw new NotImplementedException();
}

public sealed class KeaoClient
{
    public KeaoClient(HttpClient http) { }
    public Task<KeaoResult> FetchAsync(ClientInfo c, IProgress<(int Percent, string Message)> progress, CancellationToken ct) => throw new NotImplementedException();
}

public static class AadeDebts
{
    public static string Fmt(decimal amount) => throw new NotImplementedException();
    public static int MarkNew(DebtsResult fresh, DebtsResult previous) => throw new NotImplementedException();
    public static DebtsResult ParseSaved(string freeHtml, string settledHtml, string afm) => throw new NotImplementedException();
}

public static class Keao
{
    public static DateTime? ParseDate(string text) => throw new NotImplementedException();
}

public static class DebtsPdf
{
    public static string FooterNote { get; set; } = "";
    public static void Save(DebtsResult r, ClientInfo c, string path) => throw new NotImplementedException();
    public static void SaveKeao(KeaoResult r, ClientInfo c, string path) => throw new NotImplementedException();
    public static string FileName(ClientInfo c, DebtsResult r) => throw new NotImplementedException();
    public static string KeaoFileName(ClientInfo c, KeaoResult r) => throw new NotImplementedException();
}

public static partial class Mailer
{
    public static Task<(List<OutgoingEmail> Sent, List<string> Failed)> SendAsync(EmailSettings settings, IReadOnlyList<OutgoingEmail> mails,
        IProgress<string> progress = null, CancellationToken ct = default) => throw new NotImplementedException();
    public static string Friendly(Exception ex) => throw new NotImplementedException();
}

public static class EmailComposer
{
    public static string LogKey(DebtItem d) => throw new NotImplementedException();
    public static OutgoingEmail Debts(AppSettings s, ClientInfo c, DebtsResult aade, KeaoResult keao, List<string> pdfs, bool onlyNew, SentLog log) => throw new NotImplementedException();
    public static OutgoingEmail Monthly(AppSettings s, ClientInfo c, YearMonth month, string pdfPath) => throw new NotImplementedException();
    public static OutgoingEmail RequestAnswer(AppSettings s, ClientInfo c, AadeRequest r) => throw new NotImplementedException();
}

public enum ImportAction { New, Update, Skip }
public enum ImportStatus { Ok, Warning, Error }
public enum MyDataCheck { Pending, Ok, NotOk, Unchecked }

public sealed class ImportRow
{
    public int RowNumber { get; set; }
    public string Afm { get; set; } = "";
    public string Name { get; set; } = "";
    public string UserId { get; set; } = "";
    public string SubscriptionKey { get; set; } = "";
    public string TaxisUsername { get; set; } = "";
    public string TaxisPassword { get; set; } = "";
    public string AmeAmka { get; set; } = "";
    public string Email { get; set; } = "";
    public bool IsAmka => AmeAmka.Length == 11 && AmeAmka.All(char.IsDigit);
    public string Ame => IsAmka ? "" : AmeAmka;
    public bool HasMyData => UserId.Length > 0 && SubscriptionKey.Length > 0;
    public bool HasTaxis => TaxisUsername.Length > 0 && TaxisPassword.Length > 0;
    public List<string> Errors { get; } = new();
    public ImportAction Action { get; set; }
    public MyDataCheck MyDataCheck { get; set; }
    public ImportStatus Status => throw new NotImplementedException();
    public string StatusText => throw new NotImplementedException();
    public bool WillImport => throw new NotImplementedException();
}

public static class ClientImport
{
    public static List<ImportRow> Read(string path, bool withDebts) => throw new NotImplementedException();
    public static void Validate(List<ImportRow> rows, IReadOnlyList<ClientInfo> existing, bool updateExisting) => throw new NotImplementedException();
    public static void Apply(IReadOnlyList<ImportRow> rows, List<ClientInfo> clients) => throw new NotImplementedException();
    public static void CreateTemplate(string path, bool hasMyData, bool withDebts) => throw new NotImplementedException();
    public static IEnumerable<string> Secrets(IEnumerable<ImportRow> rows) => throw new NotImplementedException();
    public static int CountAfter(IReadOnlyList<ImportRow> rows, int existingCount) => throw new NotImplementedException();
}
