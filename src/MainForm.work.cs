/*
 * Performs the main window's work: adding, importing, editing and deleting clients, testing
 * connections, fetching from myDATA, downloading PDFs, exporting spreadsheets, and editing
 * settings. Fetch and the PDF download share one pattern. SetBusy(true) runs with a progress
 * maximum, a token source is kept in _cts so Stop and closing can cancel, and SetBusy(false) runs
 * in finally. BindGrids then redraws. The header, KPIs, footer, selection label and button states
 * are recomputed from Scope and the current grid each time, never stored.
 */
using System.Diagnostics;
using MyDataDocs.Core;

namespace MyDataDocs.App;

internal sealed partial class MainForm
{
    private void UpdateHeader()
    {
        var nowSelected = SelectedClient;
        // In the myDATA section the all-clients row counts as an overview. In other sections only
        // the absence of a selected client does.
        var overview = _section == 0
            ? _showAllClients || nowSelected == null   // στο myDATA και το «Όλοι οι πελάτες» δείχνει σύνοψη
            : nowSelected == null;

        _crumbSection.Text = Edition.Lite ? "myDATA" : _nav[_section].Text;
        // With a single client in view, the crumb shows its AFM and the title its name.
        if (nowSelected != null && !overview)
        {
            _crumbScope.Text = "  ·  ΑΦΜ " + nowSelected.Afm;
            _clientTitle.Text = nowSelected.Name;
            return;
        }

        // In myDATA with any results, the count is the number of clients that have results;
        // otherwise it is all clients. For example, 12 clients with 3 fetched shows 3 in myDATA
        // and 12 elsewhere.
        var n = _section == 0 && _results.Count > 0 ? _results.Count : _clients.Count;
        _crumbScope.Text = _clients.Count == 0
            ? ""
            : $"  ·  {n} {(Edition.Lite ? (n == 1 ? "εταιρεία" : "εταιρείες") : (n == 1 ? "πελάτης" : "πελάτες"))}";
        _clientTitle.Text = _clients.Count == 0 ? (Edition.Lite ? "Πρόσθεσε την εταιρεία σου" : "Πρόσθεσε τον πρώτο πελάτη") : "Όλοι οι πελάτες";
    }

    // --- KPI strip: τέσσερα cards που προκύπτουν από τα ίδια τα αποτελέσματα ---

    private void UpdateKpis()
    {
        // Cancelled documents are dropped and credit documents subtract, the same rule the footer
        // uses.
        var docs = Scope().SelectMany(r => r.All).Where(d => !d.IsCancelled).ToList();
        static decimal Sum(IEnumerable<DocRecord> xs, Func<DocRecord, decimal> f) => xs.Sum(d => d.IsCredit ? -f(d) : f(d));
        var income = docs.Where(d => d.Side == DocSide.Income).ToList();
        var expense = docs.Where(d => d.Side == DocSide.Expense).ToList();
        string money(decimal v) => v.ToString("#,##0.00", El) + " €";

        // With no result in scope, every card shows a dash and a prompt to fetch.
        if (!Scope().Any())
        {
            foreach (var c in new[] { _kpiIncome, _kpiExpense, _kpiVat, _kpiPdf })
                c.Set("—", Edition.Lite ? "κάνε άντληση" : "κάνε άντληση για αυτόν τον πελάτη");
            return;
        }

        _kpiIncome.Set(money(Sum(income, d => d.Net)), $"{income.Count} παραστατικά");
        _kpiExpense.Set(money(Sum(expense, d => d.Net)), $"{expense.Count} παραστατικά");
        // VAT on income minus VAT on expenses. A negative value shows its absolute amount with a
        // minus sign and the success colour: 200 − 350 = −150 gives '−150,00 €'.
        var vat = Sum(income, d => d.Vat) - Sum(expense, d => d.Vat);
        _kpiVat.Set((vat < 0 ? "−" : "") + money(Math.Abs(vat)), "χωρίς ακυρωμένα",
            vat < 0 ? Theme.OkFg : null);
        // Documents downloaded or already on disk, out of those that have a PDF address at all.
        var withPdf = docs.Count(d => d.HasPdfUrl);
        var done = docs.Count(d => d.PdfState is PdfState.Downloaded or PdfState.Exists);
        _kpiPdf.Set($"{done} / {withPdf}", "κατεβασμένα / διαθέσιμα");
    }

    /// <summary>Το footer δείχνει τα σύνολα όσων φαίνονται στην τρέχουσα καρτέλα, χωρίς τα ακυρωμένα.</summary>
    private void UpdateFooter()
    {
        // The totals cover exactly the rows bound in the current tab, after filter and search,
        // without cancelled documents and with credits subtracted.
        var visible = VisibleDocs(CurrentGrid()).Where(d => !d.IsCancelled).ToList();
        decimal Sum(Func<DocRecord, decimal> f) => visible.Sum(d => d.IsCredit ? -f(d) : f(d));
        _totals.Set(Sum(d => d.Net), Sum(d => d.Vat), Sum(d => d.Withholdings), Sum(d => d.Gross));
    }

    private List<ClientInfo> SafeLoadClients()
    {
        try
        {
            // A failure is logged and shown, and gives an empty list so the caller can go on.
            return _s.Clients.Load();
        }
        catch (Exception ex)
        {
            _s.Log.Error("Φόρτωση πελατών", ex);
            MessageBox.Show("Δεν διαβάστηκε η λίστα πελατών: " + ex.Message, "Σφάλμα", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return new List<ClientInfo>();
        }
    }

    /// <summary>Ξαναγεμίζει τη λίστα πελατών του sidebar (με το φίλτρο αναζήτησης) και
    /// ξαναδιαλέγει τον πελάτη που ζητήθηκε.</summary>
    private void RefreshClientList(Guid? select = null)
    {
        // Keeps the master list sorted by name in place of the old one; the shown subset is
        // derived from it.
        _clients = _clients.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        var filter = _clientSearch.Text.Trim();
        var shown = filter.Length == 0
            ? _clients
            : _clients.Where(c => c.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase) || c.Afm.Contains(filter)).ToList();
        _clientList.BeginUpdate();
        _clientList.Items.Clear();
        _clientList.ClientCount = _clients.Count;
        // The all-clients row appears only outside Edition.Lite, with an empty search and at least
        // one client.
        if (!Edition.Lite && filter.Length == 0 && _clients.Count > 0) _clientList.Items.Add(ClientListBox.AllItem);
        foreach (var c in shown)
            _clientList.Items.Add(c);
        _clientList.EndUpdate();
        _clientsHead.Text = Edition.Lite ? "ΕΤΑΙΡΕΙΑ" : $"ΠΕΛΑΤΕΣ · {_clients.Count}";
        // Edition.Lite allows one company: the add button hides once it exists, and it is selected
        // when the caller named none.
        if (Edition.Lite)
        {
            _add.Visible = _clients.Count < 1;
            select ??= _clients.FirstOrDefault()?.Id;
        }

        // Επιστρέφει ο πελάτης που έδειχνε πριν η λίστα ξαναφορτωθεί.
        if (select is { } sel)
        {
            // Reselects the requested client only if it survived the search filter.
            for (var i = 0; i < _clientList.Items.Count; i++)
                if (_clientList.Items[i] is ClientInfo c && c.Id == sel)
                {
                    _clientList.SelectedIndex = i;
                    break;
                }
        }
        // Falls back to the first row so a non-empty list always has a selection. Setting it
        // raises SelectedIndexChanged when the index actually changes, which rebinds the grids.
        if (_clientList.Items.Count > 0 && _clientList.SelectedIndex < 0)
            _clientList.SelectedIndex = 0;

        UpdateHeader();
        UpdateButtons();
        // The current section receives the refreshed client list and selection.
        Section(_section)?.SetScope(_clients.ToList(), SelectedClient);
        RefreshNews();
    }

    private void SaveClients()
    {
        // A failed save is logged and shown, but the in-memory list keeps the change.
        try
        {
            _s.Clients.Save(_clients);
        }
        catch (Exception ex)
        {
            _s.Log.Error("Αποθήκευση πελατών", ex);
            MessageBox.Show(this, "Δεν αποθηκεύτηκε η λίστα πελατών: " + ex.Message, "Σφάλμα", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // --- Πελάτες ---

    private void AddClient()
    {
        // Edition.Lite stops at one company.
        if (Edition.Lite && _clients.Count >= 1)
        {
            MessageBox.Show(this, "Το MyDataDocs Business είναι για μία εταιρεία. Για περισσότερες εταιρείες ή για λογιστικό γραφείο υπάρχει το MyDataDocs — επικοινώνησε με το ZALSANIX.",
                "MyDataDocs Business", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var lic = Lic;
        // A MaxClients of zero or less sets no limit; otherwise adding stops at the licensed
        // count.
        if (lic != null && lic.MaxClients > 0 && _clients.Count >= lic.MaxClients)
        {
            MessageBox.Show(this, $"Η άδειά σου καλύπτει έως {lic.MaxClients} πελάτες. Για περισσότερους επικοινώνησε με το ZALSANIX.",
                "MyDataDocs Business", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var f = new ClientForm(null);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        _clients.Add(f.Result);
        SaveClients();
        RefreshClientList(f.Result.Id);
    }

    private void ImportClients()
    {
        if (Edition.Lite) return;
        using var w = new ImportWizard(_s, _clients.ToList(), rows =>
        {
            // The wizard's callback works on cloned clients. If saving fails, _clients stays as it
            // was and the callback returns false. Only a successful save swaps in the draft and
            // refreshes the list.
            var draft = _clients.Select(c => c.Clone()).ToList();
            ClientImport.Apply(rows, draft);
            try
            {
                _s.Clients.Save(draft);
            }
            catch (Exception ex)
            {
                _s.Log.Error("Εισαγωγή πελατών: αποθήκευση", ex);
                // The exception text passes through the redactor before it is shown.
                MessageBox.Show(this, "Δεν αποθηκεύτηκε η λίστα πελατών: " + _s.Redactor.Redact(ex.Message) +
                    "\nΔεν άλλαξε τίποτα.", "Σφάλμα", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            _clients = draft;
            RefreshClientList();
            return true;
        });
        w.ShowDialog(this);
    }

    private void EditClient()
    {
        var c = SelectedClient;
        if (c == null) return;
        using var f = new ClientForm(c);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        var i = _clients.FindIndex(x => x.Id == c.Id);
        // The edited client replaces the old entry at the same position; RefreshClientList then
        // re-sorts.
        _clients[i] = f.Result;
        SaveClients();
        RefreshClientList(f.Result.Id);   // μένει επιλεγμένος ο πελάτης που διορθώθηκε
    }

    private void DeleteClient()
    {
        var c = SelectedClient;
        if (c == null) return;
        if (MessageBox.Show(this, $"Διαγραφή {(Edition.Lite ? "της εταιρείας" : "του πελάτη")} «{c.Name}»;\nΤα αρχεία που έχουν κατέβει δεν σβήνονται.",
                "Διαγραφή", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The removed client's fetched results go too, so they disappear from the grids and
        // totals.
        _clients.RemoveAll(x => x.Id == c.Id);
        _results.Remove(c.Id);
        SaveClients();
        RefreshClientList();
        BindGrids();
    }

    // --- Έλεγχος σύνδεσης ---

    private async Task TestConnection()
    {
        var c = SelectedClient;
        if (c == null) return;
        // A client with only TAXISnet credentials cannot be tested against myDATA.
        if (!c.HasMyData)
        {
            MessageBox.Show(this, "Ο πελάτης «" + c.Name + "» δεν έχει κωδικούς myDATA (μόνο TAXISnet).",
                "Έλεγχος σύνδεσης", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The test gives up after 90 seconds, and Friendly then reports a timeout.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        try
        {
            SetBusy(true, "Έλεγχος σύνδεσης για " + c.Name + "…");
            await _s.MyData(c).TestConnectionAsync(cts.Token);
            _clientStatus[c.Id] = ClientStatus.Ok;
            _clientList.Invalidate();
            _status.Text = c.Name + ": η σύνδεση με το myDATA είναι εντάξει";
            MessageBox.Show(this, "Η σύνδεση για «" + c.Name + "» είναι εντάξει.", "Έλεγχος σύνδεσης",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) when (ex is MyDataException or OperationCanceledException)
        {
            if (ex is MyDataAuthException)   // μόνο αποδεδειγμένα λάθος διαπιστευτήρια αλλάζουν ετικέτα
            {
                _clientStatus[c.Id] = ClientStatus.Error;
                _clientList.Invalidate();
            }
            _status.Text = c.Name + ": αποτυχία σύνδεσης";
            MessageBox.Show(this, Friendly(ex), "Έλεγχος σύνδεσης", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // Runs on success and on every caught failure, so the buttons are re-enabled.
            SetBusy(false);
        }
    }

    // --- Άντληση ---

    private async Task Fetch(IReadOnlyList<ClientInfo> clients)
    {
        // An empty client list does nothing, not even the date checks.
        if (clients.Count == 0) return;
        if (!_from.IsValid || !_to.IsValid)
        {
            MessageBox.Show(this, "Συμπλήρωσε σωστά τις ημερομηνίες (ΗΗ/ΜΜ/ΕΕΕΕ).", "Περίοδος",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var from = _from.Value.Date;
        var to = _to.Value.Date;
        if (from > to)
        {
            MessageBox.Show(this, "Η ημερομηνία «Από» είναι μετά την «Έως».", "Περίοδος",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var sides = _fetchSides;
        // Switches to the tab whose side is being fetched, so the incoming rows are visible.
        if (sides == FetchSides.IncomeOnly) ShowTab(false);   // δείχνει την καρτέλα που αντλείται
        if (sides == FetchSides.ExpenseOnly) ShowTab(true);
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        var errors = new List<string>();
        var warnings = new HashSet<string>();   // distinct — το ίδιο μήνυμα μία φορά
        // The progress maximum is the client count. done advances for every client, whether
        // skipped, failed or fetched.
        SetBusy(true, "Άντληση…", clients.Count);
        // Progress<T> raises its callback on the context that created it, here the UI thread, so
        // the label can be set directly.
        var progress = new Progress<string>(m => _status.Text = m);
        var done = 0;
        try
        {
            foreach (var c in clients)
            {
                // Cancellation is checked between clients; it escapes to the outer catch and ends
                // the loop.
                ct.ThrowIfCancellationRequested();
                if (!c.HasMyData)
                {
                    errors.Add(c.Name + ": δεν έχει κωδικούς myDATA");
                    _progress.Value = Math.Min(++done, _progress.Maximum);
                    continue;
                }
                try
                {
                    // For each client: fetch, resolve the counterpart names, mark PDFs already on
                    // disk, then merge with any earlier result for that client according to the
                    // sides fetched.
                    var res = await DocService.FetchAsync(_s.MyData(c), c, from, to, ct, progress, sides);
                    var resolver = _s.NameResolver();
                    await resolver.ResolveAsync(res.All, progress, ct);
                    if (resolver.LastWarning is { } w) warnings.Add(w);
                    MarkExistingPdfs(res);
                    _results[c.Id] = DocService.Merge(_results.GetValueOrDefault(c.Id), res, sides);
                    _clientStatus[c.Id] = ClientStatus.Ok;
                    _s.Log.Info($"{c.Name}: {res.Income.Count} έσοδα, {res.Expenses.Count} έξοδα ({from:dd/MM/yyyy}–{to:dd/MM/yyyy})");
                }
                catch (MyDataException ex)
                {
                    // Only MyDataException is caught per client, so one client's failure does not
                    // stop the loop. Only an authentication failure marks the client with an
                    // error.
                    if (ex is MyDataAuthException) _clientStatus[c.Id] = ClientStatus.Error;
                    errors.Add(c.Name + ": " + ex.Message);
                    _s.Log.Error(c.Name + ": άντληση", ex);
                }
                _progress.Value = Math.Min(++done, _progress.Maximum);
                _clientList.Invalidate();
                // Rebinding after each client lets results appear as they arrive rather than only
                // at the end.
                BindGrids();   // κάθε πελάτης φαίνεται αμέσως — όχι μόνο στο τέλος του όλου
            }
            // The summary counts successes as clients minus errors; for example, 10 clients with 2
            // errors reads 8 of 10. It also notes when only one side was fetched and when ΓΓΠΣ
            // credentials are missing.
            _status.Text = (Edition.Lite
                    ? (errors.Count == 0 ? "Ολοκληρώθηκε η άντληση" : "Η άντληση απέτυχε")
                    : $"Ολοκληρώθηκε η άντληση για {clients.Count - errors.Count} από {clients.Count} πελάτες")
                + (sides == FetchSides.IncomeOnly ? " (μόνο έσοδα)"
                    : sides == FetchSides.ExpenseOnly
                        ? (Edition.Lite ? " (μόνο έξοδα — χωρίς τα 14.x/17.x που διαβιβάζει η ίδια η εταιρεία)" : " (μόνο έξοδα — χωρίς τα 14.x/17.x που διαβιβάζει ο ίδιος ο πελάτης)") : "")
                + (string.IsNullOrWhiteSpace(_s.Settings.GsisUsername) ? " · για επωνυμίες αντισυμβαλλομένων βάλε κωδικούς ΓΓΠΣ στις Ρυθμίσεις" : "");
        }
        catch (OperationCanceledException)
        {
            _status.Text = "Η άντληση διακόπηκε";
        }
        finally
        {
            // Clearing _cts hides Stop through SetBusy and tells AnySectionBusy that the fetch has
            // ended.
            _cts = null;
            SetBusy(false);
        }
        BindGrids();
        // Errors and distinct warnings are shown together after the run, with a warning icon only
        // if errors exist.
        if (errors.Count > 0 || warnings.Count > 0)
            MessageBox.Show(this, string.Join("\n", errors.Concat(warnings)), "Ολοκληρώθηκε με μηνύματα", MessageBoxButtons.OK,
                errors.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }

    /// <summary>PDF που υπάρχει ήδη στον φάκελο εξαγωγής μετράει ως «Exists»· αν λείπει το αρχείο
    /// που είχε κατέβει, το παραστατικό ξαναγίνεται διαθέσιμο.</summary>
    private void MarkExistingPdfs(FetchResult res)
    {
        // The expected path comes from the export folder, client name and document. A document
        // marked Downloaded whose file was deleted becomes Available again with no path.
        foreach (var d in res.All.Where(x => x.HasPdfUrl))
        {
            var path = FileNaming.PdfPath(_s.Settings.ExportFolder, d.ClientName, d);
            if (PdfDownloader.FileIsPdf(path))
            {
                d.PdfState = PdfState.Exists;
                d.PdfPath = path;
            }
            else if (d.PdfState is PdfState.Downloaded or PdfState.Exists)
            {
                d.PdfState = PdfState.Available;
                d.PdfPath = null;
            }
        }
    }

    private async Task DownloadPdfs()
    {
        // The documents are picked in this order: those checked anywhere in scope, otherwise the
        // rows selected in the current tab, otherwise, after confirmation, every row bound in that
        // tab.
        if (!Scope().Any()) { MessageBox.Show(this, "Κάνε πρώτα άντληση.", "PDF", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // Commits any pending cell edit before the checks are read.
        _incomeGrid.EndEdit();
        _expenseGrid.EndEdit();
        var all = Scope().SelectMany(r => r.All).ToList();
        var grid = CurrentGrid();
        var tab = grid == _expenseGrid ? "Έξοδα" : "Έσοδα";
        var chosen = all.Where(d => d.Checked).ToList();
        var scope = "τσεκαρισμένα";

        if (chosen.Count == 0)
        {
            chosen = grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.DataBoundItem).OfType<DocRecord>().ToList();
            scope = "μαρκαρισμένες γραμμές (" + tab + ")";
        }
        if (chosen.Count == 0)
        {
            var visible = VisibleDocs(grid);
            if (MessageBox.Show(this, $"Δεν έχεις τσεκάρει ή μαρκάρει κανένα παραστατικό.\n\nΝα κατέβουν όλα τα PDF της καρτέλας «{tab}» που φαίνονται ({visible.Count(d => d.HasPdfUrl)});",
                    "Κατέβασμα PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            chosen = visible;
            scope = "όλα της καρτέλας «" + tab + "»";
        }
        else
        {
            var income = chosen.Count(d => d.Side == DocSide.Income);
            if (MessageBox.Show(this, $"Θα κατέβουν τα {scope}: {chosen.Count} παραστατικά ({income} έσοδα, {chosen.Count - income} έξοδα).\n\nΣυνέχεια;",
                    "Κατέβασμα PDF", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        }

        // The folder dialog can change the export folder, so the target paths are built only after
        // it.
        if (!ChooseExportFolder()) return;

        // Documents without a PDF address cannot be downloaded and are only counted for the
        // message.
        var blocked = chosen.Count(d => !d.HasPdfUrl);
        // Queues only documents that have an address and are not already downloaded or on disk,
        // each paired with its target path.
        var items = chosen.Where(d => d.HasPdfUrl && d.PdfState is not (PdfState.Downloaded or PdfState.Exists))
            .Select(d => (Doc: d, Path: FileNaming.PdfPath(_s.Settings.ExportFolder, d.ClientName, d))).ToList();
        if (items.Count == 0)
        {
            MessageBox.Show(this, blocked > 0
                ? $"Από τα τσεκαρισμένα δεν υπάρχει PDF για κατέβασμα ({blocked} δεν εκδόθηκαν μέσω παρόχου, τα υπόλοιπα έχουν ήδη κατέβει)."
                : "Τα τσεκαρισμένα έχουν ήδη κατέβει.", "PDF", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        _cts = new CancellationTokenSource();
        SetBusy(true, $"Κατέβασμα {items.Count} PDF…", items.Count);
        var progress = new Progress<PdfProgress>(p =>
        {
            _progress.Value = Math.Min(p.Done, _progress.Maximum);
            _status.Text = $"PDF {p.Done}/{p.Total}";
        });
        try
        {
            // At most 4 downloads run at once, sharing the app's HTTP client.
            var downloader = new PdfDownloader(_s.Http, _s.Log, null) { MaxParallel = 4 };
            await downloader.DownloadAllAsync(items, progress, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            _status.Text = "Το κατέβασμα διακόπηκε";
        }
        catch (Exception ex)
        {
            _s.Log.Error("Κατέβασμα PDF", ex);
            MessageBox.Show(this, "Σφάλμα στο κατέβασμα: " + ex.Message, "PDF", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _cts = null;
            SetBusy(false);
        }
        // The result counts are read back from each queued document's PdfState after the run,
        // cancelled or not.
        var docsDone = items.Select(i => i.Doc).ToList();
        var ok = docsDone.Count(d => d.PdfState == PdfState.Downloaded);
        var had = docsDone.Count(d => d.PdfState == PdfState.Exists);
        var nopdf = docsDone.Count(d => d.PdfState == PdfState.NotPdf);
        var failed = docsDone.Count(d => d.PdfState == PdfState.Failed);
        _status.Text = $"PDF: {ok} κατέβηκαν, {had} υπήρχαν, {nopdf} όχι PDF, {failed} απέτυχαν";
        BindGrids();
        if (MessageBox.Show(this,
                $"Κατέβηκαν: {ok}\nΥπήρχαν ήδη: {had}\nΌχι PDF (π.χ. ο πάροχος έστειλε σελίδα): {nopdf}\nΑπέτυχαν: {failed}\n\n" +
                "Όσα δεν κατέβηκαν φαίνονται στη στήλη PDF (φίλτρο «PDF με πρόβλημα»).\n\nΦάκελος: " + _s.Settings.ExportFolder + "\n\nΝα ανοίξει ο φάκελος;",
                "Κατέβασμα PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
        {
            // With one client, its sanitized subfolder opens; with several, the export folder
            // root.
            var clients = docsDone.Select(d => d.ClientName).Distinct().ToList();
            OpenFolder(clients.Count == 1 ? Path.Combine(_s.Settings.ExportFolder, FileNaming.Sanitize(clients[0], "Πελάτης")) : _s.Settings.ExportFolder);   // ένας πελάτης: μόνο ο δικός του φάκελος
        }
    }

    // --- Excel ---

    private void ExportExcel()
    {
        // Writes one spreadsheet per result in scope. A file that cannot be written, for example
        // because it is open elsewhere, gives a warning and the others are still written.
        if (!Scope().Any())
        {
            MessageBox.Show(this, "Κάνε πρώτα άντληση.", "Excel", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var saved = new List<string>();
        foreach (var r in Scope())
        {
            var path = FileNaming.ExcelPath(_s.Settings.ExportFolder, r.Client.Name, r.From, r.To);
            try
            {
                ExcelExporter.Export(path, r);
                saved.Add(path);
            }
            catch (IOException ex)
            {
                MessageBox.Show(this, "Δεν γράφτηκε το " + Path.GetFileName(path) + ". Μήπως είναι ανοιχτό στο Excel;\n" + ex.Message,
                    "Excel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        _status.Text = $"Excel: {saved.Count} αρχεία";
        // One file opens its own folder; several open the export folder root; none opens nothing.
        if (saved.Count == 1) OpenFolder(Path.GetDirectoryName(saved[0]));   // ένας πελάτης: άνοιξε τον φάκελό του
        else if (saved.Count > 1) OpenFolder(_s.Settings.ExportFolder);     // πολλοί πελάτες: ο φάκελος εξαγωγής
    }

    // --- Grids ---

    private bool ChooseExportFolder()
    {
        using var dlg = new FolderBrowserDialog
        {
            Description = "Πού να αποθηκευτούν τα PDF; (μέσα δημιουργούνται υποφάκελοι Πελάτης\\ΕΕΕΕ-ΜΜ\\Έσοδα|Έξοδα)",
            UseDescriptionForTitle = true,
            SelectedPath = _s.Settings.ExportFolder,
            ShowNewFolderButton = true
        };
        // Creates the current folder first so the dialog can open on it; any error here is
        // ignored.
        try { Directory.CreateDirectory(_s.Settings.ExportFolder); } catch { }
        if (dlg.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dlg.SelectedPath)) return false;
        // Paths are compared without case, as on Windows. An unchanged folder skips the save and
        // the disk re-check.
        if (!string.Equals(dlg.SelectedPath, _s.Settings.ExportFolder, StringComparison.OrdinalIgnoreCase))
        {
            _s.Settings.ExportFolder = dlg.SelectedPath;
            // Αποθήκευση αμέσως, ώστε η επιλογή να μείνει και για την επόμενη φορά
            try { _s.SettingsStore.Save(_s.Settings); } catch (Exception ex) { _s.Log.Error("Αποθήκευση φακέλου", ex); }
            foreach (var r in _results.Values) MarkExistingPdfs(r);   // δείχνει ✓ αμέσως όσα υπάρχουν ήδη στον νέο φάκελο
        }
        return true;
    }

    private DataGridView CurrentGrid() => _showExpenses ? _expenseGrid : _incomeGrid;

    /// <summary>
    /// The rows currently bound, that is, after filter, search and sort.
    /// </summary>
    private static List<DocRecord> VisibleDocs(DataGridView g) => g.Rows.Cast<DataGridViewRow>()
        .Select(r => r.DataBoundItem).OfType<DocRecord>().ToList();

    private void SetCheckedVisible(DataGridView g, bool value)
    {
        // Commits any pending edit before every bound row gets the same checked value.
        g.EndEdit();
        foreach (var d in VisibleDocs(g)) d.Checked = value;
        g.Invalidate();
        UpdateCheckedStatus();
    }

    private void UpdateCheckedStatus()
    {
        // Documents checked anywhere in scope take precedence. Only when none are checked does the
        // count of selected rows in the current tab show, and only when it is above one. For
        // example, 0 checked and 3 selected shows 3 marked on both the label and the PDF button.
        var total = Scope().SelectMany(r => r.All).Count(d => d.Checked);
        var marked = total == 0 ? CurrentGrid().SelectedRows.Count : 0;
        _selectedLabel.Text = total > 0 ? $"{total} επιλεγμένα" : marked > 1 ? $"{marked} μαρκαρισμένα" : "";
        _selectedLabel.Visible = _selectedLabel.Text.Length > 0;
        _pdf.Text = total > 0 ? "↓  Κατέβασμα PDF · " + total : marked > 1 ? "↓  Κατέβασμα PDF · " + marked : "↓  Κατέβασμα PDF";
        _pdf.FitWidth();
    }

    // --- Πρότυπα & email ---

    private void EditEmailSettings()
    {
        // The dialog saves the email settings itself and reports whether it did.
        if (EmailReviewForm.EditSettings(this, _s))
            _status.Text = "Ρυθμίσεις email αποθηκεύτηκαν";
    }

    // --- Ρυθμίσεις ---

    private void EditSettings()
    {
        // The ΓΓΠΣ test looks up the selected client's AFM, or the first client's when none is
        // selected.
        var testAfm = SelectedClient?.Afm ?? _clients.FirstOrDefault()?.Afm;
        using var f = new SettingsForm(_s.Settings, async (u, p) =>
        {
            // Refuses to test without a valid Greek AFM to look up.
            if (string.IsNullOrWhiteSpace(testAfm) || !AfmNameResolver.IsValidGreekAfm(testAfm))
                return Edition.Lite ? "Πρόσθεσε πρώτα την εταιρεία με σωστό ΑΦΜ — η δοκιμή ψάχνει τον ΑΦΜ της."
                    : "Πρόσθεσε πρώτα έναν πελάτη με σωστό ΑΦΜ — η δοκιμή ψάχνει τον ΑΦΜ του.";
            // The typed credentials are registered with the redactor before the call, so any error
            // text shown below has them masked.
            _s.Redactor.Register(u, p);
            // The lookup gives up after 40 seconds and then reports that ΓΓΠΣ did not answer.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
            try
            {
                var name = await new GsisClient(_s.Http, u, p).GetNameAsync(testAfm, cts.Token);
                return name == null ? "Οι κωδικοί δουλεύουν, αλλά ο ΑΦΜ " + testAfm + " δεν βρέθηκε."
                    : "Οι κωδικοί δουλεύουν ✓\n" + testAfm + ": " + name;
            }
            catch (Exception ex) when (ex is GsisException or HttpRequestException or OperationCanceledException)
            {
                return "Αποτυχία: " + _s.Redactor.Redact(ex is OperationCanceledException ? "η ΓΓΠΣ δεν απάντησε" : ex.Message);
            }
        });
        if (f.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Saved to disk before the live settings are replaced, so a failed save leaves both
            // unchanged.
            _s.SettingsStore.Save(f.Result);
            _s.Settings = f.Result;
            _s.Redactor.Register(f.Result.GsisUsername, f.Result.GsisPassword);
            _status.Text = f.Result.UseDevEndpoint ? "Ρυθμίσεις αποθηκεύτηκαν (ΔΟΚΙΜΑΣΤΙΚΟ myDATA)" : "Ρυθμίσεις αποθηκεύτηκαν";
            UpdateEnvBadge();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Δεν αποθηκεύτηκαν οι ρυθμίσεις: " + ex.Message, "Ρυθμίσεις", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // --- Φάκελοι & κατάσταση ---

    private void OpenFolder(string path)
    {
        try
        {
            // Creates the folder first so the file explorer always opens to an existing path. The
            // path is quoted for spaces, and errors are only logged.
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _s.Log.Error("Άνοιγμα φακέλου", ex);
        }
    }

    private void SetBusy(bool busy, string text = null, int max = 0)
    {
        _busy = busy;
        if (text != null) _status.Text = text;
        _progress.Visible = busy;
        if (busy)
        {
            // The maximum is at least 1. With max 0, the bar shows a marquee instead of counting.
            _progress.Maximum = Math.Max(1, max);
            _progress.Value = 0;
            _progress.Style = max > 0 ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee;
        }
        // Stop appears only while a token source exists, that is during a fetch or PDF download,
        // not during a connection test.
        _stop.Visible = busy && _cts != null;
        _stop.Enabled = _stop.Visible;
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        // On the all-clients row there is no selected client, so single-client fetch is disabled.
        var has = SelectedClient != null;   // στο "Όλοι οι πελάτες" κανένας πελάτης
        _add.Enabled = _import.Enabled = !_busy;
        _fetchOne.Enabled = has && !_busy;
        _fetchAll.Enabled = _clients.Count > 0 && !_busy;
        // The PDF, spreadsheet and check actions need at least one result in scope.
        _pdf.Enabled = _excel.Enabled = _checkAll.Enabled = _checkNone.Enabled = Scope().Any() && !_busy;
        _settings.Enabled = _emailSettings.Enabled = _navSettings.Enabled = _navEmail.Enabled = !_busy;
        _from.Enabled = _to.Enabled = !_busy;
        foreach (var b in _periods) b.Enabled = !_busy;
        foreach (var b in _sides) b.Enabled = !_busy;
    }

    // --- Μικροβοήθειες ---

    private string Friendly(Exception ex)
    {
        // A cancellation comes from the 90-second timeout here, so it is reported as ΑΑΔΕ not
        // answering in time. Other messages are redacted before display.
        if (ex is OperationCanceledException) return "Η ΑΑΔΕ δεν απάντησε εγκαίρως. Δοκίμασε ξανά.";
        return _s.Redactor.Redact(ex.Message);
    }
}
