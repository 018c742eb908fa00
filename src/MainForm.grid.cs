/*
 * Binds fetched documents to the income and expense grids and draws them. BindGrids splits the
 * documents in scope by side, runs each list through the chip filter and search text, and applies
 * the grid's remembered sort. It then refreshes the counts, KPIs, footer, header and buttons. Each
 * grid stores its sort as a (column name, descending) tuple in its Tag. Cell painting is fully
 * custom, including a header checkbox that shows whether every visible row is checked.
 */
using MyDataDocs.Core;

namespace MyDataDocs.App;

internal sealed partial class MainForm
{
    private void BindGrids()
    {
        // Every document of every result in scope, both sides, before filtering.
        var all = Scope().SelectMany(r => r.All).ToList();
        var incomeDocs = all.Where(d => d.Side == DocSide.Income).ToList();
        var expenseDocs = all.Where(d => d.Side == DocSide.Expense).ToList();

        Bind(_incomeGrid, incomeDocs);
        Bind(_expenseGrid, expenseDocs);
        // The tab subtitles show the row counts after filter and search, not the fetched totals.
        _tabIncome.Sub = _incomeGrid.RowCount.ToString();
        _tabExpense.Sub = _expenseGrid.RowCount.ToString();
        // Also repaints the check-column header, whose box depends on the rows now bound.
        _incomeGrid.Invalidate();   // η κεφαλίδα του checkbox δείχνει αν είναι όλα τσεκαρισμένα
        _expenseGrid.Invalidate();
        // Re-highlights the chip that matches _filterIndex.
        for (var i = 0; i < _chips.Length; i++) _chips[i].Selected = i == _filterIndex;
        UpdateKpis();
        UpdateFooter();
        UpdateHeader();
        UpdateCheckedStatus();
        UpdateButtons();
    }

    /// <summary>
    /// Filter and search changes have no separate path; they rebind both grids.
    /// </summary>
    private void ApplyFilter() { BindGrids(); }

    /// <summary>Chip φίλτρου + κείμενο αναζήτησης.</summary>
    private IEnumerable<DocRecord> Filtered(IEnumerable<DocRecord> docs)
    {
        // Search is a culture-aware, case-insensitive substring match over the joined client,
        // counterpart, mark, series, number and type fields. For example, typing part of a tax
        // number finds every document whose counterpart AFM contains it.
        var q = _search.Text.Trim();
        var filter = _filterIndex;
        foreach (var d in docs)
        {
            // The chip index picks the test. Index 3 keeps documents whose PDF came back as
            // non-PDF or failed, and index 0 lets everything through.
            var pass = filter switch
            {
                1 => d.HasPdfUrl,
                2 => !d.HasPdfUrl,
                3 => d.PdfState is PdfState.NotPdf or PdfState.Failed,
                4 => d.IsCancelled,
                5 => !d.IsCancelled,
                _ => true
            };
            if (!pass) continue;
            if (q.Length > 0 && !string.Join(" ", d.ClientName, d.CounterpartAfm, d.CounterpartName, d.Mark, d.Series, d.Number,
                    d.SeriesNumber, d.InvoiceType, d.InvoiceTypeDescription).Contains(q, StringComparison.CurrentCultureIgnoreCase)) continue;
            yield return d;
        }
    }

    /// <summary>
    /// The remembered sort is reapplied to every fresh list, because DataSource is replaced each
    /// time and would otherwise come back in fetch order.
    /// </summary>
    private static void Bind(DataGridView g, IEnumerable<DocRecord> docs,
        Func<IEnumerable<DocRecord>, IEnumerable<DocRecord>> filter)
    {
        var rows = filter(docs).ToList();
        if (g.Tag is (string col, bool desc))
            rows = SortList(rows, col, desc);
        // The list holds the same DocRecord objects as _results, so a Checked toggle made through
        // the grid also shows up in the results, totals and downloads.
        g.DataSource = rows;
    }

    private void Bind(DataGridView g, IEnumerable<DocRecord> docs) => Bind(g, docs, Filtered);

    /// <summary>Κλικ σε κεφαλίδα: στη στήλη τσεκαρίσματος τσεκάρει όσα φαίνονται (ή τα ξετσεκάρει
    /// αν είναι όλα τσεκαρισμένα)· στις υπόλοιπες ταξινόμηση — πρώτο κλικ αύξουσα, ξανά κλικ αντιστροφή.</summary>
    private void Grid_Sort(object sender, DataGridViewCellMouseEventArgs e)
    {
        if (sender is not DataGridView g) return;
        var col = g.Columns[e.ColumnIndex].Name;
        // A click on the check column's header toggles the checks instead of sorting: it checks
        // the bound rows unless all are already checked.
        if (col == "Checked")
        {
            // Μόνο όσα φαίνονται με την τρέχουσα αναζήτηση
            var shown = VisibleDocs(g);
            SetCheckedVisible(g, shown.Any(d => !d.Checked));
            return;
        }
        // Caret στο τρέχον ταξινομημένο, άλλο κλικ αντιστροφή
        var desc = g.Tag is (string c, bool dsc) && c == col ? !dsc : false;
        g.Tag = (col, desc);
        // Clears the sort arrows on every column before the chosen one gets its own.
        foreach (DataGridViewColumn column in g.Columns) column.HeaderCell.SortGlyphDirection = SortOrder.None;
        // BindGrids rebinds both grids, and this grid re-sorts by the new Tag.
        BindGrids();
        g.Columns[col].HeaderCell.SortGlyphDirection = desc ? SortOrder.Descending : SortOrder.Ascending;
    }

    private static List<DocRecord> SortList(List<DocRecord> list, string col, bool desc)
    {
        // Builds the sort key from the column name, and unknown names fall back to issue date.
        // Number and Mark are left-padded with zeros to 20 characters, so digit strings sort as
        // numbers: '9' becomes …0009 and sorts before '10' as …0010.
        IComparable key(DocRecord d) => col switch
        {
            "ClientName" => d.ClientName,
            "IssueDate" => d.IssueDate,
            "InvoiceType" => d.InvoiceType,
            "InvoiceTypeDescription" => d.InvoiceTypeDescription,
            "Series" => d.Series,
            "Number" => d.Number.PadLeft(20, '0'),
            "Mark" => d.Mark.PadLeft(20, '0'),   // αριθμητική σειρά μέσω μηδενικών μπροστά
            "CounterpartAfm" => d.CounterpartAfm,
            "CounterpartName" => d.CounterpartName ?? "",
            "Net" => d.Net,
            "Vat" => d.Vat,
            "Withholdings" => d.Withholdings,
            "Gross" => d.Gross,
            "CancelledByMark" => d.CancelledByMark ?? "",
            "Pdf" => (int)d.PdfState,
            _ => d.IssueDate
        };
        return (desc ? list.OrderByDescending(key) : list.OrderBy(key)).ToList();
    }

    /// <summary>
    /// Text for the PDF pill; states without a case show nothing.
    /// </summary>
    private static string PdfText(DocRecord d) => d.PdfState switch
    {
        PdfState.NoPdfAccess => "—",
        PdfState.Available => "Διαθέσιμο",
        PdfState.Downloaded or PdfState.Exists => "✓ Κατέβηκε",
        PdfState.NotPdf => "⚠ όχι PDF",
        PdfState.Failed => "Απέτυχε",
        _ => ""
    };

    private void SetHover(DataGridView g, int row)
    {
        // Returns early when the hover row has not changed. Otherwise only the old and new rows
        // are repainted; the range checks skip -1 and rows that a rebind removed.
        var prev = _hoverRow.GetValueOrDefault(g, -1);
        if (prev == row) return;
        _hoverRow[g] = row;
        if (prev >= 0 && prev < g.RowCount) g.InvalidateRow(prev);
        if (row >= 0 && row < g.RowCount) g.InvalidateRow(row);
    }

    private void Grid_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
    {
        // Paints every cell itself and sets Handled, so the grid's own drawing never shows.
        if (sender is not DataGridView g || e.Graphics == null || e.ColumnIndex < 0) return;
        var gr = e.Graphics;
        var b = e.CellBounds;
        var col = g.Columns[e.ColumnIndex];
        var name = col.Name;
        var right = col.HeaderCell.Style.Alignment == DataGridViewContentAlignment.MiddleRight;
        // The check column gets 24 px on the left, where the checkbox is drawn; the PDF column
        // keeps 24 px on the right next to its pill.
        var padLeft = e.ColumnIndex == ColCheck ? 24 : 5;
        var padRight = name == "Pdf" ? 24 : 5;
        var r = new Rectangle(b.X + padLeft, b.Y, Math.Max(0, b.Width - padLeft - padRight), b.Height);

        // Header row (index -1): a subtle fill, a bottom divider, then either the select-all box
        // or the column title.
        if (e.RowIndex < 0)
        {
            using (var brush = new SolidBrush(Theme.Subtle)) gr.FillRectangle(brush, b);
            using (var line = new Pen(Theme.Divider)) gr.DrawLine(line, b.X, b.Bottom - 1, b.Right, b.Bottom - 1);
            if (e.ColumnIndex == ColCheck)
            {
                var shown = VisibleDocs(g);
                // The header box is ticked only when at least one row is bound and every bound row
                // is checked.
                var every = shown.Count > 0 && shown.All(d => d.Checked);
                Theme.CheckBox(gr, b.X + 24, b.Y + b.Height / 2, every, true);
            }
            else
            {
                var text = col.HeaderText;
                // The column this grid is sorted by gets an arrow after its title.
                if (g.Tag is (string c, bool desc) && c == name)   // τρέχον ταξινομημένο
                    text += desc ? "  ↓" : "  ↑";
                if (right)
                    Theme.TextRight(gr, text, Theme.SmallBold, r, Theme.Muted2);
                else
                    Theme.TextLeft(gr, text, Theme.SmallBold, r, Theme.Muted2);
            }
            e.Handled = true;
            return;
        }

        // Rows without a bound DocRecord fall back to the grid's default painting.
        if (g.Rows[e.RowIndex].DataBoundItem is not DocRecord doc) return;
        var selected = (e.State & DataGridViewElementStates.Selected) != 0;
        // Background priority: checked beats selected, and selected beats hover.
        var back = doc.Checked ? Theme.RowChecked :
            selected ? Theme.RowSelected :
            _hoverRow.GetValueOrDefault(g, -1) == e.RowIndex ? Theme.RowHover : Theme.Surface;
        using (var brush = new SolidBrush(back)) gr.FillRectangle(brush, b);
        using (var line = new Pen(Theme.RowDivider)) gr.DrawLine(line, b.X, b.Bottom - 1, b.Right, b.Bottom - 1);

        var dim = doc.IsCancelled;
        // Cancelled documents fade every text colour towards the row background by a factor of
        // 0.55.
        Color C(Color c) => dim ? Theme.Fade(c, 0.55f, back) : c;

        switch (name)
        {
            case "Checked":
                Theme.CheckBox(gr, b.X + 24, b.Y + b.Height / 2, doc.Checked, true);
                break;
            case "IssueDate":
                Theme.TextLeft(gr, doc.IssueDate?.ToString("dd/MM/yyyy") ?? "", Theme.Mono, r, C(Theme.Muted));
                break;
            case "InvoiceTypeDescription":
                // The second line carries the type code and flags for cancelled or
                // self-transmitted documents.
                Theme.TwoLines(gr, r, doc.InvoiceTypeDescription, Theme.Table, C(Theme.Text),
                    doc.InvoiceType + (doc.IsCancelled ? " · ακυρωμένο" : "") + (doc.SelfTransmitted ? " · δική διαβίβαση" : ""),
                    Theme.MonoSmall, C(Theme.Faint));
                break;
            case "Number":
                Theme.TwoLines(gr, r, doc.SeriesNumber, Theme.Mono, C(Theme.Text), doc.Mark, Theme.MonoSmall, C(Theme.Faint));
                break;
            case "CounterpartName":
                // Without a counterpart name, the AFM moves to the top line. The bottom line then
                // explains why: no ΓΓΠΣ username is configured, or the lookup returned no name.
                var hasName = !string.IsNullOrWhiteSpace(doc.CounterpartName);
                var top = hasName ? doc.CounterpartName : "ΑΦΜ " + doc.CounterpartAfm;
                var noName = string.IsNullOrWhiteSpace(_s.Settings.GsisUsername);
                var bottom = hasName ? "ΑΦΜ " + doc.CounterpartAfm : noName ? "χωρίς επωνυμία · κωδικοί ΓΓΠΣ στις Ρυθμίσεις" : "χωρίς επωνυμία ΓΓΠΣ";
                // When results from more than one client are in scope, the client name is appended
                // so the rows can be told apart.
                if (Scope().Count() > 1) bottom += " · " + doc.ClientName;
                Theme.TwoLines(gr, r, top, Theme.TableBold, C(Theme.Text), bottom, Theme.MonoSmall, C(Theme.Faint));
                break;
            case "Net":
            case "Vat":
            case "Gross":
            {
                // A credit document gets a leading minus, except on a zero value, and is drawn in
                // the error colour. A cancelled one uses the struck-through font. For example, a
                // credit note with net 100 shows −100,00.
                var value = name == "Net" ? doc.Net : name == "Vat" ? doc.Vat : doc.Gross;
                var text = (doc.IsCredit && value != 0 ? "−" : "") + value.ToString("#,##0.00", El);
                Theme.TextRight(gr, text, dim ? StrikeMono : Theme.Mono, r, C(doc.IsCredit ? Theme.ErrFg : Theme.Text));
                break;
            }
            case "Pdf":
            {
                // The pill colours follow the PDF state; states without a case draw text only, on
                // a transparent background.
                var (bg, fg) = doc.PdfState switch
                {
                    PdfState.Downloaded or PdfState.Exists => (Theme.OkBg, Theme.OkFg),
                    PdfState.Available => (Theme.AccentSoft, Theme.AccentText),
                    PdfState.NotPdf => (Theme.WarnBg, Theme.WarnFg),
                    PdfState.Failed => (Theme.ErrBg, Theme.ErrFg),
                    _ => (Color.Transparent, Theme.Faint)
                };
                Theme.Pill(gr, new Rectangle(r.X + 4, r.Y, Math.Max(0, r.Width - 4), r.Height),
                    PdfText(doc), Theme.SmallBold, bg, C(fg), 22);
                break;
            }
        }
        e.Handled = true;
    }

    private void Grid_ToolTip(object sender, DataGridViewCellToolTipTextNeededEventArgs e)
    {
        // Sets at most one tip per cell, in priority order. The PDF column gets its state text.
        // Next comes the withholding amount on Net or Gross when it is non-zero, then the
        // cancelling mark, then the self-transmitted note.
        if (sender is not DataGridView g || e.RowIndex < 0) return;
        if (g.Rows[e.RowIndex].DataBoundItem is not DocRecord d) return;
        var col = g.Columns[e.ColumnIndex].Name;
        if (col == "Pdf")
            e.ToolTipText = d.PdfState switch
            {
                PdfState.NoPdfAccess => "Δεν εκδόθηκε μέσω παρόχου",
                PdfState.Downloaded or PdfState.Exists => d.PdfPath + "\n(διπλό κλικ για άνοιγμα)",
                _ => d.PdfNote ?? ""
            };
        else if (col is "Net" or "Gross" && d.Withholdings != 0)
            e.ToolTipText = "Παρακρατήσεις: " + d.Withholdings.ToString("#,##0.00", El) + " €";
        else if (d.IsCancelled)
            e.ToolTipText = "Ακυρώθηκε με ΜΑΡΚ " + d.CancelledByMark;
        else if (d.SelfTransmitted)
            e.ToolTipText = Edition.Lite ? "Το διαβίβασε η ίδια η εταιρεία (π.χ. 14.x, 17.x) — μετράει στα έξοδα"
                : "Το διαβίβασε ο ίδιος ο πελάτης (π.χ. 14.x, 17.x) — μετράει στα έξοδα";
    }
}
