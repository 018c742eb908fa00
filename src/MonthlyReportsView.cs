/*
 * Shows a grid of clients with a strip of twelve month cells per row, marking which monthly PDF
 * reports are in the reports folder, and downloads reports for the checked clients through either
 * a direct HTTP runner or a runner that drives an embedded WebView2 page. The constructor builds
 * the controls, lays them out, sets the default period and folder, wires events and sets button
 * states. Activate or SetScope then load the client list, and Bind and RefreshMonths turn it into
 * rows and month states. RunAsync handles the checked clients one at a time and stores each result
 * in _last, while _running locks the inputs and _cts carries cancellation. The ZIP and email
 * actions use the same checked clients and the period typed in the two month boxes.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using Microsoft.Web.WebView2.WinForms;
using MyDataDocs.Core;

namespace MyDataDocs.App;

/// <summary>
/// Μηνιαίες Αναφορές πελάτη από την ΑΑΔΕ, ανά μήνα (ΜΜ_ΕΕΕΕ.pdf).
/// Η λήψη γίνεται απευθείας, ή εναλλακτικά μέσω browser.
/// </summary>
internal sealed class MonthlyReportsView : UserControl, ISectionView
{
    /// <summary>
    /// Per-month cell state: Out is outside the period or has no data, Missing has no file on disk,
    /// Existed had a file before this run, and Now was downloaded in this run.
    /// </summary>
    private enum MonthState { Out, Missing, Existed, Now }
    /// <summary>
    /// Month cell size and spacing: twelve 26-pixel cells with 9-pixel gaps span 12*26 + 11*9 = 411
    /// pixels, which fits the 435-pixel months column.
    /// </summary>
    private const int MonthCell = 26;
    private const int MonthGap = 9;

    /// <summary>
    /// Shared services: settings, settings store, log, redactor and app paths.
    /// </summary>
    private readonly AppServices _s;
    private List<ClientInfo> _clients = [];
    /// <summary>
    /// Becomes true on the first Activate, so the splitter is sized only once.
    /// </summary>
    private bool _activated;

    private readonly MaskedTextBox _from, _to;
    private readonly CheckBox _skip, _showBrowser;
    private readonly UiButton _start, _zip, _email, _changeFolder, _thisYear, _lastYear;
    private readonly Label _folderLabel;
    /// <summary>
    /// Root of the report tree. PdfPath, ZIP collection and folder opening all resolve paths under
    /// it.
    /// </summary>
    private string _folder = "";

    private readonly DataGridView _grid;
    /// <summary>
    /// Ids of checked clients. It can hold ids of clients no longer listed, so Selected filters it
    /// against _clients.
    /// </summary>
    private readonly HashSet<Guid> _checked = [];
    /// <summary>
    /// The last run's result per client id, used for the count columns, tooltips and the Now month
    /// state. Entries are removed for every client at the start of a new run that includes it.
    /// </summary>
    private readonly Dictionary<Guid, ClientReportResult> _last = [];
    /// <summary>
    /// Twelve states per client with TAXISnet credentials, index 0 being January of the year
    /// ViewYear returns. Rebuilt from scratch on every RefreshMonths.
    /// </summary>
    private readonly Dictionary<Guid, MonthState[]> _months = [];
    /// <summary>
    /// Id of the client currently being downloaded, so its row is painted highlighted with "in
    /// progress" text.
    /// </summary>
    private Guid? _runningId;
    /// <summary>
    /// Returns the hovered row index, or -1 until SetupGrid replaces it with the grid's hover
    /// tracker.
    /// </summary>
    private Func<int> _hover = () => -1;

    private readonly StatusBar _status = new();
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    private readonly SplitContainer _split = new()
    {
        Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, BackColor = Theme.Surface,
    };
    private readonly ToolTip _tip = new();
    /// <summary>
    /// Created lazily on the first browser-mode run and kept for later runs.
    /// </summary>
    private WebView2ReportBrowser? _browser;
    /// <summary>
    /// Exists only while a run is in progress. The finally block of RunAsync disposes it and sets
    /// it to null.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True for the whole of RunAsync's download phase. It disables inputs, turns Start into Stop
    /// and makes SetScope and Activate ignore new client lists.
    /// </summary>
    private bool _running;

    public bool IsBusy => _running;
    public event EventHandler? Changed;

    public MonthlyReportsView(AppServices services)
    {
        _s = services;
        Dock = DockStyle.Fill;
        Font = Theme.Body;
        BackColor = Theme.Surface;

        _from = MonthBox();
        _to = MonthBox();
        _skip = new CheckBox
        {
            Text = "Παράλειψη όσων έχουν ήδη κατέβει", AutoSize = true, Checked = true,
            Font = Theme.Table, ForeColor = Theme.Text2, Margin = new Padding(6, 9, 14, 0),
        };
        _showBrowser = new CheckBox
        {
            Text = "Με browser (εναλλακτικός τρόπος)", AutoSize = true, Checked = false,
            Font = Theme.Table, ForeColor = Theme.Text2, Margin = new Padding(0, 9, 0, 0),
        };
        _start = new UiButton("↓  Έναρξη λήψης", ButtonKind.Primary);
        _zip = new UiButton("ZIP περιόδου", ButtonKind.Secondary);
        _email = new UiButton("✉  Email στους πελάτες", ButtonKind.Dark);
        _changeFolder = new UiButton("Αλλαγή…", ButtonKind.Ghost);
        _thisYear = new UiButton("Φέτος", ButtonKind.Segment) { Selected = true };
        _lastYear = new UiButton("Πέρσι", ButtonKind.Segment);
        _folderLabel = new Label
        {
            AutoSize = false, Dock = DockStyle.Fill, Font = Theme.MonoSmall, ForeColor = Theme.Faint,
            TextAlign = ContentAlignment.MiddleLeft, Cursor = Cursors.Hand, AutoEllipsis = true, UseMnemonic = false,
        };

        _grid = ViewKit.Grid(55);

        // Layout must come before SetDefaults, because SetPeriod calls RefreshMonths, which
        // invalidates the grid. Wire comes after SetDefaults, so setting the default period does
        // not clear the "this year" segment through TextChanged.
        BuildLayout();
        SetDefaults();
        Wire();
        UpdateButtons();
    }

    /// <summary>
    /// Month entry box with a MM/YYYY mask. IncludeLiterals keeps the slash in Text, which is the
    /// form YearMonth.TryParse receives.
    /// </summary>
    private static MaskedTextBox MonthBox()
    {
        var box = new MaskedTextBox
        {
            Mask = "00/0000", Width = 62, Font = Theme.Mono, PromptChar = '_',
            TextMaskFormat = MaskFormat.IncludeLiterals,
        };
        box.BorderStyle = BorderStyle.None;
        box.InsertKeyMode = InsertKeyMode.Overwrite;
        box.Margin = new Padding(0, 9, 0, 0);
        box.TextAlign = HorizontalAlignment.Center;
        box.BackColor = Theme.Surface;
        return box;
    }

    private void BuildLayout()
    {
        var rangeField = new RangeField(_from, _to) { Padding = new Padding(10, 0, 10, 0) };
        var toolbar = ViewKit.Toolbar(
            [new SegmentGroup(_thisYear, _lastYear), rangeField, _skip, _showBrowser], [_start]);

        SetupGrid();
        _split.Panel1.Controls.Add(_grid);
        _split.Panel2.Controls.Add(_web);
        _split.Panel2.Padding = new Padding(0, 6, 0, 0);
        _split.Panel2Collapsed = true; // ο browser εμφανίζεται μόνο με το στοιχείο επιλογή

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Theme.Subtle, Padding = new Padding(24, 10, 16, 10) };
        var legend = new Panel { Dock = DockStyle.Left, Width = 400, BackColor = Theme.Subtle };
        // Draws a three-entry legend with the same PaintMonth used by the grid, each swatch 12
        // pixels wide, followed by its measured label, advancing x by the label width plus 36.
        legend.Paint += (_, e) =>
        {
            var g = e.Graphics;
            int x = 0, cy = legend.Height / 2;
            foreach (var (st, label) in new[]
            {
                (MonthState.Now, "κατέβηκε τώρα"), (MonthState.Existed, "υπήρχε ήδη"), (MonthState.Missing, "δεν έχει βγει από την ΑΑΔΕ"),
            })
            {
                PaintMonth(g, new Rectangle(x, cy - 6, 12, 12), "", st, 3);
                int w = TextRenderer.MeasureText(g, label, Theme.Small, Size.Empty, TextFormatFlags.NoPadding).Width;
                Theme.TextLeft(g, label, Theme.Small, new Rectangle(x + 18, 0, w + 2, legend.Height), Theme.Muted2);
                x += w + 36;
            }
        };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, BackColor = Theme.Subtle };
        _changeFolder.Margin = new Padding(0, 0, 8, 0);
        _zip.Margin = new Padding(0, 0, 10, 0);
        _email.Margin = Padding.Empty;
        // The FlowLayoutPanel places its controls in the order they are added, so the buttons
        // appear left to right as change folder, ZIP, email.
        actions.Controls.AddRange([_changeFolder, _zip, _email]);
        bottom.Controls.Add(_folderLabel);
        bottom.Controls.Add(legend);
        bottom.Controls.Add(actions);

        // Docked controls are laid out in reverse of their add order, so the status bar and bottom
        // panel claim the bottom edge and the toolbar claims the top before the split container
        // fills the rest.
        Controls.Add(_split);
        Controls.Add(Theme.Line(DockStyle.Top));
        Controls.Add(toolbar);
        Controls.Add(Theme.Line(DockStyle.Bottom));
        Controls.Add(bottom);
        Controls.Add(_status);

        _tip.SetToolTip(_showBrowser,
            "Κανονικά η λήψη γίνεται απευθείας από την ΑΑΔΕ, χωρίς browser (γρήγορα).\n" +
            "Τσέκαρέ το μόνο αν ο κανονικός τρόπος δεν δουλεύει: τότε το πρόγραμμα ανοίγει τη σελίδα και πατάει τα κουμπιά.");
        _tip.SetToolTip(_folderLabel, "Κλικ: άνοιγμα φακέλου");
    }

    private void SetupGrid()
    {
        _grid.CellBorderStyle = DataGridViewCellBorderStyle.None;
        // Six columns by name: the painting, tooltip and click code below find columns through
        // these names. The click handler relies on "check" being column 0.
        ViewKit.Col(_grid, "", 56, false, false, "check");
        ViewKit.Col(_grid, "Πελάτης", 200, false, true, "client");
        ViewKit.Col(_grid, "", 435, false, false, "months");
        ViewKit.Col(_grid, "Κατέβηκαν", 90, true, false, "now");
        ViewKit.Col(_grid, "Υπήρχαν", 90, true, false, "existed");
        ViewKit.Col(_grid, "Δεν βγήκαν", 112, true, false, "missing");
        _hover = ViewKit.TrackHover(_grid);
        _grid.CellPainting += Grid_CellPainting;
        _grid.CellToolTipTextNeeded += Grid_ToolTip;

        _grid.CellMouseClick += (_, e) =>
        {
            // Only left clicks on the checkbox column count, and never during a run, so the set of
            // clients being processed stays unchanged.
            if (e.ColumnIndex != 0 || e.Button != MouseButtons.Left || _running) { return; }
            if (e.RowIndex < 0)
            {
                // Header click toggles all clients with credentials: when all are checked it
                // unchecks them, otherwise it checks them. With no such clients All is true on the
                // empty sequence and nothing changes.
                bool all = Taxis().All(c => _checked.Contains(c.Id));
                foreach (var c in Taxis()) { if (all) { _checked.Remove(c.Id); } else { _checked.Add(c.Id); } }
            }
            else if (_grid.Rows[e.RowIndex].Tag is ClientInfo c && c.HasTaxis)
            {
                // HashSet.Remove returns false when the id was absent, so one call either unchecks
                // the client or falls through to checking it.
                if (!_checked.Remove(c.Id)) { _checked.Add(c.Id); }
            }
            _grid.Invalidate();
            UpdateButtons();
        };
    }

    private IEnumerable<ClientInfo> Taxis() => _clients.Where(c => c.HasTaxis);

    /// <summary>
    /// Draws one rounded month cell. The rectangle is inset by half a pixel so 1-pixel outlines
    /// land on whole pixels. Missing is only a dashed outline with no fill, and the label text is
    /// drawn only when non-empty, which lets the legend reuse it for bare swatches.
    /// </summary>
    private static void PaintMonth(Graphics g, Rectangle r, string text, MonthState st, float radius = 7)
    {
        var rect = new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1);
        switch (st)
        {
            case MonthState.Now:
                Theme.FillRound(g, rect, radius, Theme.Accent);
                break;
            case MonthState.Existed:
                Theme.FillRound(g, rect, radius, Theme.AccentSoft, Theme.AccentSoftBorder);
                break;
            case MonthState.Missing:
                using (var path = Theme.Round(rect, radius))
                using (var pen = new Pen(Theme.DotOff) { DashStyle = DashStyle.Dash, DashPattern = [2, 2] })
                {
                    g.DrawPath(pen, path);
                }
                break;
            default:
                Theme.FillRound(g, rect, radius, Theme.Surface, Theme.Hex(0xF0F1F4));
                break;
        }
        if (text.Length > 0)
        {
            Color fg = st switch
            {
                MonthState.Now => Color.White,
                MonthState.Existed => Theme.AccentText,
                MonthState.Missing => Theme.Faint,
                _ => Theme.DotOff,
            };
            TextRenderer.DrawText(g, text, Theme.MonoTiny, r, fg,
                TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// Paints every grid cell by hand. Header cells get the select-all box and the 01..12 month
    /// labels. Row cells get a background chosen by running or hover state, a bottom divider, then
    /// column-specific content.
    /// </summary>
    private void Grid_CellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        if (e.ColumnIndex < 0 || e.Graphics is null) { return; }
        var g = e.Graphics;
        var rect = e.CellBounds;
        var colName = _grid.Columns[e.ColumnIndex].Name;

        if (e.RowIndex < 0)
        {
            // The missing column's header uses 24 where the others use 6, matching the 24-pixel
            // right inset its value cells use below.
            ViewKit.PaintHeader(e, 6, colName == "missing" ? 24 : 6);
            if (colName == "check")
            {
                var taxis = Taxis().ToList();
                // The header box shows checked only when at least one client has credentials and
                // all of them are checked, and it looks disabled during a run.
                Theme.CheckBox(g, rect.X + 24, rect.Y + rect.Height / 2,
                    taxis.Count > 0 && taxis.All(c => _checked.Contains(c.Id)), !_running);
            }
            else if (colName == "months")
            {
                for (int m = 1; m <= 12; m++)
                {
                    // Month labels use the same x formula as the row cells. Month m sits at
                    // (m-1)*35 pixels from the column edge, so December starts at 385.
                    TextRenderer.DrawText(g, m.ToString("00"), Theme.MonoSmall,
                        new Rectangle(rect.X + (m - 1) * (MonthCell + MonthGap), rect.Y, MonthCell, rect.Height),
                        Theme.Muted2, TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }
            return;
        }

        // Rows without a ClientInfo tag keep default painting, because Handled stays false.
        if (_grid.Rows[e.RowIndex].Tag is not ClientInfo c) { return; }

        bool running = _runningId == c.Id;
        // The running client's row takes the accent background over hover, and hover over the
        // plain surface.
        var bg = running ? Theme.AccentSoft : (_hover() == e.RowIndex ? Theme.RowHover : Theme.Surface);
        using (var b = new SolidBrush(bg)) { g.FillRectangle(b, rect); }
        using (var pen = new Pen(Theme.RowDivider)) { g.DrawLine(pen, rect.X, rect.Bottom - 1, rect.Right, rect.Bottom - 1); }
        var result = _last.GetValueOrDefault(c.Id);

        int cy = rect.Y + rect.Height / 2;
        switch (colName)
        {
            case "check":
                Theme.CheckBox(g, rect.X + 24, cy, c.HasTaxis && _checked.Contains(c.Id), c.HasTaxis && !_running);
                break;
            case "client":
                Theme.TwoLines(g, new Rectangle(rect.X + 6, rect.Y, rect.Width - 10, rect.Height),
                    c.Name, Theme.TableBold, c.HasTaxis ? Theme.Text : Theme.Muted2,
                    c.HasTaxis ? (running ? "σε εξέλιξη…" : "ΑΦΜ " + c.Afm) : "Χωρίς κωδικούς TAXISnet",
                    Theme.MonoSmall, c.HasTaxis ? Theme.Muted2 : Theme.NewFg);
                break;
            case "months":
                // Clients without credentials, or with no entry in _months, draw all twelve cells
                // as Out.
                var states = c.HasTaxis && _months.TryGetValue(c.Id, out var ms) ? ms : null;
                for (int m = 1; m <= 12; m++)
                {
                    var st = !c.HasTaxis || states is null ? MonthState.Out : states[m - 1];
                    PaintMonth(g, new Rectangle(rect.X + (m - 1) * (MonthCell + MonthGap), cy - MonthCell / 2, MonthCell, MonthCell),
                        m.ToString("00"), st);
                }
                break;
            default:
                // The count columns show a dash until the client has a result from a run. The
                // missing column adds NotAvailable and NoFile together.
                string val = !c.HasTaxis || result is null ? "–" : colName switch
                {
                    "now" => result.Downloaded.Count.ToString(),
                    "existed" => result.Skipped.Count.ToString(),
                    _ => (result.NotAvailable.Count + result.NoFile.Count).ToString(),
                };
                var fg = colName == "now" ? Theme.AccentText : colName == "missing" ? Theme.Faint : Theme.Muted;
                Theme.TextRight(g, val, Theme.Mono, new Rectangle(rect.X, rect.Y, rect.Width - (colName == "missing" ? 24 : 8), rect.Height), fg);
                break;
        }
        // Marks the cell as painted so the grid does not draw its default content over it.
        e.Handled = true;
    }

    /// <summary>
    /// Builds the months tooltip: one line per in-range month with its state, preceded by the last
    /// run's Summary when there is one. When all months are Out, the month part is an empty string.
    /// </summary>
    private void Grid_ToolTip(object? sender, DataGridViewCellToolTipTextNeededEventArgs e)
    {
        if (e.RowIndex < 0 || _grid.Columns[e.ColumnIndex].Name != "months") { return; }
        if (_grid.Rows[e.RowIndex].Tag is not ClientInfo c || !_months.TryGetValue(c.Id, out var states)) { return; }
        // The year comes from the To box, the same year RefreshMonths uses to build the states.
        int y = ViewYear();
        e.ToolTipText = string.Join("\n", Enumerable.Range(1, 12)
            .Where(m => states[m - 1] != MonthState.Out)
            .Select(m => $"{m:00}/{y} · " + states[m - 1] switch
            {
                MonthState.Existed => "υπήρχε ήδη",
                MonthState.Now => "κατέβηκε τώρα",
                _ => "δεν έχει βγει / δεν κατέβηκε",
            }));
        if (_last.TryGetValue(c.Id, out var r))
        {
            e.ToolTipText = r.Summary() + "\n\n" + e.ToolTipText;
        }
    }

    /// <summary>Το έτος που βλέπουν οι μήνες (το «Έως»).</summary>
    private int ViewYear() => YearMonth.TryParse(_to.Text, out var b) ? b.Year : DateTime.Today.Year;

    /// <summary>Απλό προβάδισμα: ποιοι μήνες έχουν ήδη αρχείο στον δίσκο.</summary>
    private void RefreshMonths()
    {
        _months.Clear();
        // Non-short-circuit & runs both TryParse calls, so from and to are definitely assigned
        // before the range check reads them. A failure in either box only turns okRange false.
        bool okRange = YearMonth.TryParse(_from.Text, out var from) & YearMonth.TryParse(_to.Text, out var to);
        // Only one calendar year is shown. For a period from November of one year to February of
        // the next, the row shows the later year, with January and February in range and March to
        // December Out.
        int year = ViewYear();
        foreach (var c in _clients.Where(c => c.HasTaxis))
        {
            var result = _last.GetValueOrDefault(c.Id);
            var states = new MonthState[12];
            for (int m = 1; m <= 12; m++)
            {
                var ym = new YearMonth(year, m);
                // Month indexes allow comparison across years, so a period starting in an earlier
                // year still includes January of the shown year.
                if (!okRange || ym.Index < from.Index || ym.Index > to.Index) { states[m - 1] = MonthState.Out; continue; }
                // A month downloaded in the last run shows as Now even though its file now exists
                // on disk.
                if (result?.Downloaded.Contains(ym) == true) { states[m - 1] = MonthState.Now; continue; }
                // Without a fresh download, the state depends only on whether the PDF exists at
                // the path ReportPaths builds from folder, client name and month.
                states[m - 1] = File.Exists(ReportPaths.PdfPath(_folder, c.Name, ym)) ? MonthState.Existed : MonthState.Missing;
            }
            _months[c.Id] = states;
        }
        _grid.Invalidate();
    }

    /// <summary>
    /// Rebuilds all rows from _clients, then recomputes month states. Each row's Tag holds its
    /// ClientInfo, which the painting, click and tooltip handlers read.
    /// </summary>
    private void Bind()
    {
        _grid.Rows.Clear();
        // Sorting on !HasTaxis puts clients with credentials first (false sorts before true), then
        // by name without regard to case under the current culture.
        foreach (var c in _clients.OrderBy(c => !c.HasTaxis).ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // Six empty-ish cell values to match the six columns. The visible content comes from
            // custom painting, not these values.
            int r = _grid.Rows.Add("", c.Name, "", "", "", "");
            _grid.Rows[r].Tag = c;
        }
        RefreshMonths();
    }

    /// <summary>
    /// Narrows the view to the selected client when one is given, otherwise to all clients, then
    /// checks every client that has credentials. It does nothing during a run.
    /// </summary>
    public void SetScope(List<ClientInfo> clients, ClientInfo? selected)
    {
        if (_running) { return; }
        Activate(selected is not null ? [selected] : clients);
        _checked.Clear();
        foreach (var c in Taxis()) { _checked.Add(c.Id); }
        _grid.Invalidate();
        UpdateButtons();
    }

    /// <summary>
    /// Replaces the client list unless a run is in progress. On the very first call it still sizes
    /// the splitter and applies the browser checkbox to the lower panel, even during a run.
    /// </summary>
    public void Activate(List<ClientInfo> clients)
    {
        if (!_activated)
        {
            _activated = true;
            // The splitter gets 55% of the current height with a 300-pixel minimum.
            try { _split.SplitterDistance = Math.Max(300, (int)(_split.Height * 0.55)); } catch { }
            _split.Panel2Collapsed = !_showBrowser.Checked;
        }
        if (_running) { return; }
        _clients = clients;
        foreach (var c in _clients.Where(c => c.HasTaxis))
        {
            // Each client's TAXISnet username and password is registered with the shared redactor,
            // which Append applies to every progress line shown in the status bar.
            _s.Redactor.Register(c.TaxisUsername, c.TaxisPassword);
        }
        Bind();
        int missing = _clients.Count(c => !c.HasTaxis);
        // The hint about clients without credentials is written only when there are any, and it
        // can be overwritten by later status messages.
        if (missing > 0 && !_running) { _status.Text = $"{missing} πελάτες δεν έχουν κωδικούς TAXISnet. Πρόσθεσέ τους με διπλό κλικ στον πελάτη (αριστερά)."; }
        UpdateButtons();
    }

    /// <summary>
    /// Only signals the token. RunAsync notices it between clients, in the delay, or inside the
    /// runners, and its finally block resets state.
    /// </summary>
    public void CancelWork() => _cts?.Cancel();

    /// <summary>
    /// The default period runs from January of the previous month's year up to the previous month.
    /// In January this means the whole previous year, January to December.
    /// </summary>
    private void SetDefaults()
    {
        var now = DateTime.Today;
        var prev = YearMonth.FromIndex(new YearMonth(now.Year, now.Month).Index - 1);
        SetPeriod(new YearMonth(prev.Year, 1), prev);
        // A blank stored folder is replaced with ReportPaths.DefaultRoot and written to settings
        // in memory. It is not saved here.
        if (string.IsNullOrWhiteSpace(_s.Settings.ReportsFolder))
        {
            _s.Settings.ReportsFolder = ReportPaths.DefaultRoot;
        }
        SetFolder(_s.Settings.ReportsFolder);
    }

    private void SetFolder(string path)
    {
        _folder = path;
        // The label shows the layout pattern of the report tree under the root, not a real file
        // path. Clicking it opens the root itself.
        _folderLabel.Text = Path.Combine(path, "<Πελάτης>", "ΕΕΕΕ", "ΜΜ_ΕΕΕΕ.pdf");
    }

    /// <summary>
    /// Writing both boxes raises their TextChanged handlers, which clear both segment buttons and
    /// call RefreshMonths. The explicit RefreshMonths here adds one more pass.
    /// </summary>
    private void SetPeriod(YearMonth from, YearMonth to)
    {
        _from.Text = $"{from.Month:00}/{from.Year}";
        _to.Text = $"{to.Month:00}/{to.Year}";
        RefreshMonths();
    }

    private void Wire()
    {
        _thisYear.Click += (_, _) =>
        {
            var now = DateTime.Today;
            var prev = YearMonth.FromIndex(new YearMonth(now.Year, now.Month).Index - 1);
            // This year ends at the previous month. In January the previous month falls in the
            // prior year, so the period collapses to January of the current year alone.
            SetPeriod(new YearMonth(now.Year, 1), prev.Year == now.Year ? prev : new YearMonth(now.Year, 1));
            // Selection is set after SetPeriod returns, because the TextChanged handlers fired by
            // SetPeriod clear both segment buttons.
            _thisYear.Selected = true;
            _lastYear.Selected = false;
        };
        _lastYear.Click += (_, _) =>
        {
            int y = DateTime.Today.Year - 1;
            SetPeriod(new YearMonth(y, 1), new YearMonth(y, 12));
            _thisYear.Selected = false;
            _lastYear.Selected = true;
        };
        // Any typed change to either box makes the period custom and recomputes the month states.
        _from.TextChanged += (_, _) => { _thisYear.Selected = _lastYear.Selected = false; RefreshMonths(); };
        _to.TextChanged += (_, _) => { _thisYear.Selected = _lastYear.Selected = false; RefreshMonths(); };

        _changeFolder.Click += (_, _) => ChooseFolder();
        _folderLabel.Click += (_, _) => OpenFolder(_folder);
        _zip.Click += (_, _) => MakeZip();
        _email.Click += (_, _) => EmailReports();
        _start.Click += async (_, _) =>
        {
            // During a run the Start button acts as Stop. Cancelling only sets the token, so the
            // current month in progress is allowed to finish.
            if (_running) { _cts?.Cancel(); _status.Text = "Διακοπή… (ολοκληρώνεται ο τρέχων μήνας)"; return; }
            await RunAsync();
        };
        // The browser panel is visible only while the alternative mode is checked.
        _showBrowser.CheckedChanged += (_, _) => _split.Panel2Collapsed = !_showBrowser.Checked;
    }

    /// <summary>
    /// Button states derive from the number of selected clients and _running. Start stays enabled
    /// during a run so it can stop it, while period, mode, skip and folder controls are locked.
    /// </summary>
    private void UpdateButtons()
    {
        int n = Selected().Count;
        _start.Text = _running ? "■  Διακοπή" : "↓  Έναρξη λήψης";
        _start.FitWidth();
        _start.Enabled = _running || n > 0;
        _zip.Enabled = n > 0 && !_running;
        _email.Enabled = n > 0 && !_running;
        _email.Text = n > 0 ? $"✉  Email στους πελάτες · {n}" : "✉  Email στους πελάτες";
        _email.FitWidth();
        _changeFolder.Enabled = !_running;
        _from.Enabled = _to.Enabled = _thisYear.Enabled = _lastYear.Enabled = _showBrowser.Enabled = _skip.Enabled = !_running;
    }

    /// <summary>
    /// The clients that Start, ZIP and email act on: checked, still listed, and holding
    /// credentials.
    /// </summary>
    private List<ClientInfo> Selected() => _clients.Where(c => c.HasTaxis && _checked.Contains(c.Id)).ToList();

    /// <summary>
    /// Reads and checks the period from the two boxes, warning the user and returning false on a
    /// bad format or when From is after To.
    /// </summary>
    private bool ReadPeriod(out YearMonth from, out YearMonth to)
    {
        // If the first TryParse fails, || skips the second, so to must be assigned here for the
        // out parameter to be set on every path.
        to = default;
        if (!YearMonth.TryParse(_from.Text, out from) || !YearMonth.TryParse(_to.Text, out to))
        {
            MessageBox.Show(this, "Συμπλήρωσε σωστά την περίοδο (ΜΜ/ΕΕΕΕ).", "Περίοδος", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        if (from.Index > to.Index)
        {
            MessageBox.Show(this, "Το «Από» είναι μετά το «Έως».", "Περίοδος", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Runs downloads for the selected clients sequentially: it validates, confirms long jobs,
    /// creates the root folder, then calls the chosen runner per client and stores each result for
    /// display. A Failed client or cancellation stops the loop.
    /// </summary>
    private async Task RunAsync()
    {
        var clients = Selected();
        if (clients.Count == 0 || !ReadPeriod(out var from, out var to)) { return; }

        int months = YearMonth.Range(from, to).Count;
        // Above 60 client-months it asks first. The estimate is months*6+25 seconds per client in
        // browser mode, else months*2+10. For 6 clients and 12 months in direct mode that is 6*34
        // = 204 seconds, shown as 4 minutes.
        if (clients.Count * months > 60)
        {
            if (MessageBox.Show(this,
                    $"{clients.Count} πελάτες × {months} μήνες. Θα πάρει περίπου {Math.Ceiling(clients.Count * (_showBrowser.Checked ? months * 6 + 25 : months * 2 + 10) / 60.0)} λεπτά. Να ξεκινήσει;",
                    "Μηνιαίες Αναφορές", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
        }

        // The root is captured once, so all clients in this run write under the same folder.
        string root = _folder;
        try { Directory.CreateDirectory(root); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Δεν δημιουργείται ο φάκελος: " + ex.Message, "Φάκελος", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _running = true;
        UpdateButtons();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // Earlier results of these clients are dropped so their months show only disk state until
        // new results arrive.
        foreach (var c in clients) { _last.Remove(c.Id); }
        RefreshMonths();

        // Created on the UI thread, so Append runs there for each runner message.
        var log = new Progress<string>(Append);
        var results = new List<ClientReportResult>();
        bool useBrowser = _showBrowser.Checked;
        // One HttpClient with the TAXISnet handler is shared by all clients of this run and
        // disposed when the method ends. Each client gets its own AadeMonthlyReportApi over it.
        using var apiHttp = new HttpClient(TaxisnetSession.CreateHandler()) { Timeout = TimeSpan.FromSeconds(60) };
        try
        {
            if (useBrowser && _browser is null)
            {
                _status.Text = "Εκκίνηση browser…";
                bool wasCollapsed = _split.Panel2Collapsed;
                // The browser panel is shown while WebView2 starts and then returned to its
                // previous state, even if creation throws.
                _split.Panel2Collapsed = false;
                try { _browser = await WebView2ReportBrowser.CreateAsync(_web, _s.Paths.WebViewDataFolder, _s.Log); }
                finally { _split.Panel2Collapsed = wasCollapsed; }
            }

            int done = 0;
            foreach (var client in clients)
            {
                // Cancellation is checked before each client, so a stop leaves the remaining
                // clients untouched.
                if (token.IsCancellationRequested) { break; }
                done++;
                _status.Text = $"{client.Name} ({done}/{clients.Count})";
                _runningId = client.Id;

                var row = _grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(x => x.Tag is ClientInfo cl && cl.Id == client.Id);
                if (row is not null)
                {
                    // Scrolls the client's row into view. Errors from setting the scroll index are
                    // ignored.
                    try { _grid.FirstDisplayedScrollingRowIndex = row.Index; } catch { }
                }
                _grid.Invalidate();

                ClientReportResult result;
                if (useBrowser)
                {
                    result = await MonthlyReportRunner.RunClientAsync(
                        _browser!, client, from, to, root, _skip.Checked, log, token);
                }
                else
                {
                    result = await AadeApiReportRunner.RunClientAsync(
                        new AadeMonthlyReportApi(apiHttp), client, from, to, root, _skip.Checked, log, token);
                }
                results.Add(result);
                _last[client.Id] = result;
                _runningId = null;
                RefreshMonths();
                // The status keeps a per-client summary when the client was not fully available or
                // had errors.
                if (result.Status != ReportClientStatus.Available || result.Errors.Count > 0)
                {
                    _status.Text = client.Name + ": " + result.Summary();
                }
                _s.Log.Info($"Μηνιαίες Αναφορές {from}–{to}: {client.Name}: {result.Summary()}");
                // A Failed status stops the whole run rather than moving on to the next client.
                if (result.Status == ReportClientStatus.Failed) { break; }

                if (done < clients.Count)
                {
                    // Two seconds between clients, skipped after the last one. Cancelling during
                    // the wait throws OperationCanceledException, handled below as a stop.
                    await Task.Delay(2000, token);
                }
            }

            // Count of new files across the clients that finished.
            int n = results.Sum(r => r.Downloaded.Count);
            // A run stopped by a Failed client keeps that client's summary in the status.
            if (results.LastOrDefault()?.Status != ReportClientStatus.Failed)
                _status.Text = token.IsCancellationRequested
                    ? $"Διακόπηκε — {n} νέα αρχεία"
                    : $"Τέλος — {n} νέα αρχεία για {results.Count} πελάτες";
        }
        catch (OperationCanceledException) { _status.Text = "Διακόπηκε"; }
        catch (ReportBrowserException ex)
        {
            // Raised when the WebView2 browser fails to start: the error is logged and shown, and
            // no client is processed.
            _status.Text = "Δεν ξεκίνησε ο browser";
            _s.Log.Error("WebView2", ex);
            MessageBox.Show(this, ex.Message, "Μηνιαίες Αναφορές", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // Always runs, so the inputs unlock and the token source is released whether the run
            // finished, stopped or threw.
            _running = false;
            _runningId = null;
            _grid.Invalidate();
            _cts?.Dispose();
            _cts = null;
            UpdateButtons();
        }

        // The offer to open the folder depends only on new downloads. It opens the client's own
        // folder when exactly one client was selected, otherwise the root.
        int total = results.Sum(r => r.Downloaded.Count);
        if (total > 0)
        {
            if (MessageBox.Show(this, _status.Text + "\n\nΝα ανοίξει ο φάκελος;", "Μηνιαίες Αναφορές",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                OpenFolder(clients.Count == 1 ? ReportPaths.ClientFolder(root, clients[0].Name) : root);
            }
        }
    }

    /// <summary>
    /// Progress captures the UI synchronization context when it is created here, so runner messages
    /// reach the status bar on the UI thread. They pass through Redact first. A line that arrives
    /// after the run has ended is dropped, so the final status stays.
    /// </summary>
    private void Append(string line) { if (_running) { _status.Text = _s.Redactor.Redact(line); } }

    /// <summary>
    /// Lets the user pick a new root, recomputes month states against it, and saves it in settings.
    /// A save failure is only logged, and the new folder stays in use for this session.
    /// </summary>
    private void ChooseFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Φάκελος για τις Μηνιαίες Αναφορές",
            UseDescriptionForTitle = true,
            SelectedPath = _folder,
            ShowNewFolderButton = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
        SetFolder(dialog.SelectedPath);
        RefreshMonths();
        _s.Settings.ReportsFolder = dialog.SelectedPath;
        try { _s.SettingsStore.Save(_s.Settings); }
        catch (Exception ex) { _s.Log.Error("Αποθήκευση φακέλου αναφορών", ex); }
    }

    /// <summary>
    /// Zips the downloaded PDFs of the selected clients within the period. With a single client its
    /// sanitized name prefixes the suggested file name, for example "Name Μηνιαίες Αναφορές
    /// 01_Y-12_Y.zip".
    /// </summary>
    private void MakeZip()
    {
        var clients = Selected();
        if (clients.Count == 0 || !ReadPeriod(out var from, out var to)) { return; }
        var files = ReportZip.Collect(_folder, clients.Select(c => c.Name), from, to);
        if (files.Count == 0)
        {
            MessageBox.Show(this, "Δεν υπάρχουν κατεβασμένες αναφορές για αυτούς τους πελάτες και την περίοδο.",
                "ZIP", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        string prefix = clients.Count == 1 ? FileNaming.Sanitize(clients[0].Name, "Πελάτης") + " " : "";
        using var dialog = new SaveFileDialog
        {
            Filter = "ZIP (*.zip)|*.zip",
            InitialDirectory = _folder,
            FileName = $"{prefix}Μηνιαίες Αναφορές {from.Month:00}_{from.Year}-{to.Month:00}_{to.Year}.zip",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
        try
        {
            // Create returns the number of files written, which the status reports. The folder of
            // the saved ZIP is then opened.
            int n = ReportZip.Create(dialog.FileName, _folder, files);
            _status.Text = $"ZIP με {n} αρχεία: {dialog.FileName}";
            OpenFolder(Path.GetDirectoryName(dialog.FileName)!);
        }
        catch (Exception ex)
        {
            _s.Log.Error("ZIP", ex);
            MessageBox.Show(this, "Δεν φτιάχτηκε το ZIP: " + ex.Message, "ZIP", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Prepares one email per selected client, attaching only the report of the To month. Clients
    /// without that PDF are listed in a notice, and the rest go to the review form.
    /// </summary>
    private void EmailReports()
    {
        var clients = Selected();
        if (clients.Count == 0 || !ReadPeriod(out _, out var to)) { return; }

        // The sent log is read from disk, so sends recorded by earlier sessions are recognised.
        var log = new JsonDataStore<SentLog>(_s.Paths.SentLogFile).Load();
        var emails = new List<OutgoingEmail>();
        var missing = new List<string>();
        foreach (var client in clients)
        {
            var pdf = ReportPaths.PdfPath(_folder, client.Name, to);
            if (!File.Exists(pdf)) { missing.Add(client.Name); continue; }
            var email = EmailComposer.Monthly(_s.Settings, client, to, pdf);
            // An email with any log key already sent for this client is kept in the list but
            // unselected and labelled as already sent, leaving the decision to the review form.
            if (email.LogKeys.Any(k => log.WasSent(client.Id, k)))
            {
                email.Selected = false;
                email.Kind += " (έχει σταλεί)";
            }
            emails.Add(email);
        }
        if (missing.Count > 0)
        {
            MessageBox.Show(this, $"Δεν υπάρχει κατεβασμένη αναφορά {to} για: {string.Join(", ", missing)}.\nΚατέβασέ την πρώτα με «Έναρξη λήψης».",
                "Email", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        // The review form opens only when at least one client had a PDF.
        if (emails.Count > 0) { EmailReviewForm.Show(this, _s, emails); }
    }

    /// <summary>
    /// Creates the folder if needed, so Explorer always receives an existing path, then opens it in
    /// Explorer with the path quoted to survive spaces. Failures are logged, not shown.
    /// </summary>
    private void OpenFolder(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
        }
        catch (Exception ex) { _s.Log.Error("Άνοιγμα φακέλου", ex); }
    }

    /// <summary>
    /// Disposes the token source of any run in progress and the WebView2 control before the base
    /// disposal.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _cts?.Dispose();
            _web.Dispose();
        }
        base.Dispose(disposing);
    }
}
