/*
 * Shows the stored debts of the clients in scope from two sources, ΑΑΔΕ and ΚΕΑΟ, in one grid,
 * with summary cards, a detail pane and an email draft panel beside it. Data is loaded from a JSON
 * store and saved again after each fetch, error or imported page. SetScope and the filter buttons
 * call Bind, which rebuilds the grid and cards and then calls ShowDetails and BuildDraft for the
 * current row. FetchAsync walks the clients one at a time, stores each result, rebinds and raises
 * Changed. Sending goes through Mailer, and a sent log decides which new debts still count as
 * unsent.
 */
using System.Text;
using ClosedXML.Excel;
using MyDataDocs.Core;

namespace MyDataDocs.App;

internal sealed class DebtsView : UserControl, ISectionView
{
    /// <summary>
    /// Shared services used here for paths, settings, logging, redaction and email templates.
    /// </summary>
    private readonly AppServices _s;
    /// <summary>
    /// The debts of every client keyed by client id; replaced only by loading the store, and
    /// SetScope skips that reload while a fetch is running.
    /// </summary>
    public DebtsData Data { get; private set; }
    private readonly JsonDataStore<DebtsData> _store;
    private List<ClientInfo> _clients = new();
    private ClientInfo? _selected;

    // ── Στοιχεία
    private readonly UiButton _fetch, _excel, _more;
    private readonly ContextMenuStrip _moreMenu;
    private readonly UiButton[] _src;       // Όλες / ΑΑΔΕ / ΚΕΑΟ
    /// <summary>
    /// Index into _src: 0 shows both sources, 1 only ΑΑΔΕ and 2 only ΚΕΑΟ; Bind and the cards test
    /// it against 1 and 2.
    /// </summary>
    private int _srcIndex;
    private readonly Toggle _onlyNew;
    private readonly KpiCard _kOver, _kReg, _kNew, _kDue;
    private readonly DataGridView _grid, _inst, _hist;
    private readonly UiButton _tInst, _tHist;
    private readonly Panel _detailBody;
    /// <summary>
    /// Returns the grid row under the mouse, so CellPainting can paint a hover background for that
    /// row.
    /// </summary>
    private Func<int>? _hover;
    /// <summary>
    /// The item whose payment code was just copied; its button shows a tick until _copiedTimer
    /// clears it.
    /// </summary>
    private DebtItem? _copied;
    /// <summary>
    /// One-shot timer, 1.5 seconds, that ends the tick state of the copy button.
    /// </summary>
    private readonly System.Windows.Forms.Timer _copiedTimer;

    // ── Email
    private readonly TextBox _to, _subject;
    private readonly ComboBox _template;
    private readonly TextBox _body;
    private readonly AttachList _attach;
    private readonly UiButton _send, _allNew;
    private readonly Label _draftFor;
    /// <summary>
    /// The email being edited for the current client, or null when no client or no stored result
    /// exists.
    /// </summary>
    private OutgoingEmail? _draft;
    /// <summary>
    /// Set while BuildDraft fills the template list, so the SelectedIndexChanged handler does not
    /// apply a template to a half-built draft.
    /// </summary>
    private bool _fillingDraft;
    private readonly StatusBar _status;
    /// <summary>
    /// The progress bar lives inside the status bar, so showing or hiding it never changes the
    /// layout.
    /// </summary>
    private ProgressBar _bar => _status.Progress;
    private readonly ToolTip _tip = new();
    /// <summary>
    /// Exists only while FetchAsync runs; the fetch button and CancelWork cancel through it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True for the whole fetch; UpdateButtons and SetScope read it to block exports, sends and
    /// store reloads.
    /// </summary>
    public bool IsBusy { get; private set; }
    public event EventHandler? Changed;
    public void ShowOnlyNew() => _onlyNew.Checked = true;

    /// <summary>
    /// Grid row tag linking the shown item to its client, so handlers never have to parse cell
    /// text.
    /// </summary>
    private sealed record Row(ClientInfo Client, DebtItem Item);
    /// <summary>
    /// Wraps a template for the ComboBox, which displays items through ToString, so the list shows
    /// template names.
    /// </summary>
    private sealed record TemplateItem(EmailTemplate T)
    {
        public override string ToString() => T.Name;
    }

    public DebtsView(AppServices s)
    {
        _s = s;
        _store = new JsonDataStore<DebtsData>(s.Paths.DebtsFile);
        // Debts are loaded once here and again in SetScope when no fetch is running.
        Data = _store.Load();
        Dock = DockStyle.Fill;

        _fetch = UiButton.Primary("↻  Άντληση οφειλών", width: 156);
        _excel = UiButton.Secondary("Excel");
        _more = UiButton.Ghost("⋯");

        _moreMenu = new ContextMenuStrip();

        _src = new[] { UiButton.Seg("Όλες"), UiButton.Seg("ΑΑΔΕ"), UiButton.Seg("ΚΕΑΟ") };
        _onlyNew = new Toggle("Μόνο νέες");

        _kOver = new KpiCard("ΟΦΕΙΛΕΣ");
        _kReg = new KpiCard("ΡΥΘΜΙΖΟΜΕΝΑ");
        _kNew = new KpiCard("ΝΕΕΣ");
        _kDue = new KpiCard("ΛΗΓΟΥΝ ΣΕ Ε’ERA");

        _grid = ViewKit.Grid();
        _inst = ViewKit.Grid();
        _hist = ViewKit.Grid();

        _tInst = UiButton.Seg("Αναλυτικό");
        _tHist = UiButton.Seg("Ιστορικό ανακτήσεων");

        _detailBody = new Panel { Dock = DockStyle.Bottom, Height = 170 };   // 0 = κρυφό

        _to = ViewKit.MakeBox(); _to.PlaceholderText = "χωρίς email — γράψ' το εδώ ή στον πελάτη (Διόρθωση)";
        _subject = ViewKit.MakeBox();
        _template = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Body, Dock = DockStyle.Fill };
        _body = ViewKit.MakeBox(true);
        _attach = new AttachList { Dock = DockStyle.Bottom };
        _send = UiButton.Primary("Επανυποβολή", width: 140);
        _allNew = UiButton.Primary("Επανυποβολή", width: 120);
        _draftFor = new Label { Dock = DockStyle.Top, Height = 22, Font = Theme.Small, ForeColor = Theme.Muted,
            BackColor = Theme.PanelRight, UseMnemonic = false };
        _status = new StatusBar();
        _copiedTimer = new System.Windows.Forms.Timer { Interval = 1500 };

        // Build must run before Wire, because the grid handlers look up columns by the names Build
        // gives them.
        Build();
        Wire();
    }

    private void Build()
    {
        // The menu items call OpenPdf, open the PDF folder or import a saved page.
        _moreMenu.Items.Add("Άνοιγμα PDF οφειλών του πελάτη", null, (_, __) => OpenPdf());
        _moreMenu.Items.Add("Άνοιγμα φακέλου PDF", null, (_, __) => ViewKit.OpenFolder(_s.Paths.DebtsPdfFolder, _s.Log));
        _moreMenu.Items.Add(new ToolStripSeparator());
        _moreMenu.Items.Add("Φόρτωση αποθηκευμένης σελίδας ΑΑΔΕ…", null, (_, __) => LoadSaved());
        _more.Width = 40;

        var toolbar = ViewKit.Toolbar(
            new Control[] { new SegmentGroup(_src), _onlyNew },
            new Control[] { _more, _excel, _fetch });

        var kpis = Theme.KpiStrip(_kOver, _kReg, _kNew, _kDue);

        // grid
        _grid.CellBorderStyle = DataGridViewCellBorderStyle.None;
        _grid.MultiSelect = false;
        // Ο πελάτης είναι υπο-πληροφορία της γραμμής.
        ViewKit.Col(_grid, "Είδος · Πελάτης", 204, false, true, "title");
        ViewKit.Col(_grid, "Πηγή", 58, false, false, "src");
        ViewKit.Col(_grid, "Ποσό", 104, true, false, "amount");
        ViewKit.Col(_grid, "Λήξη", 92, false, false, "due");
        ViewKit.Col(_grid, "Ταυτότητα οφειλής", 222, false, false, "to");
        ViewKit.Col(_grid, "Κατάσταση", 140, false, false, "state");
        // Each column keeps its starting width as a minimum and shares any extra width by weight,
        // so title (34) and code (26) grow most and never shrink below their set width.
        foreach (var (name, weight) in new[] { ("title", 34f), ("src", 6f), ("amount", 10f),
            ("due", 9f), ("to", 26f), ("state", 15f) })
        {
            var col = _grid.Columns[name];
            col.MinimumWidth = col.Width;
            col.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            col.FillWeight = weight;
        }
        // Keeps the hover tracker that CellPainting calls on every cell.
        _hover = ViewKit.TrackHover(_grid);

        ViewKit.Col(_hist, "Ημερομηνία", 130);
        ViewKit.Col(_hist, "Πηγή", 150);
        ViewKit.Col(_hist, "Σύνολο", 110, true);
        ViewKit.Col(_hist, "Οφειλές", 70, true);
        ViewKit.Col(_hist, "Νέες", 60, true);
        ViewKit.Col(_hist, "Κατάσταση", 200, false, true);

        // The installments and history grids share the detail panel; ToggleDetail shows only one
        // of them.
        _inst.Dock = _hist.Dock = DockStyle.Fill;
        _hist.Visible = false;

        _detailBody.Controls.Add(_inst);
        _detailBody.Controls.Add(_hist);

        var tabs = new Panel { Dock = DockStyle.Bottom, Height = 38, BackColor = Theme.Subtle,
            Padding = new Padding(24, 0, 24, 0) };
        var tabRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = Theme.Subtle };
        _tInst.Margin = new Padding(0, 0, 22, 0);
        _tHist.Margin = Padding.Empty;
        tabRow.Controls.Add(_tInst);
        tabRow.Controls.Add(_tHist);
        tabs.Controls.Add(tabRow);

        // In WinForms docking, controls added later are docked first, so _detailBody takes the
        // bottom, the tabs sit above it, then the line, and the grid fills what is left.
        var left = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface };
        left.Controls.Add(_grid);
        left.Controls.Add(Theme.Line(DockStyle.Bottom));
        left.Controls.Add(tabs);
        left.Controls.Add(_detailBody);

        // ---------- panel email ----------
        var right = new Panel
        {
            Dock = DockStyle.Right, Width = 460,
            BackColor = Theme.PanelRight,
            Padding = new Padding(20, 16, 20, 14)
        };
        var emailTitle = new Panel { Dock = DockStyle.Top, Height = 26, BackColor = Theme.PanelRight };
        emailTitle.Controls.Add(new Label { Text = "Πρόχειρο email", Font = Theme.BodyBold, ForeColor = Theme.Text,
            Dock = DockStyle.Left, AutoSize = true, UseMnemonic = false });
        emailTitle.Controls.Add(new Label { Text = "δεν φεύγει μόνο του", Font = Theme.Small, ForeColor = Theme.Faint,
            Dock = DockStyle.Right, AutoSize = true, Padding = new Padding(0, 4, 0, 0) });

        var fields = new TableLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, BackColor = Theme.PanelRight,
            Padding = new Padding(0, 6, 0, 6)
        };
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 62));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Adds a label and a padded cell holding the control, filling the two columns of the table
        // row by row.
        void Field(string label, Control c, int h)
        {
            fields.Controls.Add(new Label { Text = label, Font = Theme.Table, ForeColor = Theme.Muted2,
                AutoSize = true, Margin = new Padding(0, 8, 0, 0) });
            var cell = new Panel { Height = h, Dock = DockStyle.Fill, BackColor = Theme.PanelRight,
                Margin = new Padding(0, 4, 0, 4), Padding = new Padding(0, 4, 0, 0) };
            cell.Controls.Add(c);
            fields.Controls.Add(cell);
        }
        Field("", _to, 26);
        Field("", _subject, 26);
        Field("", _template, 28);

        var bodyWrap = new Panel { Dock = DockStyle.Fill, BackColor = Theme.PanelRight,
            Padding = new Padding(0, 12, 0, 8) };
        bodyWrap.Controls.Add(_body);
        // Draws a divider 4 pixels down, inside the 12-pixel top padding above the body box.
        bodyWrap.Paint += (_, e) =>
        {
            using var pen = new Pen(Theme.Divider);
            e.Graphics.DrawLine(pen, 0, 4, bodyWrap.Width, 4);
        };

        var btnRow = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 48,
            ColumnCount = 2, BackColor = Theme.PanelRight, Padding = new Padding(0, 10, 0, 0) };
        btnRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        btnRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        // Both buttons fill half of the two-column row, with 5 pixels each side of the centre.
        _send.Dock = _allNew.Dock = DockStyle.Fill;
        _allNew.Margin = new Padding(0, 0, 5, 0);
        _send.Margin = new Padding(5, 0, 0, 0);
        btnRow.Controls.Add(_allNew, 0, 0);
        btnRow.Controls.Add(_send, 1, 0);

        // The fill panel is added first so the edges dock before it: the title at the top, then
        // the draft label, then the fields, with the buttons and attachments at the bottom.
        right.Controls.Add(bodyWrap);
        right.Controls.Add(_attach);
        right.Controls.Add(btnRow);
        right.Controls.Add(fields);
        right.Controls.Add(_draftFor);
        right.Controls.Add(emailTitle);

        // Left fills, with a divider and the 460-pixel email panel docked to its right.
        var body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface };
        body.Controls.Add(left);
        body.Controls.Add(Theme.Line(DockStyle.Right));
        body.Controls.Add(right);

        // The status bar is added last so it docks before the toolbar, cards and body take their
        // places.
        Controls.Add(body);
        Controls.Add(kpis);
        Controls.Add(toolbar);
        Controls.Add(_status);
    }

    // Οι λεπτομέρειες ανά γραμμή είναι επιλογή του χρήστη, όχι μόνιμο κομμάτι της οθόνης.
    private void ToggleDetail(bool installments)
    {
        // Clicking the tab that is already open closes the panel. Clicking the other tab switches
        // to it. For example, with installments open, a click on installments deselects both tabs
        // and sets the height to 0, while a click on history selects history and keeps the panel
        // at 170.
        var pick = installments ? _tInst : _tHist;
        bool open = _detailBody.Visible && pick.Selected;
        _tInst.Selected = !open && installments;
        _tHist.Selected = !open && !installments;
        _inst.Visible = installments;
        _hist.Visible = !installments;
        _detailBody.Visible = !open;
        _detailBody.Height = open ? 0 : 170;
    }

    // 4 ψηφία ανά ομάδα, ακριβώς όπως στο e-banking: ο υπάλληλος
    // διαβάζει από εκεί και πληκτρολογεί· με κενά είναι ασφαλής για λάθος.
    private static string Group4(string? code)
    {
        // Spaces already in the code are dropped first, so the grouping is the same whatever the
        // input spacing; "1234567890" becomes "1234 5678 90".
        string bare = (code ?? "").Replace(" ", "").Trim();
        var sb = new StringBuilder();
        for (int i = 0; i < bare.Length; i++)
        {
            if (i > 0 && i % 4 == 0) sb.Append(' ');
            sb.Append(bare[i]);
        }
        return sb.ToString();
    }

    // Το κουμπί «Αντιγρ.» δεξιά στο κελί της ταυτότητας οφειλής.
    private static Rectangle CopyButtonRect(Rectangle cell) =>
        new(cell.Right - 62, cell.Y + cell.Height / 2 - 11, 54, 22);

    private void Wire()
    {
        // The same button starts a fetch or, while one runs, asks it to stop.
        _fetch.Click += async (_, _) =>
        {
            if (IsBusy) { _cts?.Cancel(); _status.Text = "Διακοπή… (ολοκληρώνεται ο τρέχων πελάτης)"; }
            else await FetchAsync();
        };
        _more.Click += (_, _) => _moreMenu.Show(_more, new Point(0, _more.Height));
        _excel.Click += (_, _) => ExportExcel();
        _tInst.Click += (_, _) => ToggleDetail(true);
        _tHist.Click += (_, _) => ToggleDetail(false);
        // When the timer fires, the tick is dropped and the grid repainted so the button shows its
        // label again.
        _copiedTimer.Tick += (_, _) => { _copiedTimer.Stop(); _copied = null; _grid.Invalidate(); };

        for (int i = 0; i < _src.Length; i++)
        {
            // Copies the loop variable so each handler keeps its own index instead of the last
            // value of i.
            int idx = i;
            _src[i].Click += (_, _) =>
            {
                _srcIndex = idx;
                for (int k = 0; k < _src.Length; k++) _src[k].Selected = k == idx;
                // Changing the source rebuilds the rows and the cards.
                Bind();
            };
        }
        _onlyNew.CheckedChanged += (_, _) => Bind();
        // A new row changes both the detail grids and the client whose email is drafted.
        _grid.SelectionChanged += (_, _) => { ShowDetails(); BuildDraft(); };
        _grid.CellMouseClick += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (_grid.Columns[e.ColumnIndex].Name != "to") return;
            if (_grid.Rows[e.RowIndex].Tag is not Row r) return;

            // Κλικ ακριβώς στο κουμπί αντιγραφής (δεξιά του κελιού)
            Rectangle btn = CopyButtonRect(_grid.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, false)
                with { X = 0, Y = 0 });
            if (btn.Contains(e.Location)) CopyCode(r.Item);
        };
        _grid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (_grid.Columns[e.ColumnIndex].Name == "to"
                && _grid.Rows[e.RowIndex].Tag is Row r)
                CopyCode(r.Item);
        };
        // Συμβατή συντόμευση: Ctrl+C στην επιλεγμένη γραμμή αντιγράφει την ταυτότητα.
        _grid.KeyDown += (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.C
                && _grid.CurrentRow?.Tag is Row r)
            {
                CopyCode(r.Item);
                e.Handled = true;
            }
        };
        _grid.CellPainting += (_, e) =>
        {
            if (e.ColumnIndex < 0 || e.Graphics is null) return;
            // Header cells use 24-pixel padding on the first and last columns, matching the
            // 24-pixel text inset of the title and the space left beside the state pill.
            if (e.RowIndex < 0)
            {
                ViewKit.PaintHeader(e, e.ColumnIndex == 0 ? 24 : 6,
                    _grid.Columns[e.ColumnIndex].Name == "state" ? 24 : 6);
                return;
            }
            if (_grid.Rows[e.RowIndex].Tag is not Row row) return;
            var g = e.Graphics;
            Rectangle b = e.CellBounds;
            // Every body cell gets the row background first, with hover taken from the tracker;
            // e.Handled at the end stops the grid painting the plain cell values over it.
            ViewKit.PaintRowBack(e, _hover?.Invoke() == e.RowIndex, e.ColumnIndex == 0);

            switch (_grid.Columns[e.ColumnIndex].Name)
            {
                case "title":
                    Theme.TwoLines(g, new Rectangle(b.X + 24, b.Y, b.Width - 30, b.Height),
                        row.Item.Title, Theme.TableBold, Theme.Text,
                        _selected is null ? row.Client.Name : "ΑΦΜ " + row.Client.Afm, Theme.Small, Theme.Muted2);
                    break;
                case "src":
                    Theme.TextLeft(g, row.Item.Source, Theme.MonoTiny,
                        new Rectangle(b.X + 6, b.Y, b.Width - 8, b.Height),
                        row.Item.Source == "ΚΕΑΟ" ? Theme.Keao : Theme.AccentText);
                    break;
                case "amount":
                    Theme.TextRight(g, AadeDebts.Fmt(row.Item.Amount), Theme.Mono,
                        new Rectangle(b.X + 4, b.Y, b.Width - 10, b.Height), Theme.Text);
                    break;
                case "due":
                    Theme.TextLeft(g, row.Item.Due, Theme.Mono,
                        new Rectangle(b.X + 8, b.Y, b.Width - 10, b.Height), Theme.Muted);
                    break;
                case "to":
                    // Ομάδες των 4 ψηφίων με κενό, όπως στο e-banking — ο υπάλληλος
                    // διαβάζει και πληκτρολογεί, η ίδια η ταυτότητα παραμένει συνεχόμενη
                    // στο clipboard για όποιον δουλεύει με copy/paste.
                    Rectangle copyAt = CopyButtonRect(b);
                    Theme.TextLeft(g, Group4(row.Item.PaymentCode), Theme.MonoSmall,
                        new Rectangle(b.X + 6, b.Y, copyAt.X - b.X - 10, b.Height), Theme.Text2);
                    // Rows with no payment code get no button, which matches CopyCode refusing
                    // empty codes.
                    if (!string.IsNullOrWhiteSpace(row.Item.PaymentCode))
                    {
                        // Compares by reference, so only the exact item just copied shows the
                        // tick, not other rows with the same code.
                        bool copiedNow = ReferenceEquals(_copied, row.Item);
                        Theme.FillRound(g, copyAt, 6f,
                            copiedNow ? Theme.OkBg : Theme.Surface,
                            copiedNow ? Color.Empty : Theme.BorderStrong);
                        TextRenderer.DrawText(g, copiedNow ? "✓" : "Αντιγρ.", Theme.Tiny, copyAt,
                            copiedNow ? Theme.OkFg : Theme.Text2,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    }
                    break;
                case "state":
                    var (label, bg, fg) = State(row.Item);
                    Theme.Pill(g, new Rectangle(b.X + 6, b.Y, b.Width - 30, b.Height),
                        label, Theme.SmallBold, bg, fg, 22);
                    break;
            }
            e.Handled = true;
        };
        _template.SelectedIndexChanged += (_, _) =>
        {
            // Ignored while BuildDraft fills the list, or when there is no draft to change.
            if (_fillingDraft || _draft is null || _template.SelectedItem is not TemplateItem t) return;
            // Edits typed so far are kept in the draft before the template rewrites it, then the
            // panel is refilled from the result.
            StoreDraft();
            _draft.Apply(t.T);
            ShowDraft();
        };
        _send.Click += async (_, _) => await SendDraftAsync();
        _allNew.Click += (_, _) => EmailAllNew();

        _tip.SetToolTip(_more, "PDF οφειλών, φάκελος PDF, φόρτωση σελίδας από browser");
        _tip.SetToolTip(_excel, "Η λίστα που βλέπεις σε Excel");
    }

    public void SetScope(List<ClientInfo> clients, ClientInfo? selected)
    {
        _clients = clients;
        _selected = selected;
        // Reloading during a fetch would replace the ClientDebts objects the loop is writing to,
        // so the in-memory data is kept until the fetch ends.
        if (!IsBusy) Data = _store.Load();
        Bind();
    }

    /// <summary>
    /// Either every client in the list or only the selected one.
    /// </summary>
    private IEnumerable<ClientInfo> Scope() => _selected is null ? _clients : new[] { _selected };
    /// <summary>
    /// Joins the ΑΑΔΕ and ΚΕΑΟ items of a client; a source with no result adds nothing.
    /// </summary>
    private static IEnumerable<DebtItem> ItemsOf(ClientDebts cd) =>
        (cd.Last?.All ?? Enumerable.Empty<DebtItem>()).Concat(cd.Keao?.Items ?? Enumerable.Empty<DebtItem>());

    /// <summary>
    /// Counts new items over both sources for one client, or for all stored clients when no id is
    /// given, whatever the filters show.
    /// </summary>
    public int NewCount(Guid? client = null) =>
        Data.Clients.Where(kv => client is null || kv.Key == client)
            .Sum(kv => ItemsOf(kv.Value).Count(d => d.IsNew));
    /// <summary>
    /// The newest fetch time of any source; Max on nullable dates skips nulls and gives null when
    /// nothing was ever fetched.
    /// </summary>
    public DateTime? LastRun => Data.Clients.Values
        .SelectMany(c => new[] { c.Last?.FetchedAt, c.Keao?.FetchedAt }).Max();

    /// <summary>Πόσες εργάσιμες (Δευ–Παρ) μέρες μετά από σήμερα είναι η λήξη.
    /// Σάββατο/Κυριακή δεν μετρούν. -1 σε παρελθοντική ημερομηνία.</summary>
    private static int WorkingDaysUntil(DateTime due)
    {
        // Counting starts the day after today, so a debt due today gives 0. For example, on a
        // Friday a Monday due date skips Saturday and Sunday and gives 1.
        var today = DateTime.Today;
        if (due < today) return -1;
        int count = 0;
        for (var d = today.AddDays(1); d <= due; d = d.AddDays(1))
            if (d.DayOfWeek is not DayOfWeek.Saturday and not DayOfWeek.Sunday) count++;
        return count;
    }

    private static int? DueIn(DebtItem d)
    {
        DateTime? due = Keao.ParseDate(d.Due);
        // Returns null when the date does not parse or the amount is zero, so such rows never
        // count as due soon or overdue.
        return due is null || d.Amount == 0 ? null : WorkingDaysUntil(due.Value);
    }

    /// <summary>Due today or within 3 working days: the row's pill and the KPI count the same ones.</summary>
    private static bool DueSoon(int? days) => days is >= 0 and <= 3;

    /// <summary>Κατάσταση και χρώματα του pill της γραμμής.
    /// Η πηγή ΔΕΝ φαίνεται εδώ (είναι στη δική της στήλη).</summary>
    private static (string Label, Color Bg, Color Fg) State(DebtItem d)
    {
        // The checks run in order of priority: new, then due within 3 working days, then
        // regulated, then overdue, then known. An overdue item under a regulation therefore shows
        // "Σε ρύθμιση", not "Ληξιπρόθεσμη".
        if (d.IsNew) return ("Νέα", Theme.NewBg, Theme.NewFg);

        int? days = DueIn(d);
        if (DueSoon(days))
            return (days == 0 ? "Λήγει σήμερα" : $"Λήγει σε {days} ημ.", Theme.WarnBg, Theme.WarnFg);
        if (d.Regulated) return ("Σε ρύθμιση", Theme.AccentSoft, Theme.AccentText);
        if (days == -1) return ("Ληξιπρόθεσμη", Theme.ErrBg, Theme.ErrFg);
        return ("Γνωστή", Theme.NeutralBg, Theme.Muted);
    }

    private void UpdateButtons()
    {
        _fetch.Text = IsBusy ? "■  Διακοπή" : "↻  Άντληση οφειλών";
        _fetch.FitWidth();
        // The button stays enabled while busy so it can be used to stop; otherwise at least one
        // client in scope must have Taxis login details.
        _fetch.Enabled = IsBusy || Scope().Any(c => c.HasTaxis);
        _excel.Enabled = !IsBusy && _grid.Rows.Count > 0;
        _send.Enabled = !IsBusy && _draft is not null;
        // Counts unsent new items across the scope, which also decides the label of the "all new"
        // button.
        int all = NewUnsent().Sum(x => x.Count);
        _allNew.Text = all > 0 ? $"Όλες οι νέες ({all})" : "Όλες οι νέες";
        _allNew.Enabled = !IsBusy && all > 0;
    }

    private void Bind()
    {
        // The current item is kept before the rebuild and chosen again by reference further down.
        var keep = (_grid.CurrentRow?.Tag as Row)?.Item;
        var rows = new List<Row>();
        foreach (var c in Scope())
        {
            if (!Data.Clients.TryGetValue(c.Id, out var cd)) continue;
            IEnumerable<DebtItem> items = Enumerable.Empty<DebtItem>();
            // The ΑΑΔΕ items are skipped only for index 2, and the ΚΕΑΟ items only for index 1.
            if (_srcIndex != 2 && cd.Last is not null) items = items.Concat(cd.Last.All);
            if (_srcIndex != 1 && cd.Keao is not null) items = items.Concat(cd.Keao.Items);
            foreach (var d in items.Where(d => !_onlyNew.Checked || d.IsNew))
                rows.Add(new Row(c, d));
        }
        // The current cell is cleared before the rows are cleared; if the grid refuses, the
        // exception is ignored and the clear goes ahead.
        try { _grid.CurrentCell = null; } catch (InvalidOperationException) { }
        _grid.Rows.Clear();
        // New items come first, then items by working days left. Overdue or undated items get 999
        // so they sort after every dated one, and the client name breaks ties.
        foreach (var r in rows.OrderByDescending(x => x.Item.IsNew)
                              .ThenBy(x => DueIn(x.Item) is int dd and >= 0 ? dd : 999)
                              .ThenBy(x => x.Client.Name))
        {
            // These values are not painted, because CellPainting draws every body cell itself; the
            // empty state value is filled at paint time.
            int i = _grid.Rows.Add(r.Item.Title, r.Item.Source, AadeDebts.Fmt(r.Item.Amount),
                r.Item.Due, r.Item.PaymentCode, "");
            _grid.Rows[i].Tag = r;
            // The title tooltip lists every raw field of the item as key: value lines.
            _grid.Rows[i].Cells["title"].ToolTipText = string.Join("\n",
                r.Item.Columns.Select(kv => kv.Key + ": " + kv.Value));
            _grid.Rows[i].Cells["to"].ToolTipText = "«Αντιγρ.», διπλό κλικ ή Ctrl+C: αντιγράφει χωρίς κενά";
            if (keep is not null && ReferenceEquals(keep, r.Item))
                _grid.CurrentCell = _grid.Rows[i].Cells["title"];
        }

        // KPI
        var ids = Scope().Select(c => c.Id).ToHashSet();
        // Totals come from the stored source totals, so the only-new filter changes the new and
        // due cards but not these two amounts.
        decimal over = 0, reg = 0;
        foreach (var cd in Data.Clients.Where(kv => ids.Contains(kv.Key)).Select(kv => kv.Value))
        {
            if (_srcIndex != 2 && cd.Last is not null)
            { over += cd.Last.Get("unreg_total"); reg += cd.Last.Get("reg_total"); }
            if (_srcIndex != 1 && cd.Keao is not null)
            { over += cd.Keao.Unregulated; reg += cd.Keao.Regulated; }
        }
        var shownItems = rows.Select(r => r.Item).ToList();
        _kOver.Set(AadeDebts.Fmt(over), _srcIndex == 1 ? "ΑΑΔΕ" : _srcIndex == 2 ? "ΚΕΑΟ" : "ΑΑΔΕ + ΚΕΑΟ");
        _kReg.Set(AadeDebts.Fmt(reg), "ενεργές ρυθμίσεις");
        var fresh = shownItems.Where(d => d.IsNew).ToList();
        // The due card uses the same DueSoon test as the row pill, so both count the same rows.
        var dueSoon = shownItems.Where(d => DueSoon(DueIn(d))).ToList();
        _kNew.Set(fresh.Count.ToString(), AadeDebts.Fmt(fresh.Sum(d => d.Amount)),
            fresh.Count > 0 ? Theme.NewFg : null);
        _kDue.Set(dueSoon.Count.ToString(), AadeDebts.Fmt(dueSoon.Sum(d => d.Amount)),
            dueSoon.Count > 0 ? Theme.WarnFg : null);

        ShowDetails();
        BuildDraft();
    }

    private void ShowDetails()
    {
        // Columns are cleared too, because the installment grid is rebuilt with columns taken from
        // each item.
        _inst.Rows.Clear();
        _inst.Columns.Clear();
        _hist.Rows.Clear();
        if (_grid.CurrentRow?.Tag is not Row r) return;
        var d = r.Item;

        // Οι πίνακες δόσεων έχουν διαφορετικό σχήμα ανά φορέα — σταθερές στήλες
        // θα έσπαγαν. Δυναμικές στήλες από την ίδια την απάντηση.
        var dynKeys = d.Installments.SelectMany(x => x.Keys).Distinct().ToList();
        // With no installments the item's own fields are shown as name and value rows instead.
        if (dynKeys.Count > 0)
        {
            foreach (var k in dynKeys)
                ViewKit.Col(_inst, k, 120);
            foreach (var row in d.Installments)
                _inst.Rows.Add(dynKeys.Select(k => row.TryGetValue(k, out var v) ? v : "").ToArray());
        }
        else
        {
            ViewKit.Col(_inst, "Στοιχείο", 200);
            ViewKit.Col(_inst, "Τιμή", 300);
            foreach (var (k, val) in d.Columns)
                _inst.Rows.Add(k, val);
        }
        // The discount goes into one extra row, coloured OK, with all its parts joined in the
        // first cell.
        if (d.Discount is { Count: > 0 })
        {
            int di = _inst.Rows.Add();
            _inst.Rows[di].Cells[0].Value = "Έκπτωση: " +
                string.Join(" · ", d.Discount.Select(kv => kv.Key + ": " + kv.Value));
            _inst.Rows[di].DefaultCellStyle.BackColor = Theme.OkBg;
        }
        // At least one column always exists here, since either the dynamic keys or the two fixed
        // columns were added.
        _inst.Columns[_inst.Columns.Count - 1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

        if (Data.Clients.TryGetValue(r.Client.Id, out var cd))
            foreach (var h in cd.History.AsEnumerable().Reverse())
                _hist.Rows.Add(h.At.ToString("dd/MM/yyyy HH:mm"), h.Source, AadeDebts.Fmt(h.Total), h.Count, h.New, h.Status);
    }

    // Ταυτότητα οφειλής → Clipboard χωρίς κενά.
    private void CopyCode(DebtItem item)
    {
        CopyCode(item.PaymentCode);
        // The row is marked only if the clipboard holds text afterwards, so an empty code or
        // failed copy shows no tick.
        if (Clipboard.ContainsText())
        {
            _copied = item;
            // Stopping first restarts the full 1.5 seconds when a second copy follows quickly.
            _copiedTimer.Stop();
            _copiedTimer.Start();
            _grid.Invalidate();
        }
    }

    private void CopyCode(string? code)
    {
        // Spaces are removed so the clipboard gets one continuous code even from grouped input.
        string bare = (code ?? "").Replace(" ", "").Trim();
        if (bare.Length == 0)
        {
            _status.Text = "Δεν υπάρχει ταυτότητα οφειλής για αυτή τη γραμμή.";
            return;
        }
        try
        {
            Clipboard.SetText(bare);
            _status.Text = $"✓ Αντιγράφηκε η Τ.Ο. {bare} — κάνε επικόλληση στο e-banking.";
        }
        catch (Exception ex)
        {
            _status.Text = "Δεν αντιγράφηκε: " + ex.Message;
        }
    }

    private ClientDebts Of(Guid id)
    {
        // Creates and stores an empty entry the first time a client is fetched.
        if (!Data.Clients.TryGetValue(id, out var cd)) Data.Clients[id] = cd = new ClientDebts();
        return cd;
    }

    private async Task FetchAsync()
    {
        // Only clients with Taxis details are fetched; with none, nothing changes and the button
        // state stays as it is.
        var clients = Scope().Where(c => c.HasTaxis).ToList();
        if (clients.Count == 0) return;
        IsBusy = true;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _bar.Value = 0;
        _bar.Visible = true;
        UpdateButtons();
        int ok = 0, newTotal = 0;
        var problems = new List<string>();
        try
        {
            int i = 0;
            foreach (var c in clients)
            {
                // Cancellation is checked before each client; a client already started ends with
                // its own request or with the token.
                if (ct.IsCancellationRequested) break;
                i++;
                // Credentials are registered with the redactor before any request, so later error
                // texts can be cleaned of them.
                _s.Redactor.Register(c.TaxisUsername, c.TaxisPassword, c.Amka);
                var cd = Of(c.Id);
                string prefix = $"{c.Name} ({i}/{clients.Count})";

                // ---- ΑΑΔΕ ----
                var pAade = new Progress<(int Percent, string Message)>(p =>
                {
                    // The ΑΑΔΕ step fills the bar from 0 to 50 and ΚΕΑΟ from 50 to 100; ΚΕΑΟ at
                    // 60% shows 80.
                    _bar.Value = Math.Clamp(p.Percent / 2, 0, 100);
                    _status.Text = $"{prefix} — ΑΑΔΕ: {p.Message}";
                });
                try
                {
                    using var http = new HttpClient(TaxisnetSession.CreateHandler()) { Timeout = TimeSpan.FromSeconds(60) };
                    var res = await new AadeDebtsClient(http).FetchAsync(c, pAade, ct);
                    newTotal += StoreAade(c, cd, res);
                    // The ok count covers only successful ΑΑΔΕ fetches.
                    ok++;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    cd.Status = "error";
                    // Messages of AadeApiException are shown as they stand, other errors get a
                    // connection prefix, and both are redacted before being stored.
                    cd.Message = "ΑΑΔΕ: " + _s.Redactor.Redact(ex is AadeApiException ? ex.Message : "σύνδεση — " + ex.Message);
                    cd.History.Add(new DebtsHistoryEntry
                    {
                        At = DateTime.Now, Source = "ΑΑΔΕ",
                        Status = cd.Message
                    });
                    problems.Add($"{c.Name}: {cd.Message}");
                    _s.Log.Error($"Οφειλές ΑΑΔΕ {c.Name}", ex);
                    // The error is saved at once, so it is kept even if the run is stopped later.
                    Save();
                }

                // ---- ΚΕΑΟ ----
                if (c.HasKeao)
                {
                    var pKeao = new Progress<(int Percent, string Message)>(p =>
                    {
                        _bar.Value = Math.Clamp(50 + p.Percent / 2, 0, 100);
                        _status.Text = $"{prefix} — ΚΕΑΟ: {p.Message}";
                    });
                    try
                    {
                        using var http = new HttpClient(TaxisnetSession.CreateHandler()) { Timeout = TimeSpan.FromSeconds(60) };
                        var res = await new KeaoClient(http).FetchAsync(c, pKeao, ct);
                        newTotal += StoreKeao(c, cd, res);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception ex)
                    {
                        cd.KeaoStatus = "error";
                        cd.KeaoMessage = "ΚΕΑΟ: " + _s.Redactor.Redact(ex is AadeApiException ? ex.Message : "σύνδεση — " + ex.Message);
                        cd.History.Add(new DebtsHistoryEntry
                        {
                            At = DateTime.Now, Source = "ΚΕΑΟ",
                            Status = cd.KeaoMessage
                        });
                        problems.Add($"{c.Name}: {cd.KeaoMessage}");
                        _s.Log.Error($"Οφειλές ΚΕΑΟ {c.Name}", ex);
                        Save();
                    }
                }
                else
                    // Χωρίς ΑΜΚΑ/ΑΜΕ δεν γίνεται έλεγχος ΚΕΑΟ· το μήνυμα το λέει ρητά.
                    cd.KeaoMessage = "ΚΕΑΟ: χωρίς ΑΜΚΑ/ΑΜΕ στον πελάτη";

                // Rebinding after each client shows results as they arrive, and Changed lets
                // listeners refresh their counts.
                Bind();
                Changed?.Invoke(this, EventArgs.Empty);
                // The 2-second pause is skipped after the last client; it takes the token, so
                // stopping during the pause ends the run at once.
                if (i < clients.Count) await Task.Delay(2000, ct);
            }
            _status.Text = $"Τέλος — {ok} πελάτες, {newTotal} νέες οφειλές" + (problems.Count > 0 ? $", {problems.Count} σφάλματα" : "");
        }
        catch (OperationCanceledException) { _status.Text = "Η διαδικασία ακυρώθηκε"; }
        finally
        {
            // The busy state ends whether the run finished, was cancelled or failed.
            IsBusy = false;
            _cts.Dispose();
            _cts = null;
            _bar.Visible = false;
            UpdateButtons();
        }
        // The problem list is shown after the buttons are reset, so the modal box does not appear
        // over a busy screen.
        if (problems.Count > 0)
            MessageBox.Show(this, string.Join("\n\n", problems), "Οφειλές — σφάλματα", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private int StoreAade(ClientInfo c, ClientDebts cd, DebtsResult result)
    {
        // New items are marked by comparing with the previous result, so this must run before
        // cd.Last is replaced.
        int fresh = AadeDebts.MarkNew(result, cd.Last);
        cd.Last = result;
        cd.Status = "ok";
        // A source label other than ΑΑΔΕ is added in brackets to the message and the history
        // entry.
        string src = result.Source != "ΑΑΔΕ" ? " (" + result.Source + ")" : "";
        cd.Message = $"{(fresh > 0 ? $"{fresh} νέες · " : "")}{result.All.Count()} οφειλές ΑΑΔΕ{src}";
        cd.History.Add(new DebtsHistoryEntry
        {
            At = result.FetchedAt, Source = "ΑΑΔΕ" + src, Total = result.GrandTotal,
            Count = result.All.Count(), New = fresh, Status = "OK"
        });
        Trim(cd);
        // Data is saved before the PDF is written, so a PDF failure is only logged and loses no
        // debts.
        Save();
        try { DebtsPdf.Save(result, c, PdfPath(c, result)); }
        catch (Exception ex) { _s.Log.Error($"PDF οφειλών {c.Name}", ex); }
        _s.Log.Info($"Οφειλές ΑΑΔΕ: {c.Name}: {cd.Message}");
        return fresh;
    }

    private int StoreKeao(ClientInfo c, ClientDebts cd, KeaoResult result)
    {
        // As in StoreAade, marking runs against the old ΚΕΑΟ result before it is replaced.
        int fresh = KeaoResult.MarkNew(result, cd.Keao);
        cd.Keao = result;
        cd.KeaoStatus = "ok";
        cd.KeaoMessage = $"{(fresh > 0 ? $"{fresh} νέες · " : "")}{result.Agencies.Count} φορείς ΚΕΑΟ";
        cd.History.Add(new DebtsHistoryEntry
        {
            At = result.FetchedAt, Source = "ΚΕΑΟ", Total = result.Total,
            Count = result.Items.Count, New = fresh, Status = "OK"
        });
        Trim(cd);
        Save();
        try { DebtsPdf.SaveKeao(result, c, KeaoPdfPath(c, result)); }
        catch (Exception ex) { _s.Log.Error($"PDF ΚΕΑΟ {c.Name}", ex); }
        _s.Log.Info($"Οφειλές ΚΕΑΟ: {c.Name}: {cd.KeaoMessage}");
        return fresh;
    }

    private static void Trim(ClientDebts cd)
    {
        // Keeps the latest 200 entries; with 230, the oldest 30 are removed.
        if (cd.History.Count > 200) cd.History.RemoveRange(0, cd.History.Count - 200);
    }

    /// <summary>
    /// One folder per client, named from the sanitized client name, with "Πελάτης" as the fallback
    /// name.
    /// </summary>
    private string Folder(ClientInfo c) => Path.Combine(_s.Paths.DebtsPdfFolder, FileNaming.Sanitize(c.Name, "Πελάτης"));
    private string PdfPath(ClientInfo c, DebtsResult r) => Path.Combine(Folder(c), DebtsPdf.FileName(c, r));
    private string KeaoPdfPath(ClientInfo c, KeaoResult r) => Path.Combine(Folder(c), DebtsPdf.KeaoFileName(c, r));

    // Τα PDF των τελευταίων αποτελεσμάτων (ΑΑΔΕ και ΚΕΑΟ)· αναγεννώνται αν λείπουν.
    private List<string> Pdfs(ClientInfo c)
    {
        var list = new List<string>();
        if (!Data.Clients.TryGetValue(c.Id, out var cd)) return list;
        try
        {
            // A missing PDF is regenerated from the stored result, so attachments and Open still
            // work after files are deleted.
            if (cd.Last is not null)
            {
                string p = PdfPath(c, cd.Last);
                if (!File.Exists(p)) DebtsPdf.Save(cd.Last, c, p);
                list.Add(p);
            }
            if (cd.Keao is not null)
            {
                string p = KeaoPdfPath(c, cd.Keao);
                if (!File.Exists(p)) DebtsPdf.SaveKeao(cd.Keao, c, p);
                list.Add(p);
            }
        }
        catch (Exception ex)
        {
            _s.Log.Error("PDF οφειλών", ex);
            _status.Text = "Δεν φτιάχτηκε PDF: " + ex.Message;
        }
        return list;
    }

    private void OpenPdf()
    {
        if (_grid.CurrentRow?.Tag is not Row r) return;
        var pdfs = Pdfs(r.Client);
        // A ΚΕΑΟ row opens the PDF whose name contains ΚΕΑΟ, and other rows open the one without
        // it; if no name matches, the first PDF is used.
        string? pdf = pdfs.FirstOrDefault(x => r.Item.Source == "ΚΕΑΟ"
                ? Path.GetFileName(x).Contains("ΚΕΑΟ")
                : !Path.GetFileName(x).Contains("ΚΕΑΟ"))
            ?? pdfs.FirstOrDefault();
        if (pdf is not null) ViewKit.OpenFile(pdf, _s.Log);
    }

    private void Save()
    {
        // Store failures are logged and shown on the status bar instead of stopping the caller.
        try { _store.Save(Data); }
        catch (Exception ex)
        {
            _s.Log.Error("Αποθήκευση οφειλών", ex);
            _status.Text = "Δεν αποθηκεύτηκαν οι οφειλές: " + ex.Message;
        }
    }

    private void ExportExcel()
    {
        using var dlg = new SaveFileDialog
        {
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = $"Οφειλές {DateTime.Today:yyyy-MM-dd}.xlsx"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            using var wb = new XLWorkbook();
            var ws = wb.AddWorksheet("Οφειλές");
            string[] headers = { "Πελάτης", "ΑΦΜ", "Πηγή", "Είδος οφειλής", "Ποσό", "Λήξη", "Ταυτότητα οφειλής", "Ρύθμιση", "Νέα" };
            for (int i = 0; i < headers.Length; i++) ws.Cell(1, i + 1).Value = headers[i];
            ws.Row(1).Style.Font.Bold = true;
            int r = 2;
            // Exports the grid rows in the order shown, so the source and only-new filters apply
            // to the sheet too.
            foreach (DataGridViewRow gr in _grid.Rows)
            {
                if (gr.Tag is not Row row) continue;
                ws.Cell(r, 1).Value = row.Client.Name;
                ws.Cell(r, 2).Value = row.Client.Afm;
                ws.Cell(r, 3).Value = row.Item.Source;
                ws.Cell(r, 4).Value = row.Item.Title;
                ws.Cell(r, 5).Value = row.Item.Amount;
                ws.Cell(r, 5).Style.NumberFormat.Format = "#,##0.00";
                // The date is written as a real date only when it parses; otherwise the cell stays
                // empty.
                if (Keao.ParseDate(row.Item.Due) is DateTime dd)
                {
                    ws.Cell(r, 6).Value = dd;
                    ws.Cell(r, 6).Style.DateFormat.Format = "dd/MM/yyyy";
                }
                ws.Cell(r, 7).Value = row.Item.PaymentCode;
                ws.Cell(r, 8).Value = row.Item.Regulated ? "Ναι" : "";
                ws.Cell(r, 9).Value = row.Item.IsNew ? "Ναι" : "";
                r++;
            }
            ws.Columns().AdjustToContents();
            wb.SaveAs(dlg.FileName);
            _status.Text = "Excel: " + dlg.FileName;
        }
        catch (Exception ex)
        {
            _s.Log.Error("Excel οφειλών", ex);
            MessageBox.Show(this, "Δεν γράφτηκε το Excel (μήπως είναι ανοιχτό;): " + ex.Message,
                "Excel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // ############################## ΕΙΣΑΓΩΓΗ ΑΠΟΘΗΚΕΥΜΕΝΗΣ ΣΕΛΙΔΑΣ ΑΑΔΕ (εκτός ρύθμισης + ρυθμίσεις)

    private void LoadSaved()
    {
        // Uses the selected client, or else the client of the current row.
        var client = _selected ?? (_grid.CurrentRow?.Tag as Row)?.Client;
        if (client is null)
        {
            MessageBox.Show(this, "Διάλεξε πρώτα πελάτη αριστερά.", "Φόρτωση σελίδας",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dlg = new OpenFileDialog
        {
            Title = "Σελίδες οφειλών ΑΑΔΕ για " + client.Name + " (εκτός ρύθμισης και/ή ρυθμίσεις)",
            Filter = "Σελίδες web (*.htm;*.html;*.mhtml)|*.htm;*.html;*.mhtml|Όλα τα αρχεία|*.*",
            Multiselect = true
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        string? free = null, settled = null;
        // At most two files are read: one for debts outside a regulation and one for regulations.
        foreach (var path in dlg.FileNames.Take(2))
        {
            string html = ReadHtml(path);
            // A page with any of these markers counts as the regulations page; any other file is
            // taken as the free page, and with two such files the later one wins.
            if (html.Contains("displayArrangement", StringComparison.OrdinalIgnoreCase)
                || html.Contains("Έκδοση ΤΡΟ") || html.Contains("Ρυθμιζόμενο Ποσό Βασικής"))
                settled = html;
            else
                free = html;
        }
        try
        {
            // Parsing failures are shown to the user; a good result is stored like a fetched ΑΑΔΕ
            // result, with new marking and a PDF.
            var res = AadeDebts.ParseSaved(free, settled, client.Afm);
            int fresh = StoreAade(client, Of(client.Id), res);
            Bind();
            Changed?.Invoke(this, EventArgs.Empty);
            _status.Text = $"{client.Name}: φορτώθηκαν {res.All.Count()} οφειλές από αποθηκευμένη σελίδα"
                         + (fresh > 0 ? $", {fresh} νέες" : "");
        }
        catch (Exception ex)
        {
            _s.Log.Error("Φόρτωση σελίδας οφειλών", ex);
            MessageBox.Show(this, "Η σελίδα δεν διαβάστηκε: " + ex.Message,
                "Οφειλές ΑΑΔΕ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // UTF-8, αλλιώς Greek-1253 για αρχεία που δεν είναι έγκυρο UTF-8· από .mhtml το μέρος HTML του.
    private static string ReadHtml(string path)
    {
        // For .mhtml only the HTML body of the message is read, and an empty string is used when
        // there is none.
        if (path.EndsWith(".mhtml", StringComparison.OrdinalIgnoreCase)) return MimeKit.MimeMessage.Load(path).HtmlBody ?? "";
        byte[] bytes = File.ReadAllBytes(path);
        try
        {
            // A strict decoder throws on invalid UTF-8 instead of inserting replacement
            // characters, which is what triggers the code page 1253 fallback.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            // On .NET Core the code page encodings must be registered before GetEncoding(1253) can
            // return one.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1253).GetString(bytes);
        }
    }

    // ############################## EMAIL ΟΦΕΙΛΩΝ

    private SentLog? _logCache;
    private DateTime _logAt;

    private SentLog SentLogNow()
    {
        // The sent log is read from disk at most every 2 seconds, since NewUnsent and Compose are
        // called on every rebind and row change.
        if (_logCache is null || (DateTime.Now - _logAt).TotalSeconds > 2)
        {
            _logCache = new JsonDataStore<SentLog>(_s.Paths.SentLogFile).Load();
            _logAt = DateTime.Now;
        }
        return _logCache;
    }

    private List<(ClientInfo Client, int Count)> NewUnsent()
    {
        var log = SentLogNow();
        var list = new List<(ClientInfo, int)>();
        foreach (var c in Scope())
        {
            if (!Data.Clients.TryGetValue(c.Id, out var cd)) continue;
            // An item counts only if it is new and the sent log has no entry for its key for this
            // client.
            int n = ItemsOf(cd).Count(d => d.IsNew && !log.WasSent(c.Id, EmailComposer.LogKey(d)));
            if (n > 0) list.Add((c, n));
        }
        return list;
    }

    private OutgoingEmail? Compose(ClientInfo c, bool? onlyNew = null)
    {
        // No email is built for a client with neither an ΑΑΔΕ nor a ΚΕΑΟ result.
        if (!Data.Clients.TryGetValue(c.Id, out var cd) || cd.Last is null && cd.Keao is null) return null;
        var log = SentLogNow();
        // When not forced, the email covers only new items if any unsent new item exists, and
        // otherwise all items.
        bool only = onlyNew ?? ItemsOf(cd).Any(d => d.IsNew && !log.WasSent(c.Id, EmailComposer.LogKey(d)));
        return EmailComposer.Debts(_s.Settings, c, cd.Last, cd.Keao, Pdfs(c), only, log);
    }

    private void BuildDraft()
    {
        _fillingDraft = true;
        try
        {
            // The client of the current row is used, or else the selected client when the grid is
            // empty.
            var c = (_grid.CurrentRow?.Tag as Row)?.Client ?? _selected;
            _draft = c is null ? null : Compose(c);
            _template.Items.Clear();
            // The template list is refilled on each build and the draft's own template is
            // selected, without triggering the change handler.
            foreach (var t in _s.Settings.Templates) _template.Items.Add(new TemplateItem(t));
            if (_draft is not null)
                _template.SelectedItem = _template.Items.Cast<TemplateItem>()
                    .FirstOrDefault(t => t.T.Id == _draft.TemplateId);
            ShowDraft();
        }
        finally { _fillingDraft = false; }
        // Runs after the finally block so the send buttons see the final draft.
        UpdateButtons();
    }

    private void ShowDraft()
    {
        bool has = _draft is not null;
        // All edit boxes are disabled when there is no draft, so nothing can be typed that would
        // not be stored.
        _body.Enabled = _template.Enabled = _subject.Enabled = _to.Enabled = has;
        _draftFor.Text = _draft is null ? "Διάλεξε οφειλή για να δεις το email του πελάτη."
            : _draft.ClientName + " · " + _draft.Kind;
        _to.Text = _draft is null ? "" : string.Join(", ", _draft.To);
        _to.PlaceholderText = "χωρίς email — γράψ' το εδώ ή στον πελάτη (Διόρθωση)";
        _subject.Text = _draft?.Subject ?? "";
        _subject.SelectionStart = 0;
        _subject.SelectionLength = 0;
        // Line breaks are stored as \n; the TextBox needs Environment.NewLine, and StoreDraft
        // converts them back.
        _body.Text = (_draft?.Body ?? "").Replace("\n", Environment.NewLine);
        _attach.Set(_draft?.Attachments ?? new List<string>());
    }

    private void StoreDraft()
    {
        if (_draft is null) return;
        // The address box is parsed into a list, and an empty list blocks sending.
        _draft.To = Mailer.ParseAddresses(_to.Text);
        _draft.Subject = _subject.Text.Trim();
        _draft.Body = _body.Text.Replace("\r\n", "\n");
    }

    private async Task SendDraftAsync()
    {
        if (_draft is null) return;
        StoreDraft();
        if (_draft.To.Count == 0)
        {
            MessageBox.Show(this, "Γράψε email παραλήπτη.", "Email", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!_s.Settings.Email.IsConfigured)
        {
            if (MessageBox.Show(this, "Δεν έχουν οριστεί οι ρυθμίσεις email. Να ανοίξουν τώρα;",
                    "Email", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The send goes ahead only if the settings dialog reports success and the settings are
            // now complete.
            if (!EmailReviewForm.EditSettings(this, _s) || !_s.Settings.Email.IsConfigured) return;
        }
        if (MessageBox.Show(this, $"Να σταλεί τώρα στο {string.Join(", ", _draft.To)};\nΘέμα: {_draft.Subject}",
                "Αποστολή", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        _send.Enabled = false;
        UseWaitCursor = true;
        // A row chosen while the send is awaited rebuilds _draft; the sent one is kept here.
        var draft = _draft;
        try
        {
            // The log is updated only when at least one message went out; otherwise the redacted
            // failures are shown.
            var (sent, fails) = await Mailer.SendAsync(_s.Settings.Email, new[] { draft });
            if (sent.Count > 0)
            {
                var store = new JsonDataStore<SentLog>(_s.Paths.SentLogFile);
                var log = store.Load();
                log.Add(draft);
                try { store.Save(log); }
                catch (Exception ex) { _s.Log.Error("Ιστορικό αποστολών", ex); }
                // Clearing the cache makes the next count read the log just written, so sent items
                // stop counting as unsent.
                _logCache = null;
                _status.Text = "✓ Στάλθηκε στο " + string.Join(", ", draft.To);
                Changed?.Invoke(this, EventArgs.Empty);
                // The draft is rebuilt so the panel reflects the updated sent log.
                BuildDraft();
            }
            else
                MessageBox.Show(this, "Δεν στάλθηκε: " + _s.Redactor.Redact(string.Join("\n", fails)),
                    "Αποστολή", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            _s.Log.Error("Αποστολή email", ex);
            MessageBox.Show(this, "Η αποστολή απέτυχε: " + Mailer.Friendly(ex),
                "Αποστολή", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { UseWaitCursor = false; UpdateButtons(); }
    }

    private void EmailAllNew()
    {
        // Forces new-only emails for each client with unsent new items; clients with no stored
        // result return null and are dropped.
        var drafts = NewUnsent().Select(x => Compose(x.Client, true)).OfType<OutgoingEmail>().ToList();
        if (drafts.Count == 0) { _status.Text = "Οι νέες οφειλές έχουν ήδη σταλεί."; return; }
        // The shown code only refreshes the log cache, raises Changed and rebuilds the draft when
        // the review form returns a count above zero.
        if (EmailReviewForm.Show(this, _s, drafts) > 0)
        {
            _logCache = null;
            Changed?.Invoke(this, EventArgs.Empty);
            BuildDraft();
        }
    }

    /// <summary>
    /// Requests a stop of a running fetch; it does nothing when no fetch runs.
    /// </summary>
    public void CancelWork() => _cts?.Cancel();
}
