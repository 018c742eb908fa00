using System.Globalization;
using System.IO.Compression;

namespace MyDataDocs.Core;

/// <summary>An option of the year or month list on the AADE reports page.</summary>
public sealed record SelectOption(string Value, string Label);

public enum PageState { OnPage, Navigated, Failed }

public sealed class ReportBrowserException : Exception
{
    public ReportBrowserException(string message) : base(message) { }
    public ReportBrowserException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>The AADE «Μηνιαίες Αναφορές» page as the browser runner drives it.</summary>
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

/// <summary>A calendar month; Index counts months so that Index - 1 is the month before.</summary>
public readonly record struct YearMonth(int Year, int Month)
{
    public int Index => Year * 12 + Month - 1;

    public static YearMonth FromIndex(int index) => new(index / 12, index % 12 + 1);

    /// <summary>"MM/yyyy", as the period boxes hold it.</summary>
    public static bool TryParse(string text, out YearMonth value)
    {
        value = default;
        if (!DateTime.TryParseExact((text ?? "").Trim(), "MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return false;
        value = new YearMonth(d.Year, d.Month);
        return true;
    }

    /// <summary>Every month from one to the other, both included.</summary>
    public static List<YearMonth> Range(YearMonth from, YearMonth to) =>
        Enumerable.Range(from.Index, Math.Max(0, to.Index - from.Index + 1)).Select(FromIndex).ToList();

    public override string ToString() => $"{Month:00}/{Year:0000}";
}

/// <summary>Available: the client was reached; LoginFailed: its codes were refused (the run goes on);
/// Failed: the service could not be reached (the run stops).</summary>
public enum ReportClientStatus { Available, LoginFailed, Failed }

/// <summary>One client's months after a run.</summary>
public sealed class ClientReportResult
{
    public List<YearMonth> Downloaded { get; } = new();
    public List<YearMonth> Skipped { get; } = new();
    /// <summary>Months the service does not offer.</summary>
    public List<YearMonth> NotAvailable { get; } = new();
    /// <summary>Months offered without a file.</summary>
    public List<YearMonth> NoFile { get; } = new();
    public List<string> Errors { get; } = new();
    public ReportClientStatus Status { get; set; }

    public string Summary() => Status switch
    {
        ReportClientStatus.LoginFailed => "λάθος κωδικοί TAXISnet",
        ReportClientStatus.Failed => "αποτυχία: " + string.Join("; ", Errors),
        _ => $"{Downloaded.Count} κατέβηκαν, {Skipped.Count} υπήρχαν, {NotAvailable.Count + NoFile.Count} δεν βγήκαν"
             + (Errors.Count > 0 ? $", {Errors.Count} σφάλματα: " + string.Join("; ", Errors) : "")
    };
}

/// <summary>Where the monthly reports go: root\Πελάτης\ΕΕΕΕ\ΜΜ_ΕΕΕΕ.pdf.</summary>
public static class ReportPaths
{
    public static string DefaultRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Μηνιαίες Αναφορές ΑΑΔΕ");

    public static string ClientFolder(string root, string clientName) => Path.Combine(root, FileNaming.Sanitize(clientName, "Πελάτης"));

    public static string PdfPath(string root, string clientName, YearMonth ym) =>
        Path.Combine(ClientFolder(root, clientName), ym.Year.ToString("0000"), $"{ym.Month:00}_{ym.Year:0000}.pdf");
}

public static class ReportZip
{
    /// <summary>The downloaded reports of the clients in the period; missing folders are skipped.</summary>
    public static List<string> Collect(string root, IEnumerable<string> clientNames, YearMonth from, YearMonth to) =>
        clientNames.SelectMany(n => YearMonth.Range(from, to).Select(ym => ReportPaths.PdfPath(root, n, ym))).Where(File.Exists).ToList();

    /// <summary>Writes the files with their paths under root as entry names; gives the entry count.</summary>
    public static int Create(string zipPath, string root, List<string> files)
    {
        var full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using var zip = new ZipArchive(File.Create(zipPath), ZipArchiveMode.Create);
        foreach (var f in files)
        {
            var name = Path.GetFullPath(f).Substring(full.Length);
            using var entry = zip.CreateEntry(name.Replace(Path.DirectorySeparatorChar, '/')).Open();
            using var src = File.OpenRead(f);
            src.CopyTo(entry);
        }
        return files.Count;
    }
}

/// <summary>AADE «Μηνιαία Ενημέρωση» through TAXISnet: the months offered for a year and each month's PDF.</summary>
public sealed class AadeMonthlyReportApi
{
    private readonly HttpClient _http;
    private readonly Dictionary<int, Dictionary<int, bool>> _years = new();

    public AadeMonthlyReportApi(HttpClient http) => _http = http;

    public Task<bool> LoginAsync(string user, string password, CancellationToken ct) =>
        TaxisnetSession.LoginAsync(_http, user, password, ct);

    /// <summary>Month → whether it has a file, for the months the service offers.</summary>
    public async Task<Dictionary<int, bool>> MonthsAsync(int year, CancellationToken ct)
    {
        if (_years.TryGetValue(year, out var m)) return m;
        var list = await TaxisnetSession.GetJsonAsync<List<ReportMonth>>(_http, $"reports/months?year={year}", ct) ?? new();
        return _years[year] = list.ToDictionary(x => x.Month, x => x.File);
    }

    public async Task DownloadAsync(YearMonth ym, string path, CancellationToken ct)
    {
        var bytes = await TaxisnetSession.GetBytesAsync(_http, $"reports/pdf?year={ym.Year}&month={ym.Month}", ct);
        if (!PdfDownloader.StartsAsPdf(bytes)) throw new AadeApiException("Η ΑΑΔΕ δεν έστειλε PDF.");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, bytes);
    }

    private sealed class ReportMonth
    {
        public int Month { get; set; }
        public bool File { get; set; }
    }
}

/// <summary>Runs the months of one client through the direct path.</summary>
public static class AadeApiReportRunner
{
    public static async Task<ClientReportResult> RunClientAsync(AadeMonthlyReportApi api, ClientInfo client, YearMonth from, YearMonth to,
        string root, bool skipExisting, IProgress<string> log, CancellationToken ct)
    {
        var result = new ClientReportResult();
        try
        {
            log?.Report($"{client.Name}: σύνδεση TAXISnet…");
            if (!await api.LoginAsync(client.TaxisUsername.Trim(), client.TaxisPassword, ct))
            {
                result.Status = ReportClientStatus.LoginFailed;
                return result;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            result.Status = ReportClientStatus.Failed;
            result.Errors.Add(ex is AadeApiException ? ex.Message : "σύνδεση με ΑΑΔΕ — " + ex.Message);
            return result;
        }
        foreach (var ym in YearMonth.Range(from, to))
        {
            ct.ThrowIfCancellationRequested();
            var path = ReportPaths.PdfPath(root, client.Name, ym);
            if (skipExisting && File.Exists(path)) { result.Skipped.Add(ym); continue; }
            try
            {
                log?.Report($"{client.Name}: {ym}…");
                var months = await api.MonthsAsync(ym.Year, ct);
                if (!months.TryGetValue(ym.Month, out var hasFile)) result.NotAvailable.Add(ym);
                else if (!hasFile) result.NoFile.Add(ym);
                else
                {
                    await api.DownloadAsync(ym, path, ct);
                    result.Downloaded.Add(ym);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                result.Errors.Add($"{ym}: {ex.Message}");
            }
        }
        return result;
    }
}

/// <summary>Runs the months of one client through the AADE pages in a browser.</summary>
public static class MonthlyReportRunner
{
    private static readonly string[] MonthNames =
        { "Ιανουάριος", "Φεβρουάριος", "Μάρτιος", "Απρίλιος", "Μάιος", "Ιούνιος", "Ιούλιος", "Αύγουστος", "Σεπτέμβριος", "Οκτώβριος", "Νοέμβριος", "Δεκέμβριος" };

    public static async Task<ClientReportResult> RunClientAsync(IReportBrowser browser, ClientInfo client, YearMonth from, YearMonth to,
        string root, bool skipExisting, IProgress<string> log, CancellationToken ct)
    {
        var result = new ClientReportResult();
        try
        {
            log?.Report($"{client.Name}: σύνδεση TAXISnet…");
            await browser.ResetSessionAsync(ct);
            if (!await browser.LoginAsync(client.TaxisUsername.Trim(), client.TaxisPassword, ct))
            {
                result.Status = ReportClientStatus.LoginFailed;
                return result;
            }
            await browser.OpenReportsAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            result.Status = ReportClientStatus.Failed;
            result.Errors.Add(ex.Message);
            return result;
        }
        var first = true;
        foreach (var ym in YearMonth.Range(from, to))
        {
            ct.ThrowIfCancellationRequested();
            var path = ReportPaths.PdfPath(root, client.Name, ym);
            if (skipExisting && File.Exists(path)) { result.Skipped.Add(ym); continue; }
            try
            {
                if (!first && await browser.EnsureOnReportsAsync(ct) == PageState.Failed)
                {
                    result.Status = ReportClientStatus.Failed;
                    result.Errors.Add($"{ym}: χάθηκε η σελίδα των Μηνιαίων Αναφορών");
                    break;
                }
                first = false;
                log?.Report($"{client.Name}: {ym}…");
                var year = (await browser.GetYearOptionsAsync(ct))?.FirstOrDefault(o => o.Value == ym.Year.ToString() || o.Label == ym.Year.ToString());
                if (year == null) { result.NotAvailable.Add(ym); continue; }
                await browser.SelectYearAsync(year, ct);
                var month = (await browser.GetMonthOptionsAsync(ct))?.FirstOrDefault(o =>
                    int.TryParse(o.Value, out var m) && m == ym.Month || o.Label.StartsWith(MonthNames[ym.Month - 1], StringComparison.CurrentCultureIgnoreCase));
                if (month == null) { result.NotAvailable.Add(ym); continue; }
                await browser.SelectMonthAsync(month, ct);
                if (!await browser.HasDigitalFileAsync(ct)) { result.NoFile.Add(ym); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                await browser.DownloadDigitalFileAsync(path, ct);
                result.Downloaded.Add(ym);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                result.Errors.Add($"{ym}: {ex.Message}");
            }
        }
        return result;
    }
}
