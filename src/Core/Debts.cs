/*
 * Fetches or reads a client's AADE and KEAO debts and writes them to PDF. AadeDebtsClient logs in
 * through TaxisnetSession, downloads the page outside settlements and the settlements page, and
 * hands both to AadeDebts.Parse, which scrapes the tables with regular expressions into DebtItem
 * rows and sums them. KeaoClient reads JSON instead and maps each item into the same DebtItem
 * shape, with Columns keyed by the same header names. MarkNew compares a fresh result with the
 * previous one through Key. DebtsPdf lays items out in four fixed columns and writes the shared
 * static FooterNote on every page.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using MyDataDocs.App;

namespace MyDataDocs.Core;

/// <summary>
/// The AADE debt pages, fetched or saved from a browser, share one parser. A page holds its ΑΦΜ in
/// a &lt;span class="afm"&gt; and its debts in a &lt;table class="debts"&gt; whose header row names
/// the columns; the settlements page is marked by «displayArrangement» and its installments are in
/// &lt;table class="installments" data-for="ταυτότητα οφειλής"&gt;.
/// </summary>
public static class AadeDebts
{
    /// <summary>
    /// Both Fmt and Money use Greek number rules, where the dot groups thousands and the comma
    /// marks decimals, so 1234.56 prints as «1.234,56 €» and that text parses back to 1234.56.
    /// </summary>
    private static readonly CultureInfo El = CultureInfo.GetCultureInfo("el-GR");
    /// <summary>
    /// These header texts are the keys of each row dictionary; KeaoClient fills Columns with the
    /// same keys so rows from both sources can be shown alike.
    /// </summary>
    public const string TitleColumn = "Είδος οφειλής", AmountColumn = "Ποσό", DueColumn = "Ημ/νία λήξης", CodeColumn = "Ταυτότητα οφειλής";

    /// <summary>Greek money text, e.g. «1.234,56 €».</summary>
    public static string Fmt(decimal amount) => amount.ToString("#,##0.00", El) + " €";

    /// <summary>Marks the items that the previous result did not have; the first result is the baseline.</summary>
    public static int MarkNew(DebtsResult fresh, DebtsResult previous) => Mark(fresh.All, previous?.All);

    internal static int Mark(IEnumerable<DebtItem> fresh, IEnumerable<DebtItem> previous)
    {
        // With no previous result, known stays null and nothing is marked new. A non-null but
        // empty previous marks every fresh item new. Example: previous holds keys A and B, fresh
        // holds A and C, so only C gets IsNew and the count is 1.
        var known = previous?.Select(Key).ToHashSet();
        var n = 0;
        foreach (var d in fresh)
        {
            d.IsNew = known != null && !known.Contains(Key(d));
            if (d.IsNew) n++;
        }
        return n;
    }

    /// <summary>A debt is known by its payment code, or by what it is when it has none.</summary>
    internal static string Key(DebtItem d) => d.PaymentCode.Replace(" ", "").Length > 0
        ? d.Source + ":" + d.PaymentCode.Replace(" ", "")
        : $"{d.Source}:{d.Title}:{d.Due}:{d.Amount.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Same parsing as a fetch; only the result's Source label changes.
    /// </summary>
    public static DebtsResult ParseSaved(string freeHtml, string settledHtml, string afm)
    {
        var r = Parse(freeHtml, settledHtml, afm);
        r.Source = "αποθηκευμένη σελίδα";
        return r;
    }

    /// <summary>Either page may be missing; a page of another ΑΦΜ or without a debts table is refused.</summary>
    internal static DebtsResult Parse(string freeHtml, string settledHtml, string afm)
    {
        // One missing page is allowed, but at least one must be given.
        if (freeHtml == null && settledHtml == null) throw new InvalidDataException("Δεν δόθηκε σελίδα οφειλών.");
        var r = new DebtsResult { FetchedAt = DateTime.Now };
        foreach (var (html, regulated) in new[] { (freeHtml, false), (settledHtml, true) })
        {
            if (html == null) continue;
            // The ΑΦΜ check only runs when the page carries a nine-digit afm span; a page without
            // one is accepted. A null afm fails against any ΑΦΜ found on the page.
            var pageAfm = Regex.Match(html, @"<span[^>]*class=""afm""[^>]*>\s*(\d{9})\s*<").Groups[1].Value;
            if (pageAfm.Length > 0 && pageAfm != afm?.Trim())
                throw new InvalidDataException($"Η σελίδα είναι για τον ΑΦΜ {pageAfm}, όχι για {afm}.");
            // A page with no debts table is an error, but a debts table with only a header row
            // yields zero debts.
            var rows = Table(html, "debts") ?? throw new InvalidDataException("Η σελίδα δεν έχει πίνακα οφειλών ΑΑΔΕ.");
            foreach (var cols in rows)
            {
                // On the settlements page the title may come from a «Ρύθμιση» column instead. A
                // missing or unreadable amount becomes 0.
                var d = new DebtItem
                {
                    Source = "ΑΑΔΕ", Regulated = regulated, Columns = cols,
                    Title = cols.GetValueOrDefault(TitleColumn) ?? cols.GetValueOrDefault("Ρύθμιση") ?? "",
                    Amount = Money(cols.GetValueOrDefault(AmountColumn)),
                    Due = cols.GetValueOrDefault(DueColumn) ?? "",
                    PaymentCode = cols.GetValueOrDefault(CodeColumn) ?? "",
                };
                // Installments are matched by the data-for attribute equal to this debt's payment
                // code. When no table matches, the debt gets an empty list.
                if (regulated)
                    d.Installments = Table(html, "installments", d.PaymentCode) ?? new();
                (regulated ? r.Regulated : r.Unregulated).Add(d);
            }
        }
        // DebtsPdf.Save reads these two keys back through Get.
        r.Totals["unreg_total"] = r.Unregulated.Sum(d => d.Amount);
        r.Totals["reg_total"] = r.Regulated.Sum(d => d.Amount);
        return r;
    }

    /// <summary>
    /// Strips the euro sign before parsing. Any text that does not parse, including null, gives 0
    /// rather than an error.
    /// </summary>
    internal static decimal Money(string text) =>
        decimal.TryParse((text ?? "").Replace("€", "").Trim(), NumberStyles.Number, El, out var v) ? v : 0m;

    /// <summary>The rows of the first table of the class (and data-for), keyed by the header row.</summary>
    private static List<Dictionary<string, string>> Table(string html, string cls, string dataFor = null)
    {
        // Tables are tried in document order, and the first one that passes both filters is the
        // only one read.
        foreach (Match t in Regex.Matches(html, @"<table([^>]*)>(.*?)</table>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
        {
            var attrs = t.Groups[1].Value;
            // The class attribute must equal cls exactly in double quotes, so a table with
            // class="debts wide" is passed over.
            if (!Regex.IsMatch(attrs, $@"class=""{cls}""")) continue;
            if (dataFor != null && !attrs.Contains($@"data-for=""{dataFor}""")) continue;
            // Each row becomes its th/td cell texts, with inner tags removed, HTML entities
            // decoded and whitespace trimmed. Rows with no cells are dropped.
            var rows = Regex.Matches(t.Groups[2].Value, @"<tr[^>]*>(.*?)</tr>", RegexOptions.Singleline | RegexOptions.IgnoreCase)
                .Cast<Match>().Select(m => Regex.Matches(m.Groups[1].Value, @"<t[hd][^>]*>(.*?)</t[hd]>", RegexOptions.Singleline | RegexOptions.IgnoreCase)
                    .Cast<Match>().Select(c => WebUtility.HtmlDecode(Regex.Replace(c.Groups[1].Value, "<[^>]+>", "")).Trim()).ToList())
                .Where(cells => cells.Count > 0).ToList();
            // A matching table with no rows gives an empty list, not null, so Parse does not treat
            // it as a missing table.
            if (rows.Count == 0) return new();
            var head = rows[0];
            // The first row is the header. Short rows are padded with "", and cells beyond the
            // header are dropped. A repeated header name keeps its first column. Example: header
            // [A,B,A] with row [1,2,3] gives {A:1, B:2}.
            return rows.Skip(1).Select(cells => head.Select((h, i) => (h, v: i < cells.Count ? cells[i] : ""))
                .GroupBy(x => x.h).ToDictionary(g => g.Key, g => g.First().v)).ToList();
        }
        // Null means no table matched. Parse turns that into an error for debts and an empty list
        // for installments.
        return null;
    }
}

public static class Keao
{
    /// <summary>
    /// TryParseExact accepts any of these formats, so single-digit days and months are covered by
    /// d/M/yyyy.
    /// </summary>
    private static readonly string[] Formats = { "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd", "dd-MM-yyyy", "dd.MM.yyyy" };

    /// <summary>Null for a blank or unreadable date; never throws.</summary>
    public static DateTime? ParseDate(string text) =>
        DateTime.TryParseExact((text ?? "").Trim(), Formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
}

/// <summary>AADE debts through TAXISnet: the page outside settlements and the settlements page.</summary>
public sealed class AadeDebtsClient
{
    private readonly HttpClient _http;

    public AadeDebtsClient(HttpClient http) => _http = http;

    public async Task<DebtsResult> FetchAsync(ClientInfo c, IProgress<(int Percent, string Message)> progress, CancellationToken ct)
    {
        // Progress moves in fixed steps, 0, 30, 65 and 100, as each request finishes.
        progress?.Report((0, "σύνδεση TAXISnet…"));
        await TaxisnetSession.LoginAsync(_http, c, ct);
        var afm = Uri.EscapeDataString(c.Afm.Trim());
        progress?.Report((30, "οφειλές εκτός ρύθμισης…"));
        // The response bytes are decoded as UTF-8 whatever charset the page declares.
        var free = System.Text.Encoding.UTF8.GetString(await TaxisnetSession.GetBytesAsync(_http, "debts/free?afm=" + afm, ct));
        progress?.Report((65, "ρυθμίσεις…"));
        var settled = System.Text.Encoding.UTF8.GetString(await TaxisnetSession.GetBytesAsync(_http, "debts/settled?afm=" + afm, ct));
        progress?.Report((100, "έτοιμο"));
        // Parse errors are rethrown as AadeApiException, so callers of FetchAsync handle one
        // exception type for service and page problems.
        try { return AadeDebts.Parse(free, settled, c.Afm); }
        catch (InvalidDataException ex) { throw new AadeApiException(ex.Message); }
    }
}

/// <summary>KEAO (e-ΕΦΚΑ) debts for the client's ΑΜΚΑ or ΑΜΕ, after the TAXISnet login.</summary>
public sealed class KeaoClient
{
    public const string Base = "https://www.e-efka.gov.gr/keao/";
    private readonly HttpClient _http;

    public KeaoClient(HttpClient http) => _http = http;

    public async Task<KeaoResult> FetchAsync(ClientInfo c, IProgress<(int Percent, string Message)> progress, CancellationToken ct)
    {
        progress?.Report((0, "σύνδεση TAXISnet…"));
        await TaxisnetSession.LoginAsync(_http, c, ct);
        progress?.Report((50, "οφειλές ΚΕΑΟ…"));
        // The ΑΜΚΑ is used when it is present; otherwise the ΑΜΕ is sent, even if that is blank
        // too.
        var query = c.Amka.Trim().Length > 0 ? "amka=" + Uri.EscapeDataString(c.Amka.Trim()) : "ame=" + Uri.EscapeDataString(c.Ame.Trim());
        using var resp = await _http.GetAsync(Base + "debts?" + query, ct);
        // A 404 gets its own message about an unknown ΑΜΚΑ/ΑΜΕ; every other failure reports the
        // status code.
        if (resp.StatusCode == HttpStatusCode.NotFound) throw new AadeApiException("Ο ΑΜΚΑ/ΑΜΕ δεν βρέθηκε στο ΚΕΑΟ.");
        if (!resp.IsSuccessStatusCode) throw new AadeApiException($"Το ΚΕΑΟ απάντησε με σφάλμα (HTTP {(int)resp.StatusCode}).");
        // Property names match regardless of case, and a JSON null body becomes an empty document.
        var doc = System.Text.Json.JsonSerializer.Deserialize<KeaoDoc>(await resp.Content.ReadAsStringAsync(),
            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new KeaoDoc();
        var r = new KeaoResult { FetchedAt = DateTime.Now, Agencies = doc.Agencies };
        foreach (var x in doc.Items)
            r.Items.Add(new DebtItem
            {
                Source = "ΚΕΑΟ", Title = x.Title, Amount = x.Amount, Due = x.Due, PaymentCode = x.PaymentCode, Regulated = x.Regulated,
                Installments = x.Installments,
                Columns = new Dictionary<string, string>
                {
                    ["Φορέας"] = x.Agency, [AadeDebts.TitleColumn] = x.Title, [AadeDebts.AmountColumn] = AadeDebts.Fmt(x.Amount),
                    [AadeDebts.DueColumn] = x.Due, [AadeDebts.CodeColumn] = x.PaymentCode, ["Ρύθμιση"] = x.Regulated ? "Ναι" : "Όχι",
                },
            });
        // The totals are summed here from the items rather than taken from the response.
        r.Regulated = r.Items.Where(d => d.Regulated).Sum(d => d.Amount);
        r.Unregulated = r.Items.Where(d => !d.Regulated).Sum(d => d.Amount);
        r.Total = r.Regulated + r.Unregulated;
        progress?.Report((100, "έτοιμο"));
        return r;
    }

    /// <summary>
    /// The shape of the KEAO JSON reply. The initialisers keep the lists non-null when a key is
    /// absent.
    /// </summary>
    private sealed class KeaoDoc
    {
        public List<string> Agencies { get; set; } = new();
        public List<KeaoItem> Items { get; set; } = new();
    }

    private sealed class KeaoItem
    {
        public string Agency { get; set; } = "";
        public string Title { get; set; } = "";
        public decimal Amount { get; set; }
        public string Due { get; set; } = "";
        public string PaymentCode { get; set; } = "";
        public bool Regulated { get; set; }
        public List<Dictionary<string, string>> Installments { get; set; } = new();
    }
}

/// <summary>The debts of one source as a PDF for the client.</summary>
public static class DebtsPdf
{
    /// <summary>Written at the foot of every page (edition and licence holder).</summary>
    public static string FooterNote { get; set; } = "";

    // Arial has Greek on Windows; elsewhere a font that has it, such as DejaVu Sans.
    private static readonly string Family = Environment.OSVersion.Platform == PlatformID.Win32NT ? "Arial" : "DejaVu Sans";

    /// <summary>
    /// The file name is built from the client name and the fetch day, and FileNaming.Sanitize
    /// cleans it; the fallback text is the plain title.
    /// </summary>
    public static string FileName(ClientInfo c, DebtsResult r) =>
        FileNaming.Sanitize($"Οφειλές ΑΑΔΕ {c.Name} {r.FetchedAt:yyyy-MM-dd}", "Οφειλές ΑΑΔΕ") + ".pdf";

    public static string KeaoFileName(ClientInfo c, KeaoResult r) =>
        FileNaming.Sanitize($"Οφειλές ΚΕΑΟ {c.Name} {r.FetchedAt:yyyy-MM-dd}", "Οφειλές ΚΕΑΟ") + ".pdf";

    /// <summary>
    /// The per-side totals come from the Totals keys that Parse sets.
    /// </summary>
    public static void Save(DebtsResult r, ClientInfo c, string path) =>
        Write(path, "Οφειλές ΑΑΔΕ", c, r.FetchedAt, r.All.ToList(),
            $"Εκτός ρύθμισης {AadeDebts.Fmt(r.Get("unreg_total"))} · Σε ρύθμιση {AadeDebts.Fmt(r.Get("reg_total"))} · Σύνολο {AadeDebts.Fmt(r.GrandTotal)}");

    public static void SaveKeao(KeaoResult r, ClientInfo c, string path) =>
        Write(path, "Οφειλές ΚΕΑΟ (e-ΕΦΚΑ)", c, r.FetchedAt, r.Items,
            $"Εκτός ρύθμισης {AadeDebts.Fmt(r.Unregulated)} · Σε ρύθμιση {AadeDebts.Fmt(r.Regulated)} · Σύνολο {AadeDebts.Fmt(r.Total)}");

    private static void Write(string path, string title, ClientInfo c, DateTime at, List<DebtItem> items, string totals)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using var doc = new PdfDocument();
        doc.Info.Title = $"{title} — {c.Name}";
        XFont head = new(Family, 14, XFontStyle.Bold), bold = new(Family, 9, XFontStyle.Bold), body = new(Family, 9), small = new(Family, 7);
        // The left edges, in points, of the title, amount, due date and payment code columns. The
        // header row in newPage uses the same positions.
        double[] x = { 40, 270, 350, 420 };
        PdfPage page = null;
        XGraphics g = null;
        double y = 0;
        // Disposes the previous page's graphics before adding a page. It then draws the title,
        // fetch time, footer and column heads, and resets y to the first row at 112.
        void newPage()
        {
            g?.Dispose();
            page = doc.AddPage();
            g = XGraphics.FromPdfPage(page);
            g.DrawString($"{title} — {c.Name} (ΑΦΜ {c.Afm})", head, XBrushes.Black, 40, 50);
            g.DrawString($"Ανάκτηση {at:dd/MM/yyyy HH:mm}", body, XBrushes.Gray, 40, 68);
            g.DrawString(FooterNote, small, XBrushes.Gray, 40, page.Height - 30);
            string[] cols = { "Είδος οφειλής", "Ποσό", "Λήξη", "Ταυτότητα οφειλής" };
            for (var i = 0; i < cols.Length; i++) g.DrawString(cols[i], bold, XBrushes.Black, x[i], 95);
            y = 112;
        }
        newPage();
        foreach (var d in items)
        {
            // A new page starts once y passes 70 points above the bottom, which keeps rows clear
            // of the footer at height minus 30.
            if (y > page.Height - 70) newPage();
            // Titles over 48 characters are cut to 47 plus an ellipsis, so none is longer than 48
            // and none runs into the amount column.
            var name = d.Title.Length > 48 ? d.Title.Substring(0, 47) + "…" : d.Title;
            g.DrawString(name + (d.Regulated ? " (ρύθμιση)" : ""), body, XBrushes.Black, x[0], y);
            g.DrawString(AadeDebts.Fmt(d.Amount), body, XBrushes.Black, x[1], y);
            g.DrawString(d.Due, body, XBrushes.Black, x[2], y);
            g.DrawString(d.PaymentCode, body, XBrushes.Black, x[3], y);
            y += 16;
        }
        // The same check before the totals line, so it never lands in the footer area.
        if (y > page.Height - 70) newPage();
        g.DrawString(totals, bold, XBrushes.Black, 40, y + 10);
        // The last page's graphics are disposed before saving.
        g.Dispose();
        doc.Save(path);
    }
}
