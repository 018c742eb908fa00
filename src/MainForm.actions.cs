/*
 * Runs the main window's navigation and event wiring. It connects every button, menu, grid and
 * form event to a handler, and it switches between the myDATA page and the three section views.
 * Each section is gated on the license and edition through Allowed, which ApplyLicense,
 * ShowSection and the sidebar dimming all consult. Each section raises Changed, which leads to
 * RefreshNews; that updates the header counters and the sidebar badges. The other partial files
 * share state with this one: _section, _showAllClients, _results and _cts. _cts is non-null only
 * while a myDATA fetch or a PDF download runs.
 */
using System.Diagnostics;
using MyDataDocs.Core;

namespace MyDataDocs.App;

internal sealed partial class MainForm
{
    /// <summary>
    /// Recomputes the three header counters and the two nav badges from the section views. A view
    /// can still be null here: the debts view exists only with Edition.DebtsEnabled, and the
    /// requests view exists only after CreateSections. A missing view counts as zero. Each label
    /// uses the singular text for exactly 1 and the plural for anything else, so 0 and 3 new debts
    /// both read as plural.
    /// </summary>
    private void RefreshNews()
    {
        var debts = _debtsView?.NewCount() ?? 0;
        var answers = _requests?.AnsweredNew() ?? 0;
        var changed = _requests?.ChangedOnly() ?? 0;
        _pDebts.Text = debts == 1 ? "1 νέα οφειλή" : $"{debts} νέες οφειλές";
        _pAnswers.Text = answers == 1 ? "1 απάντηση ΑΑΔΕ" : $"{answers} απαντήσεις ΑΑΔΕ";
        _pChanged.Text = changed == 1 ? "1 αίτημα άλλαξε" : $"{changed} αιτήματα άλλαξαν";
        // LINQ Max over nullable values skips nulls, so the later of the two runs wins. When
        // neither view has run, last is null and the 'no fetch yet' text is shown.
        var last = new[] { _debtsView?.LastRun, _requests?.LastRun }.Max();
        _lastRun.Text = last == null ? "Δεν έχει γίνει άντληση ακόμα" : $"Τελευταία άντληση {last:dd/MM HH:mm}";
        // The nav indices are the same section numbers used by Allowed and ShowSection: 2 is
        // requests and 3 is debts. The debts badge reuses the new-debt count computed above.
        _nav[2].Badge = _requests?.Flagged() ?? 0;
        _nav[3].Badge = debts;
        // Repaints the client list so each row asks BadgeOf again for its count.
        _clientList.Invalidate();
    }

    /// <summary>Ειδοποίηση πελάτη: είτε νέο/ανανεωμένο αίτημα, είτε νέα οφειλή.</summary>
    private int BadgeOf(ClientInfo c)
    {
        // The all-clients row carries Guid.Empty. It passes null to NewCount and Flagged instead
        // of that empty id, and the two counts are then added.
        var id = c.Id == Guid.Empty ? (Guid?)null : c.Id;
        return (_debtsView?.NewCount(id) ?? 0) + (_requests?.Flagged(id) ?? 0);
    }

    /// <summary>Η άδεια του χρήστη.</summary>
    private LicenseInfo Lic => _s.License.Info;

    /// <summary>
    /// Maps a section index to the license module that unlocks it. Index 0 needs the myDATA lists
    /// module, 1 needs mydata, and 2 needs mydata or aade. Any other index means debts, which also
    /// needs Edition.DebtsEnabled. A null license denies every index, and under Edition.Lite only
    /// index 0 can pass.
    /// </summary>
    private bool Allowed(int idx)
    {
        var lic = Lic;
        return lic != null && idx switch
        {
            0 => Modules.HasMyDataLists(lic),
            1 => !Edition.Lite && lic.Has("mydata"),
            2 => !Edition.Lite && (lic.Has("mydata") || lic.Has("aade")),
            _ => Edition.DebtsEnabled && !Edition.Lite && lic.Has("aade")
        };
    }

    /// <summary>Ο κάτοχος και η ημερομηνία λήξης της άδειας στο κάτω μέρος του sidebar·
    /// λίγο πριν τη λήξη πιο ορατά.</summary>
    private void UpdateLicenseLine()
    {
        var lic = Lic;
        // Without a loaded license the line keeps whatever it showed before.
        if (lic == null) return;
        var left = _s.License.DaysLeft(DateTime.Today);
        // At 30 days or fewer the line becomes a warning with the day count and the warning
        // colour. For example, 12 days left shows the warning, while 31 days shows the holder and
        // expiry date in the muted colour.
        _licenseLine.Text = left <= 30
            ? $"⚠ Η άδεια λήγει σε {left} ημ. ({lic.ExpiresDate:dd/MM/yyyy})"
            : $"Άδεια: {lic.Holder} · έως {lic.ExpiresDate:dd/MM/yyyy}";
        _licenseLine.ForeColor = left <= 30 ? Theme.LicenseWarn : Theme.Muted2;
        // The tooltip lists holder, modules and expiry, and tells the user a click opens renewal;
        // _licenseLine.Click is wired to ShowLicense in BuildSidebar.
        new ToolTip().SetToolTip(_licenseLine, $"{lic.Holder}\nΠακέτα: {lic.ModulesText}\nΛήγει: {lic.ExpiresDate:dd/MM/yyyy}\n(κλικ για ανανέωση)");
        // The holder name also goes into the static footer used by DebtsPdf, so every license
        // change updates generated debt PDFs.
        DebtsPdf.FooterNote = "MyDataDocs Business · " + lic.Holder;
    }

    /// <summary>
    /// Shows the license dialog modally. Only a result with Ok set replaces _s.License and
    /// re-applies the gating; any other outcome leaves the current license in force.
    /// </summary>
    private void ShowLicense()
    {
        using var form = new LicenseForm(_s.Paths, _s.License, false);
        form.ShowDialog(this);
        if (!form.Result.Ok) return;
        _s.License = form.Result;
        ApplyLicense();
    }

    /// <summary>Η άδεια αποφασίζει ποια πακέτα ανοίγουν· τα υπόλοιπα μένουν στο sidebar (ώστε ο πελάτης
    /// να τα βλέπει και να ξέρει τι αγόρασε) αλλά στο κλικ λένε ότι δεν περιλαμβάνονται στην άδεια.</summary>
    private void ApplyLicense()
    {
        // Under Edition.Lite nothing is dimmed. Otherwise unlicensed entries stay in the sidebar
        // but are dimmed, and clicking one shows ShowSection's 'not included' message.
        for (var i = 0; i < _nav.Length; i++)
            _nav[i].Dim = !Edition.Lite && !Allowed(i);
        // _newsWrap is null until BuildHeader has run. The news strip appears only when the
        // requests section is licensed.
        if (_newsWrap != null) _newsWrap.Visible = !Edition.Lite && Allowed(2);
        _pDebts.Visible = Allowed(3);
        UpdateLicenseLine();
        UpdateEnvBadge();
        // If the current section is no longer licensed, switches to the first licensed index. If
        // none is licensed, the current page stays as it is.
        if (!Allowed(_section))
            for (var i = 0; i < _nav.Length; i++)
                if (Allowed(i)) { ShowSection(i); break; }
    }

    /// <summary>
    /// Gives the section behind a nav index as an ISectionView. Index 0 (the myDATA page), unknown
    /// indices and views not created yet all give null, which is why every caller uses ?. on the
    /// result.
    /// </summary>
    private ISectionView Section(int idx) => idx switch
    {
        1 => _monthly,
        2 => _requests,
        3 => _debtsView,
        _ => null
    };

    private void ShowSection(int idx)
    {
        if (!Allowed(idx))
        {
            // Indices 0 to 2 belong to the accounting-office package and 3 to the debts package;
            // that choice decides which package name the refusal message shows.
            var need = idx <= 2 ? "Λογιστικά γραφεία (myDATA, Μηνιαία Ενημέρωση, Αιτήματα)" : "Οφειλές ΑΑΔΕ & ΚΕΑΟ";
            MessageBox.Show(this, $"Το πακέτο «{need}» δεν περιλαμβάνεται στην άδειά σου.\nΓια προσθήκη επικοινώνησε με το ZALSANIX.",
                "MyDataDocs Business", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // _section is set before the page switch so that UpdateHeader and later SetScope calls
        // read the new index.
        _section = idx;
        for (var i = 0; i < _nav.Length; i++) _nav[i].Selected = i == idx;
        // The monthly view is created on its first visit and registered hidden through Track. The
        // requests and debts views already exist from CreateSections, and every other index falls
        // to the myDATA page.
        Control selected = idx switch
        {
            1 => _monthly ??= Track(new MonthlyReportsView(_s)),
            2 => _requests,
            3 => _debtsView,
            _ => _myDataPage
        };
        selected.Visible = true;
        selected.BringToFront();
        // Hides every other child of _pages so exactly one page is visible.
        foreach (Control ctrl in _pages.Controls)
            if (!ReferenceEquals(ctrl, selected)) ctrl.Visible = false;
        selected.PerformLayout();
        // Hands the section the full client list plus the selected client. The selected client is
        // null on the all-clients row.
        Section(idx)?.SetScope(_clients.ToList(), SelectedClient);
        UpdateHeader();
    }

    /// <summary>Βάζει μια σελίδα, κρυφή, στο κύριο πλαίσιο.</summary>
    private T Track<T>(T view) where T : Control
    {
        // Added hidden so the page does not appear over the current one before ShowSection makes
        // it visible.
        view.Visible = false;
        _pages.Controls.Add(view);
        return view;
    }

    /// <summary>
    /// Builds the requests view always and the debts view only with Edition.DebtsEnabled, both
    /// hidden inside _pages. Each view's Changed event refreshes the news counters. This must run
    /// after BuildLayout because it adds into _pages. It ends by giving the client list its badge
    /// callback and computing the first counters.
    /// </summary>
    private void CreateSections()
    {
        _requests = new RequestsView(_s) { Visible = false };
        _pages.Controls.Add(_requests);
        _requests.Changed += (_, _) => RefreshNews();
        if (Edition.DebtsEnabled)
        {
            _debtsView = new DebtsView(_s) { Visible = false };
            _pages.Controls.Add(_debtsView);
            _debtsView.Changed += (_, _) => RefreshNews();
        }
        _clientList.BadgeOf = BadgeOf;
        RefreshNews();
    }

    /// <summary>Αν κάποιο section έχει ενεργό αίτημα δικτύου — δεν δέχεται αναταραχή.</summary>
    private bool AnySectionBusy(out string which)
    {
        // Checks the busy sources in a fixed order and reports only the first one found. A
        // non-null _cts is reported as a myDATA fetch. An empty string means nothing is busy, and
        // that is what the return value tests.
        which = _monthly?.IsBusy == true ? "λήψη Μηνιαίας Ενημέρωσης"
            : _requests?.IsBusy == true ? "έλεγχος αιτημάτων"
            : _debtsView?.IsBusy == true ? "άντληση οφειλών"
            : _cts != null ? "άντληση myDATA" : "";
        return which.Length > 0;
    }

    /// <summary>
    /// Attaches every handler once. The constructor calls this after BuildLayout and
    /// CreateSections, so the requests view, and the debts view when enabled, already exist. The
    /// monthly view may not exist yet, hence the ?. on it.
    /// </summary>
    private void WireEvents()
    {
        _add.Click += (_, _) => AddClient();
        _import.Click += (_, _) => ImportClients();
        _miEdit.Click += (_, _) => EditClient();
        _clientList.DoubleClick += (_, _) => EditClient();
        _miDelete.Click += (_, _) => DeleteClient();
        _miTest.Click += async (_, _) => await TestConnection();
        _clientMenu.Opening += (_, e) =>
        {
            // Το "Όλους τους πελάτες" δεν είναι πελάτης: απέναντί του οι ενέργειες του πελάτη
            // δεν έχουν νόημα.
            var c = SelectedClient;
            // Edit, test and delete are disabled while _busy. A null selection, meaning the
            // all-clients row or no row, cancels the menu entirely.
            var has = c != null && !_busy;
            if (c == null) { e.Cancel = true; return; }
            _miEdit.Enabled = _miTest.Enabled = _miDelete.Enabled = has;
        };
        _clientList.SelectedIndexChanged += (_, _) =>
        {
            // _showAllClients follows the list: it is true only when the all-clients row (empty
            // id) is selected.
            _showAllClients = _clientList.SelectedItem is ClientInfo c && c.Id == Guid.Empty;
            // Ο πίνακας σβήνει όσο δεν έχει αποτελέσματα του επιλεγμένου — δεν περιμένει
            // το πρώτο tick της επόμενης άντλησης, ούτε ζει πάνω από ό,τι έφερε η προηγούμενη
            BindGrids();
            Section(_section)?.SetScope(_clients.ToList(), SelectedClient);
            UpdateHeader();
        };
        _allClients.Click += (_, _) => { _showAllClients = true; BindGrids(); };
        // Rebuilding the list passes the current client's id, so it stays selected if it still
        // matches the search.
        _clientSearch.TextChanged += (_, _) => RefreshClientList(SelectedClient?.Id);

        for (var i = 0; i < _periods.Length; i++)
        {
            // A per-iteration copy, so each handler captures its own index instead of the loop's
            // final value.
            var idx = i;
            _periods[i].Click += (_, _) => SetPeriod(idx);
        }
        for (var i = 0; i < _sides.Length; i++)
        {
            var idx = i;
            _sides[i].Click += (_, _) =>
            {
                // The button index is cast straight to FetchSides, so the segment order must match
                // the enum order. The first segment matches the default zero value of _fetchSides.
                _fetchSides = (FetchSides)idx;
                for (var j = 0; j < _sides.Length; j++) _sides[j].Selected = j == idx;
            };
        }
        // The third segment's description says it fetches only documents the client received and
        // leaves out the 14.x/17.x types the client transmits itself.
        _sides[2].AccessibleDescription = Edition.Lite
            ? "Μόνο όσα έλαβε η εταιρεία. Δεν φέρνει τα 14.x/17.x που διαβιβάζει η ίδια."
            : "Μόνο όσα έλαβε ο πελάτης. Δεν φέρνει τα 14.x/17.x που διαβιβάζει ο ίδιος.";
        _from.ValueChanged += (_, _) => PeriodEditedByHand();
        _to.ValueChanged += (_, _) => PeriodEditedByHand();

        // With a client selected, only that client is fetched and the view narrows to it. On the
        // all-clients row every client is fetched and all results are shown.
        _fetchOne.Click += async (_, _) =>
        {
            var c = SelectedClient;
            if (c != null) { _showAllClients = false; await Fetch(new[] { c }); }
            else { _showAllClients = true; await Fetch(_clients.ToArray()); }
        };
        _fetchAll.Click += async (_, _) => { _showAllClients = true; await Fetch(_clients.ToArray()); };
        _pdf.Click += async (_, _) => await DownloadPdfs();
        _checkAll.Click += (_, _) => SetCheckedVisible(CurrentGrid(), true);
        _checkNone.Click += (_, _) =>
        {
            // Clears the checks on every document in scope, including rows hidden by filter or
            // search. Select all, by contrast, checks only the rows bound in the current grid.
            foreach (var r in Scope().SelectMany(r => r.All)) r.Checked = false;
            _incomeGrid.Invalidate();
            _expenseGrid.Invalidate();
            UpdateCheckedStatus();
        };
        _excel.Click += (_, _) => ExportExcel();
        _openFolder.Click += (_, _) => OpenFolder(_s.Settings.ExportFolder);
        // Cancels through the shared token source; Fetch and the PDF download notice it at their
        // next cancellation check.
        _stop.Click += (_, _) => { _cts?.Cancel(); _status.Text = "Διακοπή…"; };
        _settings.Click += (_, _) => EditSettings();
        _emailSettings.Click += (_, _) => EditEmailSettings();

        _tabIncome.Click += (_, _) => ShowTab(false);
        _tabExpense.Click += (_, _) => ShowTab(true);
        for (var i = 0; i < _chips.Length; i++)
        {
            var idx = i;
            _chips[i].Click += (_, _) => { _filterIndex = idx; ApplyFilter(); };
        }
        _search.TextChanged += (_, _) => ApplyFilter();

        foreach (var g in new[] { _incomeGrid, _expenseGrid })
        {
            g.CellPainting += Grid_CellPainting;
            g.CellToolTipTextNeeded += Grid_ToolTip;
            g.ColumnHeaderMouseClick += Grid_Sort;
            g.CellMouseClick += (_, e) =>
            {
                // Only a left click on a data row in the check column toggles the check. Header
                // clicks go through Grid_Sort instead.
                if (e.RowIndex < 0 || e.ColumnIndex != ColCheck || e.Button != MouseButtons.Left) return;
                if (g.Rows[e.RowIndex].DataBoundItem is not DocRecord d) return;
                d.Checked = !d.Checked;
                g.InvalidateRow(e.RowIndex);
                // The whole check column is repainted because the header box shows whether all
                // visible rows are checked.
                g.InvalidateColumn(ColCheck);
                UpdateCheckedStatus();
            };
            // Space: τσεκάρισμα/ξετσεκάρισμα όλων των μαρκαρισμένων γραμμών
            g.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Space) return;
                var rows = g.SelectedRows.Cast<DataGridViewRow>().Select(r => r.DataBoundItem)
                    .OfType<DocRecord>().ToList();
                if (rows.Count == 0) return;
                // If any selected row is unchecked, all selected rows become checked; they are
                // cleared only when all were already checked. Setting Handled keeps the grid from
                // acting on Space as well.
                var set = rows.Any(d => !d.Checked);
                foreach (var d in rows) d.Checked = set;
                g.Invalidate();
                UpdateCheckedStatus();
                e.Handled = true;
            };
            g.CellMouseEnter += (_, e) => SetHover(g, e.RowIndex);
            g.MouseLeave += (_, _) => SetHover(g, -1);
            // A selection change can alter the 'marked rows' count that UpdateCheckedStatus shows
            // when nothing is checked.
            g.SelectionChanged += (_, _) => UpdateCheckedStatus();
            g.CellDoubleClick += (_, e) =>
            {
                if (e.RowIndex < 0) return;
                // Opens a downloaded PDF with the shell's default handler, but only if the file
                // still exists on disk.
                if (g.Rows[e.RowIndex].DataBoundItem is DocRecord d && d.PdfPath != null && File.Exists(d.PdfPath))
                    Process.Start(new ProcessStartInfo(d.PdfPath) { UseShellExecute = true });
            };
        }

        FormClosing += (_, e) =>
        {
            // While anything is busy, closing asks for confirmation, and any answer other than Yes
            // cancels the close. When the close goes ahead, the fetch or download token and every
            // section's work are cancelled first.
            if (AnySectionBusy(out var which) &&
                MessageBox.Show(this, $"Τρέχει {which}. Να σταματήσει και να κλείσει το πρόγραμμα;", "MyDataDocs Business",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            _cts?.Cancel();
            _monthly?.CancelWork(); _requests?.CancelWork(); _debtsView?.CancelWork();
        };
    }

    /// <summary>
    /// Fills the date range for a quick-period button: 0 is the current month, 1 the previous
    /// month, 2 the current calendar quarter, and anything else the current year. For example, if
    /// today is 14 May, the quarter's first month is ((5-1)/3)*3+1 = 4, giving 1 Apr to 30 Jun. The
    /// previous month is then 1 Apr to 30 Apr.
    /// </summary>
    private void SetPeriod(int idx)
    {
        var today = DateTime.Today;
        var start = new DateTime(today.Year, today.Month, 1);
        var (from, to) = idx switch
        {
            0 => (start, start.AddMonths(1).AddDays(-1)),
            1 => (start.AddMonths(-1), start.AddDays(-1)),
            2 => (new DateTime(today.Year, ((today.Month - 1) / 3) * 3 + 1, 1),
                  new DateTime(today.Year, ((today.Month - 1) / 3) * 3 + 1, 1).AddMonths(3).AddDays(-1)),
            _ => (new DateTime(today.Year, 1, 1), new DateTime(today.Year, 12, 31))
        };
        // _settingPeriod stops PeriodEditedByHand from clearing the buttons while the code itself
        // sets both boxes, so the chosen button stays selected.
        _settingPeriod = true;
        _from.Value = from;
        _to.Value = to;
        _settingPeriod = false;
        for (var j = 0; j < _periods.Length; j++) _periods[j].Selected = j == idx;
    }

    /// <summary>Ο χρήστης γράφει ελεύθερη περίοδο: κανένα γρήγορο κουμπί περιόδου δεν μένει επιλεγμένο.</summary>
    private void PeriodEditedByHand()
    {
        if (_settingPeriod) return;
        foreach (var p in _periods) p.Selected = false;
    }

    private void ShowTab(bool expenses)
    {
        _showExpenses = expenses;
        _tabIncome.Selected = !expenses;
        _tabExpense.Selected = expenses;
        _incomeGrid.Visible = !expenses;
        _expenseGrid.Visible = expenses;
        // The footer totals and the marked-row count both depend on which grid is visible, so they
        // are recomputed on every tab switch.
        UpdateFooter();
        UpdateCheckedStatus();
    }

    /// <summary>
    /// Shows whether the settings point at the test or the production myDATA endpoint, both in the
    /// pill and in the window title. The title also gets the license holder appended when a license
    /// exists.
    /// </summary>
    private void UpdateEnvBadge()
    {
        var dev = _s.Settings.UseDevEndpoint;
        if (dev) _envPill.Set("Δοκιμαστικό", Theme.WarnBg, Theme.WarnFg, Theme.DotWarn);
        else _envPill.Set("Παραγωγή", Theme.OkBg, Theme.OkFg, Theme.DotOk);
        Text = (dev ? "MyDataDocs Business — ΔΟΚΙΜΑΣΤΙΚΟ myDATA" : "MyDataDocs Business") + (Lic is { } l ? " — " + l.Holder : "");
    }

    /// <summary>Τα αποτελέσματα της άντλησης για την τρέχουσα επιλογή: "Όλοι οι πελάτες" → όλοι όσοι
    /// έχουν αποτέλεσμα· αλλιώς ο επιλεγμένος πελάτης, αν έχει αποτέλεσμα.</summary>
    private IEnumerable<FetchResult> Scope()
    {
        // In all-clients mode, every stored result is in scope; otherwise the selected client's
        // result, or an empty sequence when there is none.
        if (_showAllClients) return _results.Values;
        var c = SelectedClient;
        return c != null && _results.TryGetValue(c.Id, out var r) ? new[] { r } : Enumerable.Empty<FetchResult>();
    }
}
