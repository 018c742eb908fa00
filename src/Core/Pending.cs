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
