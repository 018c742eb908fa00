/*
 * Reads clients from an Excel workbook, checks each row, and adds or updates clients from the rows
 * that pass. CreateTemplate writes the header row that Read looks for. Read maps header names to
 * columns and makes one ImportRow per non-blank row. Validate must run before Apply: it sets the
 * errors, warnings and Action that Status and WillImport read. It clears them first, so it can run
 * again, for example with another updateExisting.
 */
using ClosedXML.Excel;
using MyDataDocs.App;

namespace MyDataDocs.Core;

public enum ImportAction { New, Update, Skip }

public enum ImportStatus { Ok, Warning, Error }

/// <summary>Pending until the row's myDATA codes are tried; Unchecked when the try could not decide.</summary>
public enum MyDataCheck { Pending, Ok, NotOk, Unchecked }

/// <summary>One Excel row of the client import, with what the checks found.</summary>
public sealed class ImportRow
{
    public int RowNumber { get; set; }
    public string Afm { get; set; } = "";
    public string Name { get; set; } = "";
    public string UserId { get; set; } = "";
    public string SubscriptionKey { get; set; } = "";
    public string TaxisUsername { get; set; } = "";
    public string TaxisPassword { get; set; } = "";
    /// <summary>The ΑΜΚΑ/ΑΜΕ cell as written.</summary>
    public string AmeAmka { get; set; } = "";
    public string Email { get; set; } = "";
    /// <summary>
    /// Eleven digits are taken as an ΑΜΚΑ and anything else as an ΑΜΕ. "12345678901" gives IsAmka
    /// true and Ame "", while "12345" gives Ame "12345".
    /// </summary>
    public bool IsAmka => AmeAmka.Length == 11 && AmeAmka.All(char.IsDigit);
    public string Ame => IsAmka ? "" : AmeAmka;
    public bool HasMyData => UserId.Length > 0 && SubscriptionKey.Length > 0;
    public bool HasTaxis => TaxisUsername.Length > 0 && TaxisPassword.Length > 0;
    public List<string> Errors { get; } = new();
    internal List<string> Warnings { get; } = new();
    public ImportAction Action { get; set; }
    public MyDataCheck MyDataCheck { get; set; }

    /// <summary>A refusal by myDATA counts as an error; a check that could not run, as a warning.</summary>
    public ImportStatus Status => Errors.Count > 0 || MyDataCheck == MyDataCheck.NotOk ? ImportStatus.Error
        : Action != ImportAction.Skip && (Warnings.Count > 0 || MyDataCheck == MyDataCheck.Unchecked) ? ImportStatus.Warning
        : ImportStatus.Ok;

    public string StatusText
    {
        get
        {
            if (Errors.Count > 0) return string.Join(" · ", Errors);
            if (MyDataCheck == MyDataCheck.NotOk) return "Το myDATA απέρριψε το όνομα χρήστη ή το κλειδί";
            if (Action == ImportAction.Skip) return "Υπάρχει ήδη — παράλειψη (για αλλαγές τσέκαρε «Ενημέρωση…»)";
            // Pending falls to the last arm; NotOk never gets here, since it returned above.
            var check = !HasMyData ? "χωρίς myDATA" : MyDataCheck switch
            {
                MyDataCheck.Ok => "myDATA ✓",
                MyDataCheck.Unchecked => "myDATA: δεν ελέγχθηκε",
                _ => "έλεγχος myDATA…"
            };
            return string.Join(" · ", Warnings.Prepend(check));
        }
    }

    public bool WillImport => Status != ImportStatus.Error && Action != ImportAction.Skip;
}

/// <summary>Clients from an Excel workbook whose first row names the template's columns.</summary>
public static class ClientImport
{
    /// <summary>
    /// Read matches these header texts ignoring case and surrounding spaces, so the columns may
    /// come in any order.
    /// </summary>
    private const string AfmColumn = "ΑΦΜ", NameColumn = "Επωνυμία", UserColumn = "myDATA χρήστης", KeyColumn = "myDATA κλειδί",
        TaxisUserColumn = "TAXISnet χρήστης", TaxisPasswordColumn = "TAXISnet κωδικός", AmkaColumn = "ΑΜΚΑ/ΑΜΕ", EmailColumn = "Email";

    /// <summary>
    /// With hasMyData false and withDebts true, the columns are ΑΦΜ, Επωνυμία, the two TAXISnet
    /// columns, ΑΜΚΑ/ΑΜΕ and Email.
    /// </summary>
    private static string[] Columns(bool hasMyData, bool withDebts) =>
        new[] { AfmColumn, NameColumn }
            .Concat(hasMyData ? new[] { UserColumn, KeyColumn } : Array.Empty<string>())
            .Concat(new[] { TaxisUserColumn, TaxisPasswordColumn })
            .Concat(withDebts ? new[] { AmkaColumn } : Array.Empty<string>())
            .Append(EmailColumn).ToArray();

    public static void CreateTemplate(string path, bool hasMyData, bool withDebts)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Πελάτες");
        var cols = Columns(hasMyData, withDebts);
        for (var i = 0; i < cols.Length; i++)
        {
            ws.Cell(1, i + 1).Value = cols[i];
            // Text cells keep the leading zeros of ΑΦΜ and ΑΜΚΑ.
            ws.Column(i + 1).Style.NumberFormat.Format = "@";
        }
        ws.Row(1).Style.Font.Bold = true;
        ws.Columns().AdjustToContents();
        wb.SaveAs(path);
    }

    public static List<ImportRow> Read(string path, bool withDebts)
    {
        XLWorkbook wb;
        try { wb = new XLWorkbook(path); }
        catch (Exception ex) when (ex is not IOException || ex is FileFormatException)
        {
            throw new InvalidDataException("Το αρχείο δεν είναι βιβλίο Excel (.xlsx). Χρησιμοποίησε το template.");
        }
        using (wb)
        {
            // The first sheet with both the ΑΦΜ and Επωνυμία headers is read and returned. Sheets
            // without them are passed over, and any later sheets are ignored.
            foreach (var ws in wb.Worksheets)
            {
                var head = ws.Row(1).CellsUsed().ToDictionary(c => c.GetString().Trim(), c => c.Address.ColumnNumber, StringComparer.OrdinalIgnoreCase);
                if (!head.ContainsKey(AfmColumn) || !head.ContainsKey(NameColumn)) continue;
                string cell(IXLRow r, string col, bool trim = true)
                {
                    // An absent column reads as empty, so the optional columns may be left out of
                    // the file.
                    if (!head.TryGetValue(col, out var n)) return "";
                    var v = r.Cell(n).GetString();
                    // Only the TAXISnet password is read untrimmed, keeping any spaces at its
                    // ends.
                    return trim ? v.Trim() : v;
                }
                var rows = new List<ImportRow>();
                // RowsUsed leaves out empty rows and the filter leaves out the header. RowNumber
                // keeps the sheet's own numbering for messages.
                foreach (var r in ws.RowsUsed().Where(r => r.RowNumber() > 1))
                {
                    var afm = cell(r, AfmColumn);
                    // A number cell loses the ΑΦΜ's leading zero.
                    if (afm.Length == 8 && afm.All(char.IsDigit)) afm = "0" + afm;
                    var row = new ImportRow
                    {
                        RowNumber = r.RowNumber(), Afm = afm, Name = cell(r, NameColumn), UserId = cell(r, UserColumn),
                        SubscriptionKey = cell(r, KeyColumn), TaxisUsername = cell(r, TaxisUserColumn),
                        TaxisPassword = cell(r, TaxisPasswordColumn, trim: false), AmeAmka = withDebts ? cell(r, AmkaColumn) : "",
                        Email = cell(r, EmailColumn),
                    };
                    // Rows whose every field is blank, such as formatted but unfilled rows, are
                    // dropped.
                    if (new[] { row.Afm, row.Name, row.UserId, row.SubscriptionKey, row.TaxisUsername, row.TaxisPassword, row.AmeAmka, row.Email }.Any(v => v.Trim().Length > 0))
                        rows.Add(row);
                }
                return rows;
            }
        }
        throw new InvalidDataException("Δεν βρέθηκε φύλλο με τις στήλες του template (ΑΦΜ, Επωνυμία, …).");
    }

    /// <summary>Sets each row's errors, warnings and action against the file's other rows and the existing clients.</summary>
    public static void Validate(List<ImportRow> rows, IReadOnlyList<ClientInfo> existing, bool updateExisting)
    {
        var seen = new Dictionary<string, int>();
        foreach (var r in rows)
        {
            r.Errors.Clear();
            r.Warnings.Clear();
            // An ΑΦΜ that an existing client has, after trimming the client's, makes the row
            // Update, or Skip without updateExisting; otherwise the row is New.
            r.Action = existing.Any(c => c.Afm.Trim() == r.Afm) ? updateExisting ? ImportAction.Update : ImportAction.Skip : ImportAction.New;
            if (!AfmNameResolver.IsValidGreekAfm(r.Afm)) r.Errors.Add("Λάθος ΑΦΜ");
            if (r.Name.Length == 0) r.Errors.Add("Λείπει η επωνυμία");
            // Comparing the two bools flags a pair with exactly one half filled, such as a user
            // with no key.
            if (r.UserId.Length > 0 != r.SubscriptionKey.Length > 0) r.Errors.Add("Μισοί κωδικοί myDATA");
            if (r.TaxisUsername.Length > 0 != r.TaxisPassword.Length > 0) r.Errors.Add("Μισοί κωδικοί TAXISnet");
            // An existing client keeps its codes, so only a new one needs some.
            if (r.Action == ImportAction.New && r.UserId.Length + r.TaxisUsername.Length == 0) r.Errors.Add("Χωρίς κωδικούς myDATA ή TAXISnet");
            // Any number of digits passes here; IsAmka later tells ΑΜΚΑ from ΑΜΕ by length.
            if (r.AmeAmka.Length > 0 && !r.AmeAmka.All(char.IsDigit)) r.Errors.Add("Λάθος ΑΜΚΑ/ΑΜΕ");
            // Splits on commas, semicolons and spaces, and lists each piece for which
            // Mailer.ParseAddresses returns nothing; these only warn.
            var bad = r.Email.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Where(x => Mailer.ParseAddresses(x).Count == 0).ToList();
            if (bad.Count > 0) r.Warnings.Add("αγνοούνται τα email: " + string.Join(", ", bad));
            // The second and later rows with the same ΑΦΜ get an error naming the first row, which
            // this check leaves unmarked. Empty ΑΦΜs are not tracked.
            if (r.Afm.Length > 0 && seen.TryGetValue(r.Afm, out var first)) r.Errors.Add($"Ο ΑΦΜ υπάρχει ήδη στη γραμμή {first}");
            else if (r.Afm.Length > 0) seen[r.Afm] = r.RowNumber;
        }
    }

    /// <summary>New rows become new clients; Update rows change the client with the same ΑΦΜ.</summary>
    public static void Apply(IReadOnlyList<ImportRow> rows, List<ClientInfo> clients)
    {
        foreach (var r in rows.Where(r => r.WillImport))
        {
            // An Update row whose client is no longer in the list is added as a new client.
            var c = r.Action == ImportAction.Update ? clients.FirstOrDefault(x => x.Afm.Trim() == r.Afm) : null;
            if (c == null) clients.Add(c = new ClientInfo { Afm = r.Afm });
            c.Name = r.Name;
            // Blank codes leave the client's current ones in place.
            if (r.HasMyData) (c.UserId, c.SubscriptionKey) = (r.UserId, r.SubscriptionKey);
            if (r.HasTaxis) (c.TaxisUsername, c.TaxisPassword) = (r.TaxisUsername, r.TaxisPassword);
            // "12345678901" sets Amka and clears Ame; "12345" clears Amka and sets Ame.
            if (r.AmeAmka.Length > 0) (c.Amka, c.Ame) = (r.IsAmka ? r.AmeAmka : "", r.Ame);
            if (r.Email.Length > 0) c.Emails = string.Join(", ", Mailer.ParseAddresses(r.Email));
        }
    }

    /// <summary>
    /// The subscription key, TAXISnet password and ΑΜΚΑ of every row (an ΑΜΕ is left out), with
    /// empty ones dropped.
    /// </summary>
    public static IEnumerable<string> Secrets(IEnumerable<ImportRow> rows) =>
        rows.SelectMany(r => new[] { r.SubscriptionKey, r.TaxisPassword, r.IsAmka ? r.AmeAmka : "" }).Where(s => s.Length > 0);

    /// <summary>
    /// Update rows add no client: 10 existing clients and 3 importable New rows give 13.
    /// </summary>
    public static int CountAfter(IReadOnlyList<ImportRow> rows, int existingCount) =>
        existingCount + rows.Count(r => r.WillImport && r.Action == ImportAction.New);
}
