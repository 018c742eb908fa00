/*
 * Declares the main window's state and builds its layout. The left sidebar holds the brand,
 * section navigation, client list with search, settings and license line. The right side is a card
 * holding a header and _pages, where the myDATA page and the section views are stacked. The
 * constructor loads clients, builds the layout, creates the sections, wires events, selects the
 * previous month, refreshes the list, binds the grids and applies the license, in that order. Each
 * step relies on controls or views created by an earlier one. Both document grids come from
 * MakeGrid and are drawn by the painting handler in the grid part.
 */
using System.Globalization;
using MyDataDocs.Core;

namespace MyDataDocs.App;

/// <summary>Κύριο παράθυρο του MyDataDocs.Business: sidebar με τους πελάτες και
/// κύριο πλαίσιο με περίοδο, άντληση, πίνακα και ενέργειες.</summary>
internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Greek culture used to format amounts in the grids and tooltips.
    /// </summary>
    private static readonly CultureInfo El = CultureInfo.GetCultureInfo("el-GR");
    /// <summary>
    /// Struck-through monospace font used for the amounts of cancelled documents.
    /// </summary>
    private static readonly Font StrikeMono = new(Theme.MonoName, 9.25f, FontStyle.Strikeout);
    /// <summary>
    /// Each chip's index becomes _filterIndex, which Filtered's switch reads: 0 all, 1 with PDF, 2
    /// without PDF, 3 PDF problem, 4 cancelled.
    /// </summary>
    private static readonly string[] FilterOptions = { "Όλα", "Με PDF", "Χωρίς PDF", "PDF με πρόβλημα", "Ακυρωμένα" };
    private readonly AppServices _s;
    /// <summary>
    /// The latest fetch result per client id. Fetch merges into it, DeleteClient removes from it,
    /// and Scope, KPIs and grids read from it.
    /// </summary>
    private readonly Dictionary<Guid, FetchResult> _results = new();
    /// <summary>Κατάσταση σύνδεσης ανά πελάτη (εντάξει ή αποτυχία αυθεντικοποίησης), όπως δείχνεται στη λίστα.</summary>
    private readonly Dictionary<Guid, ClientStatus> _clientStatus = new();
    /// <summary>
    /// Replaced rather than mutated by RefreshClientList (a sorted copy) and by a successful
    /// import, so no code should hold on to an old reference.
    /// </summary>
    private List<ClientInfo> _clients;
    /// <summary>
    /// Non-null only while a myDATA fetch or PDF download runs. The Stop button, AnySectionBusy and
    /// closing all depend on this.
    /// </summary>
    private CancellationTokenSource _cts;
    /// <summary>
    /// True when the myDATA grids show results from every client instead of only the selected one.
    /// </summary>
    private bool _showAllClients;
    /// <summary>
    /// Created on the first visit to section 1; null until then.
    /// </summary>
    private MonthlyReportsView _monthly;
    private RequestsView _requests;
    /// <summary>
    /// Created only when Edition.DebtsEnabled is set; otherwise null for the lifetime of the form.
    /// </summary>
    private DebtsView _debtsView;
    private readonly ClientListBox _clientList = new() { Dock = DockStyle.Fill };
    private readonly TextBox _clientSearch = new() { PlaceholderText = "Αναζήτηση" };
    private readonly UiButton _add = new("+ Νέος", ButtonKind.Ghost) { TextColor = Theme.Accent, Height = 26, Font = Theme.TableBold };
    private readonly UiButton _import = new("⇪ Excel", ButtonKind.Ghost) { TextColor = Theme.Accent, Height = 26, Font = Theme.TableBold };
    private readonly ContextMenuStrip _clientMenu = new();
    private readonly ToolStripMenuItem _miEdit = new("Διόρθωση…");
    private readonly ToolStripMenuItem _miTest = new("Έλεγχος σύνδεσης");
    private readonly ToolStripMenuItem _miDelete = new("Διαγραφή…");
    private readonly UiButton _settings = new("Ρυθμίσεις", ButtonKind.Ghost);
    private readonly UiButton _emailSettings = new("Email && πρότυπα", ButtonKind.Ghost);
    /// <summary>
    /// The array order is the section index used everywhere: 0 myDATA, 1 monthly report, 2 ΑΑΔΕ
    /// requests, 3 ΑΑΔΕ and ΚΕΑΟ debts.
    /// </summary>
    private readonly NavItem[] _nav =
    {
        new("", "myDATA", false, false),
        new("", "Μηνιαία Ενημέρωση", false, false),
        new("", "Αιτήματα ΑΑΔΕ", false, false),
        new("", "Οφειλές ΑΑΔΕ & ΚΕΑΟ", false, false)
    };
    private readonly NavItem _navSettings = new("", "Ρυθμίσεις", false, true);
    private readonly NavItem _navEmail = new("", "Email & πρότυπα", false, true);
    /// <summary>Κάτοχος και λήξη της άδειας, στο κάτω μέρος του sidebar· κλικ για ανανέωση.</summary>
    private readonly Label _licenseLine = new()
    {
        Dock = DockStyle.Top,
        Height = 34,
        Font = Theme.Small,
        ForeColor = Theme.Muted2,
        Cursor = Cursors.Hand,
        Padding = new Padding(10, 0, 0, 0),
        TextAlign = ContentAlignment.MiddleLeft,
        UseMnemonic = false,
        AutoEllipsis = true
    };
    private readonly Label _clientsHead = new()
    {
        Text = "ΠΕΛΑΤΕΣ",
        Font = Theme.TinyBold,
        ForeColor = Theme.Muted2,
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(10, 0, 0, 0),
        UseMnemonic = false
    };
    /// <summary>
    /// Crumb labels above the title: the section name, then the tax number or client count set by
    /// UpdateHeader.
    /// </summary>
    private readonly Label _crumbSection = new() { AutoSize = true, Font = Theme.SmallBold, ForeColor = Theme.Accent, Margin = Padding.Empty, UseMnemonic = false };
    private readonly Label _crumbScope = new() { AutoSize = true, Font = Theme.MonoSmall, ForeColor = Theme.Muted2, Margin = new Padding(0, 1, 0, 0), UseMnemonic = false };
    private readonly Label _clientTitle = new() { AutoSize = true, Font = Theme.Title, ForeColor = Theme.Text, Text = "—", Margin = new Padding(0, 2, 0, 0), UseMnemonic = false };
    private readonly DotPill _envPill = new() { Margin = new Padding(12, 12, 0, 0) };
    /// <summary>
    /// The news pills are clickable; BuildHeader makes them open the debts or requests section.
    /// </summary>
    private readonly NewsPill _pDebts = new(Theme.DotNew);
    private readonly NewsPill _pAnswers = new(Theme.DotOk);
    private readonly NewsPill _pChanged = new(Theme.Accent);
    private readonly Label _lastRun = new() { AutoSize = true, Font = Theme.Small, ForeColor = Theme.Muted2, Margin = new Padding(0, 7, 4, 0) };
    private readonly UiButton _allClients = new("Όλοι οι πελάτες", ButtonKind.Chip) { Visible = false };
    /// <summary>
    /// Hosts the myDATA page and every section view; ShowSection keeps exactly one of them visible.
    /// </summary>
    private readonly Panel _pages = new() { Dock = DockStyle.Fill, BackColor = Theme.Surface };
    private readonly Panel _myDataPage = new() { Dock = DockStyle.Fill, BackColor = Theme.Surface };
    /// <summary>
    /// The order matches SetPeriod's switch: month, previous month, quarter, year.
    /// </summary>
    private readonly UiButton[] _periods =
    {
        new("Τρέχων μήνας", ButtonKind.Segment),
        new("Προηγ. μήνας", ButtonKind.Segment),
        new("Τρίμηνο", ButtonKind.Segment),
        new("Έτος", ButtonKind.Segment)
    };
    private readonly DateBox _from = new();
    private readonly DateBox _to = new();
    /// <summary>
    /// The order matches the FetchSides cast in WireEvents; the first segment starts selected to
    /// match the default zero value.
    /// </summary>
    private readonly UiButton[] _sides =
    {
        new("Έσοδα + Έξοδα", ButtonKind.Segment) { Selected = true },
        new("Έσοδα", ButtonKind.Segment),
        new("Έξοδα", ButtonKind.Segment)
    };
    private readonly UiButton _fetchOne = new("↻  Άντληση", ButtonKind.Primary);
    private readonly UiButton _fetchAll = new("Άντληση όλων", ButtonKind.Secondary);
    private readonly KpiCard _kpiIncome = new("Έσοδα (καθαρό)");
    private readonly KpiCard _kpiExpense = new("Έξοδα (καθαρό)");
    private readonly KpiCard _kpiVat = new("ΦΠΑ εκροών − εισροών");
    private readonly KpiCard _kpiPdf = new("PDF");
    private readonly UiButton _tabIncome = new("Έσοδα", ButtonKind.Tab) { Selected = true };
    private readonly UiButton _tabExpense = new("Έξοδα", ButtonKind.Tab);
    /// <summary>
    /// One chip per FilterOptions entry, in the same order, so the chip index is the filter index.
    /// </summary>
    private readonly UiButton[] _chips = FilterOptions.Select(t => new UiButton(t, ButtonKind.Chip)).ToArray();
    private readonly TextBox _search = new() { PlaceholderText = "ΑΦΜ, επωνυμία, ΜΑΡΚ, αριθμός…" };
    private readonly DataGridView _incomeGrid = MakeGrid();
    private readonly DataGridView _expenseGrid = MakeGrid();
    /// <summary>
    /// The hovered row per grid, or -1 for none. SetHover writes it and row painting reads it.
    /// </summary>
    private readonly Dictionary<DataGridView, int> _hoverRow = new();
    private readonly TotalsView _totals = new() { Dock = DockStyle.Fill };
    private readonly Label _selectedLabel = new()
        { AutoSize = true, Font = Theme.TableBold, ForeColor = Theme.AccentText, Margin = new Padding(6, 10, 10, 0) };
    private readonly UiButton _checkAll = new("Επιλογή όλων", ButtonKind.Ghost);
    private readonly UiButton _checkNone = new("Καθαρισμός", ButtonKind.Ghost);
    private readonly UiButton _openFolder = new("Φάκελος", ButtonKind.Ghost);
    private readonly UiButton _stop = new("■  Διακοπή", ButtonKind.Secondary);
    private readonly UiButton _excel = new("Excel", ButtonKind.Secondary);
    private readonly UiButton _pdf = new("↓  Κατέβασμα PDF", ButtonKind.Primary);
    private readonly StatusBar _status = new();
    /// <summary>
    /// Set by BuildHeader to the news strip; null until then.
    /// </summary>
    private Control _newsWrap;
    /// <summary>
    /// The current section index; 0 (myDATA) until ShowSection changes it.
    /// </summary>
    private int _section;
    private FetchSides _fetchSides;
    /// <summary>
    /// True only while SetPeriod itself writes the dates.
    /// </summary>
    private bool _settingPeriod;
    private bool _showExpenses;
    private int _filterIndex;
    /// <summary>
    /// Mirrors the last SetBusy call and disables most actions while true.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The index of the check column, which must stay first in MakeGrid.
    /// </summary>
    private const int ColCheck = 0;

    /// <summary>Ο πελάτης που είναι μαρκαρισμένος στην αριστερή λίστα· null για «Όλοι οι πελάτες»
    /// ή όταν δεν υπάρχει επιλογή.</summary>
    private ClientInfo SelectedClient => _clientList.SelectedItem is ClientInfo c && c.Id != Guid.Empty ? c : null;

    /// <summary>
    /// The progress bar belongs to the status bar; SetBusy configures it and the long operations
    /// advance it.
    /// </summary>
    private ProgressBar _progress => _status.Progress;

    public MainForm(AppServices services)
    {
        _s = services;
        // A failed load is reported and gives an empty list, so the window still opens.
        _clients = SafeLoadClients();
        Text = Edition.Lite ? "MyDataDocs Business" : "MyDataDocs Business — myDATA & ΑΑΔΕ";
        Font = Theme.Body;
        BackColor = Theme.Ground;
        try
        {
            // The icon is optional; a missing resource or an icon that cannot be read leaves the
            // default.
            using var iconStream = typeof(MainForm).Assembly.GetManifestResourceStream("MyDataDocs.app.ico");
            if (iconStream != null) Icon = new Icon(iconStream);
        }
        catch { }
        MinimumSize = new Size(1280, 720);
        Size = new Size(1440, 900);
        StartPosition = FormStartPosition.CenterScreen;
        // Maximized only on Load, so the size set above becomes the restore size.
        Load += (_, _) => WindowState = FormWindowState.Maximized;
        _stop.Visible = false;
        // The list asks for each client's connection state; clients never tested show Unknown.
        _clientList.StatusOf = c => _clientStatus.GetValueOrDefault(c.Id, ClientStatus.Unknown);
        BuildLayout();
        CreateSections();
        WireEvents();
        // Starts on the previous month (index 1).
        SetPeriod(1);
        UpdateEnvBadge();
        RefreshClientList();
        BindGrids();
        // Runs last because it can switch section, and that needs the layout, the views and the
        // handlers in place.
        ApplyLicense();
    }

    // --- Πίνακες ---

    private static DataGridView MakeGrid()
    {
        // A read-only grid with hand-defined columns and full-row selection. Grid_CellPainting
        // draws every cell, so the styles below mostly act as defaults. Sorting is programmatic
        // and driven by Grid_Sort.
        var g = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            AllowUserToResizeColumns = false,
            AutoGenerateColumns = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            RowHeadersVisible = false,
            BackgroundColor = Theme.Surface,
            BorderStyle = BorderStyle.None,
            ShowCellToolTips = true,
            CellBorderStyle = DataGridViewCellBorderStyle.None,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
            EnableHeadersVisualStyles = false,
            ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None,
            ColumnHeadersHeight = 36,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            StandardTab = true
        };
        g.RowTemplate.Height = 50;
        g.AdvancedCellBorderStyle.All = DataGridViewAdvancedCellBorderStyle.None;
        g.AdvancedColumnHeadersBorderStyle.All = DataGridViewAdvancedCellBorderStyle.None;
        g.GridColor = Theme.Surface;
        g.ColumnHeadersDefaultCellStyle.BackColor = Theme.Subtle;
        g.ColumnHeadersDefaultCellStyle.ForeColor = Theme.Muted2;
        g.ColumnHeadersDefaultCellStyle.SelectionBackColor = Theme.Subtle;
        g.ColumnHeadersDefaultCellStyle.Font = Theme.SmallBold;
        g.DefaultCellStyle.Font = Theme.Table;
        g.DefaultCellStyle.ForeColor = Theme.Text;
        g.DefaultCellStyle.BackColor = Theme.Surface;
        g.DefaultCellStyle.SelectionBackColor = Theme.RowSelected;
        g.DefaultCellStyle.SelectionForeColor = Theme.Text;
        g.DefaultCellStyle.FormatProvider = El;
        // DoubleBuffered is not public on DataGridView, so it is set through reflection to cut
        // flicker on the frequent hover and check repaints. If the property is not found, ?. skips
        // the call.
        typeof(DataGridView).GetProperty("DoubleBuffered",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.SetValue(g, true);

        // Adds a text column. A positive fill makes it share the spare width by that weight, with
        // width as its minimum. right aligns the header, and Grid_CellPainting reads that
        // alignment to right-align the cell text too.
        void col(string header, string name, int width, float fill = 0, bool right = false)
        {
            var c = new DataGridViewTextBoxColumn
            {
                HeaderText = header,
                Name = name,
                Width = width,
                SortMode = DataGridViewColumnSortMode.Programmatic,
                ReadOnly = true,
                Resizable = DataGridViewTriState.False
            };
            if (fill > 0)
            {
                c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                c.FillWeight = fill;
                c.MinimumWidth = width;
            }
            if (right) c.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
            g.Columns.Add(c);
        }

        // No DataPropertyName is set: painting reads the bound DocRecord directly, and the column
        // names must match the cases in Grid_CellPainting and SortList. The check column stays
        // first because ColCheck is 0.
        col("", "Checked", 58);
        g.Columns[ColCheck].ToolTipText = "Κλικ εδώ: τσέκ/ξετσέκ σε όλα όσα φαίνονται";
        col("Ημ/νία", "IssueDate", 92);
        col("Τύπος", "InvoiceTypeDescription", 120, fill: 100);
        col("Σειρά-Αριθμός · ΜΑΡΚ", "Number", 160);
        col("Αντισυμβαλλόμενος", "CounterpartName", 180, fill: 160);
        col("Καθαρό", "Net", 106, right: true);
        col("ΦΠΑ", "Vat", 94, right: true);
        col("Σύνολο", "Gross", 110, right: true);
        col("PDF", "Pdf", 142);

        return g;
    }

    // --- Διάταξη ---

    private void BuildLayout()
    {
        // WinForms docks the most recently added control first. So fill controls are added before
        // edge-docked ones: the fill part gets what the edges leave over.
        SuspendLayout();
        // Το ίδιο γκρι με την επιφάνεια γύρω από το πλαίσιο: και τα δύο μέρη γίνονται ένα.
        var right = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Ground, Padding = new Padding(0, 12, 12, 12) };

        // Ένα πλαίσιο περιεχομένου (KPIs + πίνακες + footer) πάνω σε γκρι βάση.
        var view = new Card
        {
            Dock = DockStyle.Fill,
            Radius = 14,
            Padding = new Padding(3, 4, 3, 10)
        };
        // The myDATA page is built and placed in _pages first; the section views are added to
        // _pages later by CreateSections and Track.
        BuildMyDataPage();
        _pages.Controls.Add(_myDataPage);
        view.Controls.Add(_pages);
        view.Controls.Add(BuildHeader());   // το crumb ΜΕΣΑ στο πλαίσιο
        right.Controls.Add(view);

        Controls.Add(right);
        Controls.Add(BuildSidebar());
        ResumeLayout(true);
    }

    /// <summary>Βάζει τα panels με τη σειρά στο parent ώστε το ΠΡΩΤΟ να εμφανίζεται πρώτο (επάνω).
    /// Dock=Top από κάτω προς τα πάνω ξαναγυρίζει τη σειρά — εδώ αυτό αντιμετωπίζεται ΜΙΑ φορά.</summary>
    private static void AddTops(Control parent, params Control[] topToBottom)
    {
        // Adds in reverse because the last control added is docked first. For example, AddTops(p,
        // a, b) adds b and then a, so a ends up at the very top.
        for (var i = topToBottom.Length - 1; i >= 0; i--) parent.Controls.Add(topToBottom[i]);
    }

    /// <summary>
    /// Builds the left column: brand, a gap and the nav list at the top, the client block filling
    /// the middle, and the utilities at the bottom. Under Edition.Lite the nav list and search box
    /// are left out.
    /// </summary>
    private Control BuildSidebar()
    {
        // Το sidebar είναι ενιαία στήλη, όχι κάθετα νησιά — χωρισμένα από ΜΙΚΡΑ κενά
        // που το χρώμα του τοιχώματος (ίδιο με την επιφάνεια) τα κάνει διακριτά.
        var side = new Panel
        {
            Dock = DockStyle.Left,
            Width = 252,
            BackColor = Theme.Ground,
            Padding = new Padding(14, 18, 12, 14)
        };

        var brand = new Panel { Dock = DockStyle.Top, Height = 32, BackColor = Theme.Ground };
        // Draws the brand by hand: a rounded accent square with a letter, the product name
        // measured to fit, and under Edition.Lite a tag placed 8 px after the name.
        brand.Paint += (_, e) =>
        {
            var gr = e.Graphics;
            Theme.FillRound(gr, new RectangleF(6, 2, 28, 28), 8, Theme.Accent, null);
            using (var mark = new Font(Theme.MonoName, 10f, FontStyle.Bold))
                TextRenderer.DrawText(gr, "m", mark,
                    new Rectangle(6, 2, 28, 28), Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            var brandW = TextRenderer.MeasureText(gr, "MyDataDocs", Theme.Brand).Width;
            TextRenderer.DrawText(gr, "MyDataDocs", Theme.Brand, new Rectangle(42, 0, brandW + 4, 32), Theme.Text,
                TextFormatFlags.Left | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
            if (Edition.Lite)
            {
                // Το badge δείχνει ότι τρέχει η έκδοση Business.
                var tag = TextRenderer.MeasureText(gr, "BUSINESS", Theme.MonoTiny, Size.Empty,
                    TextFormatFlags.NoPadding).Width + 14;
                var badge = new Rectangle(42 + brandW + 8, 7, tag, 19);
                Theme.FillRound(gr, badge, 6, Theme.AccentSoft, null);
                TextRenderer.DrawText(gr, "BUSINESS", Theme.MonoTiny, badge, Theme.AccentText,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        };

        if (!Edition.DebtsEnabled)
            _nav[3].Visible = false;   // χωρίς Οφειλές → χωρίς θέση στο μενού
        // Each nav item takes 38 px, so the height counts only the visible items; the hidden debts
        // entry is excluded.
        var navPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = (Edition.DebtsEnabled ? _nav.Length : _nav.Length - 1) * 38,
            BackColor = Theme.Ground
        };
        // Reversed for the same dock-order reason as AddTops, so myDATA sits on top.
        foreach (var item in Enumerable.Reverse(_nav))
            navPanel.Controls.Add(item);
        for (var i = 0; i < _nav.Length; i++)
        {
            var idx = i;
            _nav[i].Click += (_, _) => ShowSection(idx);
        }
        // myDATA is selected at start, matching _section's initial zero.
        _nav[0].Selected = true;

        var head = new Panel { Dock = DockStyle.Top, Height = 28, BackColor = Theme.Ground };
        _add.Dock = DockStyle.Right;
        _add.Margin = Padding.Empty;
        _import.Dock = DockStyle.Right;
        _import.Margin = Padding.Empty;
        head.Controls.Add(_clientsHead);
        head.Controls.Add(_add);
        // Spreadsheet import is not offered under Edition.Lite.
        if (!Edition.Lite) head.Controls.Add(_import);

        var search = new SearchField(_clientSearch, 220, 34) { Dock = DockStyle.Top };
        var clientsBlock = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Ground };
        clientsBlock.Controls.Add(_clientList);
        // Under Edition.Lite the search field is left out, since there is only one company.
        if (Edition.Lite)
            AddTops(clientsBlock, head, Theme.Gap(DockStyle.Top, 6, Theme.Ground));
        else
            AddTops(clientsBlock,
                head,
                Theme.Gap(DockStyle.Top, 8, Theme.Ground),
                search,
                Theme.Gap(DockStyle.Top, 8, Theme.Ground));

        // Το δεξί κλικ ανοίγει το μενού του πελάτη· στο κενό του πίνακα όχι (ακυρώνεται).
        _clientMenu.Items.AddRange(new ToolStripItem[] { _miEdit, _miTest, new ToolStripSeparator(), _miDelete });
        _clientList.ContextMenuStrip = _clientMenu;

        // Edition.Lite relabels the client actions as company actions; FitWidth resizes the button
        // to the new text.
        if (Edition.Lite)
        {
            _add.Text = "+ Εταιρεία";
            _add.FitWidth();
            _miEdit.Text = "Στοιχεία εταιρείας…";
        }
        _licenseLine.Click += (_, _) => ShowLicense();
        _navSettings.Click += (_, _) => EditSettings();
        _navEmail.Click += (_, _) => EditEmailSettings();

        // A shorter utility block under Edition.Lite, which has no email entry.
        var util = new Panel { Dock = DockStyle.Bottom, Height = Edition.Lite ? 110 : 142, BackColor = Theme.Ground };
        var powered = new Label
        {
            Text = "powered by ZALSANIX EE",
            Font = Theme.Tiny,
            ForeColor = Theme.Faint,
            Dock = DockStyle.Top,
            Height = 18,
            Padding = new Padding(10, 0, 0, 0),
            TextAlign = ContentAlignment.MiddleLeft
        };
        var items = new List<Control> { Theme.Line(DockStyle.Top, Theme.Border), Theme.Gap(DockStyle.Top, 8, Theme.Ground), _navSettings };
        if (!Edition.Lite) items.Add(_navEmail);
        items.Add(_licenseLine);
        items.Add(powered);
        AddTops(util, items.ToArray());

        side.Controls.Add(clientsBlock);
        side.Controls.Add(util);
        // Under Edition.Lite the nav panel is not added, so only the myDATA page can be reached
        // from the sidebar.
        if (Edition.Lite)
            AddTops(side, brand, Theme.Gap(DockStyle.Top, 22, Theme.Ground));
        else
            AddTops(side, brand, Theme.Gap(DockStyle.Top, 20, Theme.Ground), navPanel, Theme.Gap(DockStyle.Top, 20, Theme.Ground));
        return side;
    }

    /// <summary>
    /// The header sits inside the content card. The crumb and the title with the environment pill
    /// stack on the left, and the news strip docks on the right.
    /// </summary>
    private Control BuildHeader()
    {
        var head = new Panel
        {
            Dock = DockStyle.Top,
            Height = 92,
            BackColor = Theme.Surface,
            Padding = new Padding(24, 16, 24, 10)
        };

        var stack = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Theme.Surface
        };

        var tabs = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            BackColor = Theme.Surface,
            Margin = Padding.Empty
        };
        tabs.Controls.Add(_crumbSection);
        tabs.Controls.Add(_crumbScope);

        var titleRun = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            BackColor = Theme.Surface,
            Margin = Padding.Empty
        };
        titleRun.Controls.Add(_clientTitle);
        titleRun.Controls.Add(_envPill);

        stack.Controls.Add(tabs);
        stack.Controls.Add(titleRun);

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            WrapContents = false,
            FlowDirection = FlowDirection.RightToLeft,
            BackColor = Theme.Surface,
            Padding = new Padding(0, 22, 0, 0)
        };
        // The flow runs right to left, so _pChanged ends up rightmost and _lastRun leftmost.
        actions.Controls.AddRange(new Control[] { _pChanged, _pAnswers, _pDebts, _lastRun });
        _newsWrap = actions;
        // The debts pill opens the debts section and asks it to show only new debts. The answers
        // and changed pills both open the requests section.
        _pDebts.Click += (_, _) => { ShowSection(3); _debtsView?.ShowOnlyNew(); };
        _pAnswers.Click += (_, _) => ShowSection(2);
        _pChanged.Click += (_, _) => ShowSection(2);

        head.Controls.Add(stack);
        head.Controls.Add(actions);

        // Under Edition.Lite the news strip stays hidden; ApplyLicense keeps it hidden as well.
        if (Edition.Lite) _newsWrap.Visible = false;
        return head;
    }

    // --- myDATA ---

    private void BuildMyDataPage()
    {
        // Builds the myDATA page: a toolbar with the period, sides and fetch buttons, then the KPI
        // strip, the tabs with filter chips and search, the two grids, and a footer with totals
        // and actions.
        var toolbar = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Theme.Surface, Padding = new Padding(24, 0, 24, 18) };
        var leftTools = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, BackColor = Theme.Surface, Margin = Padding.Empty };
        leftTools.Controls.Add(new SegmentGroup(_periods));
        leftTools.Controls.Add(new RangeField(_from, _to));
        leftTools.Controls.Add(new SegmentGroup(_sides));

        var rightTools = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            WrapContents = false,
            BackColor = Theme.Surface,
            Margin = Padding.Empty
        };
        _fetchAll.Margin = new Padding(10, 0, 10, 0);
        _fetchOne.Margin = Padding.Empty;
        rightTools.Controls.Add(_fetchAll);
        rightTools.Controls.Add(_fetchOne);
        // Under Edition.Lite only one company exists, so the fetch-all button is hidden.
        if (Edition.Lite) _fetchAll.Visible = false;

        toolbar.Controls.Add(leftTools);
        toolbar.Controls.Add(rightTools);
        // Grows the toolbar when the left tools wrap onto more rows. The height is their preferred
        // height at the current width (measured at least 100 px wide), at least 36, plus 18 px of
        // bottom padding. The comparison avoids setting the same height again and triggering
        // another layout.
        toolbar.Layout += (_, _) =>
        {
            var h = Math.Max(leftTools.GetPreferredSize(new Size(Math.Max(100, leftTools.Width), 0)).Height, 36) + 18;
            if (toolbar.Height != h) toolbar.Height = h;
        };

        var kpis = Theme.KpiStrip(_kpiIncome, _kpiExpense, _kpiVat, _kpiPdf);

        var tabsAndFilters = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Theme.Surface, Padding = new Padding(24, 0, 24, 0) };
        var chips = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, BackColor = Theme.Surface, Padding = new Padding(0, 12, 0, 0) };
        // Adding in reverse into a right-to-left flow keeps the chips in FilterOptions order when
        // read left to right.
        foreach (var chip in Enumerable.Reverse(_chips)) { chip.Margin = new Padding(8, 0, 0, 0); chips.Controls.Add(chip); }
        tabsAndFilters.Controls.Add(chips);
        var tabs = new FlowLayoutPanel { Dock = DockStyle.Left, AutoSize = true, WrapContents = false, BackColor = Theme.Surface, Margin = Padding.Empty };
        _tabIncome.Margin = new Padding(0, 0, 22, 0);
        _tabExpense.Margin = Padding.Empty;
        tabs.Controls.Add(_tabIncome);
        tabs.Controls.Add(_tabExpense);
        tabsAndFilters.Controls.Add(tabs);
        var searchBox = new Panel { Dock = DockStyle.Right, Width = 238, BackColor = Theme.Surface, Padding = new Padding(8, 10, 0, 10) };
        searchBox.Controls.Add(new SearchField(_search, 230, 32) { Dock = DockStyle.Fill });
        tabsAndFilters.Controls.Add(searchBox);

        var gridsHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface };
        // The expense grid starts hidden, matching the income tab that is selected at start.
        _expenseGrid.Visible = false;
        gridsHost.Controls.Add(_incomeGrid);
        gridsHost.Controls.Add(_expenseGrid);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Theme.Subtle, Padding = new Padding(24, 10, 16, 10) };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, BackColor = Theme.Subtle };
        foreach (var b in new[] { _checkAll, _checkNone, _openFolder }) b.Margin = new Padding(0, 0, 2, 0);
        _stop.Margin = _excel.Margin = new Padding(8, 0, 0, 0);
        _pdf.Margin = new Padding(10, 0, 0, 0);
        actions.Controls.AddRange(new Control[] { _selectedLabel, _checkAll, _checkNone, _openFolder, _stop, _excel, _pdf });
        footer.Controls.Add(_totals);
        footer.Controls.Add(actions);

        _myDataPage.Controls.Add(gridsHost);
        // The grids host was added first so it fills what the top and bottom parts leave. Among
        // the bottom docks, later ones sit lower: the status bar at the very bottom, the footer
        // above it, and the divider line above the footer.
        AddTops(_myDataPage, toolbar, kpis, tabsAndFilters);
        _myDataPage.Controls.Add(Theme.Line(DockStyle.Bottom));
        _myDataPage.Controls.Add(footer);
        _myDataPage.Controls.Add(_status);
    }

}
