/*
 * Works out export paths, downloads the documents' PDFs a few at a time and writes the documents
 * to an Excel workbook. PdfPath gives the path that is paired with each DocRecord passed to
 * DownloadAllAsync, and the downloader records each record's PdfState, PdfPath and PdfNote. The
 * exporter writes PdfPath, or PdfUrl when there is no path, in the PDF column, so an export made
 * after the downloads shows the saved files.
 */
using System.Globalization;
using ClosedXML.Excel;

namespace MyDataDocs.Core;

/// <summary>Where exported files go: Πελάτης\ΕΕΕΕ-ΜΜ\Έσοδα|Έξοδα\… under the export folder.</summary>
public static class FileNaming
{
    /// <summary>
    /// The platform's invalid file-name characters plus the ones Windows forbids, so a name is cut
    /// the same way on whatever system builds it.
    /// </summary>
    private static readonly char[] Bad = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToArray();

    /// <summary>A name that every file system takes: bad characters become '_', no leading or
    /// trailing dots or spaces; the fallback when nothing is left.</summary>
    public static string Sanitize(string name, string fallback)
    {
        // Null counts as empty. Each listed or control character becomes '_', then spaces and dots
        // are trimmed from both ends: " a:b. " gives "a_b".
        var s = new string((name ?? "").Select(c => Bad.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim(' ', '.');
        // A name of only underscores and spaces gives the fallback; "???" turns into "___", which
        // counts as nothing. Otherwise s is returned with its underscores.
        return s.Trim('_', ' ').Length == 0 ? fallback : s;
    }

    public static string PdfPath(string exportFolder, string clientName, DocRecord d)
    {
        // Undated documents share one folder in place of a month folder.
        var month = d.IssueDate?.ToString("yyyy-MM", CultureInfo.InvariantCulture) ?? "χωρίς ημερομηνία";
        // Date, series-number and mark are joined by '_'. A date of 2024-03-05 and series "Α/12"
        // give "2024-03-05_Α_12_" followed by the mark and ".pdf". With no date, the name starts
        // with '_'.
        var file = Sanitize($"{d.IssueDate:yyyy-MM-dd}_{d.SeriesNumber}_{d.Mark}", d.Mark) + ".pdf";
        return Path.Combine(exportFolder, Sanitize(clientName, "Πελάτης"), month, d.Side == DocSide.Income ? "Έσοδα" : "Έξοδα", file);
    }

    /// <summary>
    /// The workbook sits in the client's folder, above the month folders, and its name carries both
    /// ends of the range.
    /// </summary>
    public static string ExcelPath(string exportFolder, string clientName, DateTime from, DateTime to) =>
        Path.Combine(exportFolder, Sanitize(clientName, "Πελάτης"),
            $"myDATA_{from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}_{to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}.xlsx");
}

public readonly record struct PdfProgress(int Done, int Total);

/// <summary>Downloads the providers' PDFs and leaves each document's state, path and note as it goes.</summary>
public sealed class PdfDownloader
{
    private readonly HttpClient _http;
    private readonly ILog _log;

    /// <summary>The third argument is not used by this build.</summary>
    public PdfDownloader(HttpClient http, ILog log, object unused)
    {
        _http = http;
        _log = log;
    }

    public int MaxParallel { get; set; } = 4;

    /// <summary>
    /// Starts one task per item at once. The semaphore lets at most MaxParallel of them download
    /// together, and Interlocked counts the finished ones across threads.
    /// </summary>
    public async Task DownloadAllAsync(IReadOnlyList<(DocRecord Doc, string Path)> items, IProgress<PdfProgress> progress, CancellationToken ct)
    {
        using var gate = new SemaphoreSlim(Math.Max(1, MaxParallel));
        var done = 0;
        await Task.WhenAll(items.Select(async item =>
        {
            // The wait is outside the try, so a cancelled wait, which took no slot, never releases
            // one.
            await gate.WaitAsync(ct);
            try { await DownloadAsync(item.Doc, item.Path, ct); }
            finally { gate.Release(); }
            // Reported for every finished item, failed or skipped too, because DownloadAsync
            // records the caught failures on the record instead of throwing.
            progress?.Report(new PdfProgress(Interlocked.Increment(ref done), items.Count));
        }));
    }

    private async Task DownloadAsync(DocRecord d, string path, CancellationToken ct)
    {
        // A valid PDF already at the path is kept and no request is made. A non-PDF file there is
        // replaced if the download succeeds.
        if (FileIsPdf(path))
        {
            d.PdfState = PdfState.Exists;
            d.PdfPath = path;
            return;
        }
        try
        {
            using var resp = await _http.GetAsync(d.PdfUrl, ct);
            if (!resp.IsSuccessStatusCode)
            {
                Fail(d, $"Ο πάροχος απάντησε με σφάλμα (HTTP {(int)resp.StatusCode})");
                return;
            }
            var bytes = await resp.Content.ReadAsByteArrayAsync();
            // A reply that is not a PDF, such as an HTML page, is not written. The note gives its
            // media type and the link.
            if (!StartsAsPdf(bytes))
            {
                d.PdfState = PdfState.NotPdf;
                d.PdfNote = $"Ο πάροχος έστειλε {resp.Content.Headers.ContentType?.MediaType ?? "άλλο αρχείο"} αντί για PDF — άνοιξέ το από τον σύνδεσμο: {d.PdfUrl}";
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            d.PdfState = PdfState.Downloaded;
            d.PdfPath = path;
            d.PdfNote = null;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException
                                   || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            _log.Error("PDF " + d.Mark, ex);
            // A TaskCanceledException while ct is not cancelled is the HttpClient timeout. A
            // cancellation through ct is not caught and ends the downloads.
            Fail(d, ex is TaskCanceledException ? "Ο πάροχος δεν απάντησε" : ex.Message);
        }
    }

    private static void Fail(DocRecord d, string note)
    {
        d.PdfState = PdfState.Failed;
        d.PdfNote = note;
    }

    internal static bool StartsAsPdf(byte[] b) => b.Length >= 5 && b[0] == '%' && b[1] == 'P' && b[2] == 'D' && b[3] == 'F' && b[4] == '-';

    /// <summary>The file exists and starts with "%PDF-"; never throws.</summary>
    public static bool FileIsPdf(string path)
    {
        try
        {
            if (!File.Exists(path)) return false;
            var head = new byte[5];
            using var fs = File.OpenRead(path);
            // A file shorter than five bytes reads fewer bytes and counts as no PDF.
            return fs.Read(head, 0, 5) == 5 && StartsAsPdf(head);
        }
        catch (Exception) { return false; }
    }
}

/// <summary>One workbook per fetch result: a sheet per side with the grid's columns and a totals row.</summary>
public static class ExcelExporter
{
    private static readonly string[] Headers =
        { "Ημ/νία", "Τύπος", "Περιγραφή", "Σειρά-Αριθμός", "ΜΑΡΚ", "ΑΦΜ", "Αντισυμβαλλόμενος", "Καθαρό", "ΦΠΑ", "Παρακρατήσεις", "Σύνολο", "Ακυρώθηκε", "PDF" };

    public static void Export(string path, FetchResult r)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using var wb = new XLWorkbook();
        Sheet(wb.AddWorksheet("Έσοδα"), r.Income);
        Sheet(wb.AddWorksheet("Έξοδα"), r.Expenses);
        wb.SaveAs(path);
    }

    private static void Sheet(IXLWorksheet ws, List<DocRecord> docs)
    {
        for (var c = 0; c < Headers.Length; c++) ws.Cell(1, c + 1).Value = Headers[c];
        ws.Row(1).Style.Font.Bold = true;
        var row = 2;
        // Credits count negative, as in the grid.
        decimal sign(DocRecord d) => d.IsCredit ? -1 : 1;
        // Ordered by date with undated documents first; their date cell stays empty.
        foreach (var d in docs.OrderBy(x => x.IssueDate))
        {
            if (d.IssueDate is { } date) { ws.Cell(row, 1).Value = date; ws.Cell(row, 1).Style.DateFormat.Format = "dd/MM/yyyy"; }
            ws.Cell(row, 2).Value = d.InvoiceType;
            ws.Cell(row, 3).Value = d.InvoiceTypeDescription;
            ws.Cell(row, 4).Value = d.SeriesNumber;
            ws.Cell(row, 5).Value = d.Mark;
            ws.Cell(row, 6).Value = d.CounterpartAfm;
            ws.Cell(row, 7).Value = d.CounterpartName ?? "";
            // A credit with Net 100 is written as -100.
            ws.Cell(row, 8).Value = sign(d) * d.Net;
            ws.Cell(row, 9).Value = sign(d) * d.Vat;
            ws.Cell(row, 10).Value = sign(d) * d.Withholdings;
            ws.Cell(row, 11).Value = sign(d) * d.Gross;
            ws.Cell(row, 12).Value = d.IsCancelled ? "ΝΑΙ " + d.CancelledByMark : "";
            ws.Cell(row, 13).Value = d.PdfPath ?? d.PdfUrl ?? "";
            row++;
        }
        // The totals leave out cancelled documents, like the grid's footer.
        var kept = docs.Where(d => !d.IsCancelled).ToList();
        ws.Cell(row, 7).Value = "Σύνολο (χωρίς ακυρωμένα)";
        // An invoice of 100, a credit of 30 and a cancelled invoice of 50 give a total of 70.
        ws.Cell(row, 8).Value = kept.Sum(d => sign(d) * d.Net);
        ws.Cell(row, 9).Value = kept.Sum(d => sign(d) * d.Vat);
        ws.Cell(row, 10).Value = kept.Sum(d => sign(d) * d.Withholdings);
        ws.Cell(row, 11).Value = kept.Sum(d => sign(d) * d.Gross);
        ws.Row(row).Style.Font.Bold = true;
        ws.Range(2, 8, row, 11).Style.NumberFormat.Format = "#,##0.00";
        ws.Columns().AdjustToContents();
    }
}
