/*
 * Shows the tax-office requests stored for the clients in scope as a filterable, searchable grid
 * with a detail pane, and lets the user refresh them from the remote service, clear their flags
 * and draft reply emails. SetScope picks the clients and reloads the stored data unless a fetch is
 * running. Bind rebuilds the rows from Data using the current filter chip and search text, then
 * refreshes the detail pane and button states. FetchAsync logs in per client, merges the fresh
 * list into the stored one, and saves, rebinds and raises Changed after each client; the same
 * button cancels it through the shared token source. Cell painting draws every column itself from
 * the objects kept in row and cell tags.
 */
namespace MyDataDocs.App;

using System.ComponentModel;
using MyDataDocs.Core;

/// <summary>«Αιτήματα ΑΑΔΕ» — what the tax office asks of the client: a working list over the whole
/// fetched set, with flags for what is new or changed.</summary>
internal sealed class RequestsView : UserControl, ISectionView
{
    /// <summary>
    /// The position of each label is the index stored in _filter and tested by Bind's switch: 1
    /// flagged, 2 answered, 3 open, anything else all.
    /// </summary>
    private static readonly string[] Filters = ["Όλα", "Νέα / αλλαγές", "Απαντημένα", "Ανοιχτά"];

    private readonly AppServices _s;
    /// <summary>
    /// Loaded in the constructor and in SetScope, and written by Save after each fetched client and
    /// after marking items as seen.
    /// </summary>
    private readonly JsonDataStore<RequestsData> _store;

    /// <summary>The persisted list this view edits.</summary>
    public RequestsData Data { get; private set; } = new();
    private List<ClientInfo> _clients = new();
    /// <summary>
    /// When set, Scope narrows everything to this one client; when null, every client in _clients
    /// is in scope.
    /// </summary>
    private ClientInfo? _selected;
    private int _filter; // 0 Όλα · 1 Νέα · 2 Απαντημένα · 3 Ανοιχτά
    /// <summary>
    /// Exists only while a fetch runs: created at the start of FetchAsync and disposed and cleared
    /// in its finally, so cancelling while idle does nothing.
    /// </summary>
    private CancellationTokenSource? _cts;

    private readonly Label _count = ViewKit.ToolLabel("");
    private readonly UiButton _fetch = new("↻  Έλεγχος αιτημάτων", ButtonKind.Primary);
    private readonly UiButton _seen = new("✓  Σήμανση ως ελεγμένα", ButtonKind.Secondary);
    private readonly UiButton _email = new("✉  Email απάντησης", ButtonKind.Secondary);
    private readonly UiButton[] _chips = Filters.Select(f => new UiButton(f, ButtonKind.Chip)).ToArray();
    private readonly TextBox _search = new() { PlaceholderText = "Αναζήτηση αιτήματος…" };
    private readonly DataGridView _grid = ViewKit.Grid(64);
    private readonly RequestDetail _detail = new() { Dock = DockStyle.Right, Width = 440 };
    private readonly StatusBar _status = new();
    /// <summary>
    /// Replaced in Build; until then it reports -1, so no row is drawn as hovered.
    /// </summary>
    private Func<int> _hover = () => -1;

    public RequestsView(AppServices s)
    {
        _s = s;
        _store = new JsonDataStore<RequestsData>(s.Paths.RequestsFile);
        Data = _store.Load();
        Dock = DockStyle.Fill;
        BackColor = Theme.Surface;
        Build();
        Wire();
        // Matches the default _filter of 0, the "all" chip.
        _chips[0].Selected = true;
    }

    public bool IsBusy { get; private set; }
    public event EventHandler? Changed;

    private void Build()
    {
        foreach (var c in _chips) c.Margin = new Padding(0, 4, 8, 0);
        var search = new SearchField(_search, 210) { Margin = new Padding(6, 2, 0, 0) };
        var toolbar = ViewKit.Toolbar(
            new List<Control> { _count }.Concat(_chips).Concat(new Control[] { search }).ToArray(),
            new Control[] { _seen, _email, _fetch });

        // The flag column has no text; its cell Tag carries the ClientInfo, and painting picks
        // what to draw by these column names.
        _grid.ColumnHeadersVisible = false;
        _grid.CellBorderStyle = DataGridViewCellBorderStyle.None;
        ViewKit.Col(_grid, "", 88, fill: false, name: "flag");
        ViewKit.Col(_grid, "Θέμα", 220, fill: false, name: "main");
        ViewKit.Col(_grid, "Κατάσταση", 140, fill: false, name: "state");
        _hover = ViewKit.TrackHover(_grid);

        // Fill controls are added before the edge-docked ones so they take only the space those
        // leave.
        var body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface };
        body.Controls.Add(_grid);
        body.Controls.Add(Theme.Line(DockStyle.Right));
        body.Controls.Add(_detail);
        Controls.Add(body);
        Controls.Add(Theme.Line(DockStyle.Top));
        Controls.Add(toolbar);
        Controls.Add(_status);
    }

    private void Wire()
    {
        // One button both starts and stops: while busy a click only cancels the token, and the
        // running FetchAsync resets the state itself.
        _fetch.Click += async (_, _) =>
        {
            if (IsBusy) { _cts?.Cancel(); _status.Text = "Διακοπή…"; }
            else await FetchAsync();
        };
        _seen.Click += (_, _) => MarkSeen();
        _email.Click += (_, _) => EmailAnswers();
        for (var i = 0; i < _chips.Length; i++)
        {
            // The loop variable is shared by all iterations of a for loop, so each handler needs
            // its own copy of the index.
            var idx = i;
            _chips[i].Click += (_, _) =>
            {
                _filter = idx;
                for (var j = 0; j < _chips.Length; j++) _chips[j].Selected = j == idx;
                Bind();
            };
        }
        _search.TextChanged += (_, _) => Bind();
        _grid.SelectionChanged += (_, _) => { ShowDetail(); UpdateButtons(); };
        _grid.CellPainting += OnCellPainting;
    }

    private IEnumerable<ClientInfo> Scope() => _selected is null ? _clients : [_selected];

    public void SetScope(List<ClientInfo> clients, ClientInfo? selected)
    {
        _clients = clients;
        _selected = selected;
        // A running fetch catches its own save — reloading mid-fetch would lose state.
        if (!IsBusy) Data = _store.Load();
        Bind();
    }

    /// <summary>Every fetched request of the client (or of the whole office), flagged or not.</summary>
    private IEnumerable<AadeRequest> Items(Guid? client) =>
        Data.Clients.Where(kv => client is null || kv.Key == client).SelectMany(kv => kv.Value.Items);

    public int Flagged(Guid? client = null) => Items(client).Count(i => i.Flag.Length > 0);
    /// <summary>
    /// An answered item flagged "changed" counts here but not in ChangedOnly; an item flagged "new"
    /// counts in ChangedOnly whether answered or not.
    /// </summary>
    public int AnsweredNew(Guid? client = null) => Items(client).Count(i => i.Flag == "changed" && i.IsAnswered);
    /// <summary>Alerts that still need an answer — already answered ones stop alerting.</summary>
    public int ChangedOnly(Guid? client = null) => Items(client).Count(i => i.Flag.Length > 0 && (i.Flag != "changed" || !i.IsAnswered));
    /// <summary>
    /// Max over nullable dates skips clients never fetched and gives null when none has run or Data
    /// is empty.
    /// </summary>
    public DateTime? LastRun => Data.Clients.Values.Max(c => c.LastRun);

    private void UpdateButtons()
    {
        _fetch.Text = IsBusy ? "■  Διακοπή" : "↻  Έλεγχος αιτημάτων";
        _fetch.FitWidth();
        // Stays enabled while busy so it can act as the stop button; otherwise it needs a scoped
        // client with TAXISnet credentials.
        _fetch.Enabled = IsBusy || Scope().Any(c => c.HasTaxis);
        _seen.Enabled = !IsBusy && _grid.SelectedRows.Count > 0;
        _email.Enabled = !IsBusy && _grid.SelectedRows.Cast<DataGridViewRow>().Any(r => r.Tag is AadeRequest { IsAnswered: true });
    }

    // ---------------------------------------------------------------- list

    private void Bind()
    {
        // An empty or whitespace-only search turns off text matching.
        var q = _search.Text.Trim();
        var rows = new List<(ClientInfo Client, AadeRequest Item)>();
        foreach (var c in Scope())
        {
            if (!Data.Clients.TryGetValue(c.Id, out var cr)) continue;
            foreach (var i in cr.Items)
            {
                // Example: with the "Ανοιχτά" chip (index 3), only items whose IsAnswered is false
                // pass.
                var pass = _filter switch { 1 => i.Flag.Length > 0, 2 => i.IsAnswered, 3 => !i.IsAnswered, _ => true };
                if (!pass) continue;
                // A query matches the client name, case number, subject, category or status,
                // ignoring case; "a-12" would match case number "A-123".
                if (q.Length > 0 && !$"{c.Name} {i.CaseNumber} {i.Subject} {i.Category} {i.Status}"
                        .Contains(q, StringComparison.CurrentCultureIgnoreCase)) continue;
                rows.Add((c, i));
            }
        }
        _grid.Rows.Clear();
        // Flagged items come first, then the newest by status change, falling back to first-seen,
        // so a flagged item from last month still sits above an unflagged change from yesterday.
        foreach (var (c, i) in rows
                     .OrderByDescending(x => x.Item.Flag.Length > 0)
                     .ThenByDescending(x => x.Item.StatusChangedAt ?? x.Item.FirstSeen))
        {
            // The request goes in the row Tag and the client in the first cell's Tag; ShowDetail,
            // painting, MarkSeen and EmailAnswers all read them from there.
            var idx = _grid.Rows.Add("", i.Subject, i.Status);
            _grid.Rows[idx].Tag = i;
            _grid.Rows[idx].Cells[0].Tag = c;
        }

        // The count covers every stored item of the scoped clients regardless of filter and
        // search, so it can exceed the visible rows.
        var idsSet = Scope().Select(c => c.Id).ToHashSet();
        var all = Data.Clients.Where(kv => idsSet.Contains(kv.Key)).SelectMany(kv => kv.Value.Items).ToList();
        var flagged = all.Count(i => i.Flag.Length > 0);
        _count.Text = $"{all.Count} {(all.Count == 1 ? "αίτημα" : "αιτήματα")} · {flagged} με σήμανση";
        ShowDetail();
        UpdateButtons();
    }

    /// <summary>
    /// Parses with the invariant culture; anything unparseable, including an empty string, is
    /// returned unchanged.
    /// </summary>
    private static string Short(string iso) =>
        DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d.ToString("dd/MM/yyyy") : iso;

    private void ShowDetail()
    {
        // With no current row both arguments are null.
        _detail.Show(_grid.CurrentRow?.Cells[0].Tag as ClientInfo,
            _grid.CurrentRow?.Tag as AadeRequest, Short);
    }

    // --------------------------------------------------------------- fetch

    private ClientRequests Of(Guid id)
    {
        // Creates the entry on first use so a client whose first fetch fails still gets a stored
        // status and message.
        if (!Data.Clients.TryGetValue(id, out var d)) Data.Clients[id] = d = new ClientRequests();
        return d;
    }

    private async Task FetchAsync()
    {
        var clients = Scope().Where(c => c.HasTaxis).ToList();
        // Returns before setting IsBusy, so nothing changes when no scoped client has credentials.
        if (clients.Count == 0) return;
        IsBusy = true;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        UpdateButtons();
        var totalNew = 0;
        var totalChanged = 0;
        var totalAnswered = 0;
        var problems = new List<string>();
        // One client with a 60-second timeout serves every login in this run and is disposed when
        // the method ends.
        using var http = new HttpClient(TaxisnetSession.CreateHandler()) { Timeout = TimeSpan.FromSeconds(60) };
        try
        {
            var i = 0;
            foreach (var c in clients)
            {
                if (ct.IsCancellationRequested) break;
                i++;
                _status.Text = $"{c.Name} ({i}/{clients.Count}): σύνδεση…";
                // Registered before any request so the Redact call on a later error message knows
                // these values.
                _s.Redactor.Register(c.TaxisUsername, c.TaxisPassword);
                var cr = Of(c.Id);
                try
                {
                    var api = new AadeRequestsClient(http);
                    // A failed login becomes an AadeApiException, whose message is shown without
                    // the connection prefix.
                    if (!await api.LoginAsync(c.TaxisUsername.Trim(), c.TaxisPassword, ct))
                        throw new AadeApiException("Λάθος όνομα χρήστη ή κωδικός TAXISnet.");
                    _status.Text = $"{c.Name} ({i}/{clients.Count}): ανάγνωση αιτημάτων…";
                    await api.GetUserAsync(c.Afm, ct);
                    var fresh = await api.ListAsync(ct);
                    // On a client's first run no previous list is passed, so the fetched list
                    // becomes the baseline; the returned counts are new, changed and answered
                    // items.
                    var (merged, n, ch, an) = AadeRequestsClient.Merge(cr.LastRun is null ? null : cr.Items, fresh, DateTime.Now);
                    cr.Items = merged;
                    cr.Status = "ok";
                    // Example: n=2, ch=1, an=1 gives "2 νέα, 1 αλλαγές, 1 απαντήθηκαν"; with
                    // n+ch=0 the message is "no changes" even if an is above zero.
                    cr.Message = cr.LastRun is null ? $"Πρώτος έλεγχος: {merged.Count} αιτήματα (βάση σύγκρισης)"
                        : n + ch == 0 ? "Χωρίς αλλαγές"
                        : $"{n} νέα, {ch} αλλαγές" + (an > 0 ? $", {an} απαντήθηκαν" : "");
                    // Set after the message, which tests whether this is the first run.
                    cr.LastRun = DateTime.Now;
                    totalNew += n; totalChanged += ch; totalAnswered += an;
                    _s.Log.Info($"Αιτήματα ΑΑΔΕ: {c.Name}: {cr.Message}");
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    // Cancellation raised by the token is rethrown by the filter above and ends
                    // the whole loop; any other failure, including an HttpClient timeout, is
                    // recorded for this client and the loop goes on.
                    cr.Status = "error";
                    cr.Message = "Σφάλμα: " + _s.Redactor.Redact(ex is AadeApiException ? ex.Message : $"σύνδεση με ΑΑΔΕ — {ex.Message}");
                    problems.Add($"{c.Name}: {cr.Message}");
                    _s.Log.Error($"Αιτήματα ΑΑΔΕ {c.Name}", ex);
                }
                // Saving and rebinding after every client keeps earlier results even if a later
                // client is cancelled.
                Save();
                Bind();
                Changed?.Invoke(this, EventArgs.Empty);
                // Pauses 1.5 seconds between clients, but not after the last; the pause itself can
                // be cancelled.
                if (i < clients.Count) await Task.Delay(1500, ct);
            }
            _status.Text = $"Τέλος — {totalNew} νέα, {totalChanged} αλλαγές, {totalAnswered} απαντημένα"
                + (problems.Count > 0 ? $", {problems.Count} πελάτες με σφάλμα" : "");
        }
        catch (OperationCanceledException)
        {
            _status.Text = "Η διαδικασία ακυρώθηκε";
        }
        finally
        {
            IsBusy = false;
            _cts.Dispose();
            _cts = null;
            UpdateButtons();
        }
        // Shown after the busy state is reset, and also after a cancellation if earlier clients
        // had failed.
        if (problems.Count > 0)
            MessageBox.Show(this, string.Join("\n\n", problems), "Αιτήματα ΑΑΔΕ — σφάλματα",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void Save()
    {
        // A failed save is logged and shown in the status bar, not thrown, so a fetch loop carries
        // on.
        try { _store.Save(Data); }
        catch (Exception ex)
        {
            _s.Log.Error("Αποθήκευση αιτημάτων", ex);
            _status.Text = "Δεν αποθηκεύτηκαν τα αιτήματα: " + ex.Message;
        }
    }

    private void MarkSeen()
    {
        var picked = _grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Tag).OfType<AadeRequest>().ToList();
        if (picked.Count == 0) return;
        // The rows hold the same objects as Data, so clearing their flags here is what Save
        // persists; cleared items leave the "new" filter and the flag counts.
        foreach (var i in picked) i.Flag = "";
        Save();
        Bind();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // -------------------------------------------------------------- email

    private void EmailAnswers()
    {
        // Read fresh on each click so emails already sent are recognised.
        var log = new JsonDataStore<SentLog>(_s.Paths.SentLogFile).Load();
        var emails = new List<OutgoingEmail>();
        foreach (var row in _grid.SelectedRows.Cast<DataGridViewRow>())
        {
            if (row.Tag is not AadeRequest it || !it.IsAnswered) continue;
            // Rows without an answered request or a client produce no email.
            if (row.Cells[0].Tag is not ClientInfo c) continue;
            var mail = EmailComposer.RequestAnswer(_s.Settings, c, it);
            // Already-sent emails stay in the list but start unselected and are labelled in their
            // kind.
            if (mail.LogKeys.Any(k => log.WasSent(c.Id, k)))
            {
                mail.Selected = false;
                mail.Kind += " (έχει σταλεί)";
            }
            emails.Add(mail);
        }
        // Changed is raised only when the review form returns a count above zero.
        if (EmailReviewForm.Show(this, _s, emails) > 0) Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Cancels any running work.</summary>
    public void CancelWork() => _cts?.Cancel();

    // ----------------------------------------------------------- painting

    private void OnCellPainting(object? _, DataGridViewCellPaintingEventArgs e)
    {
        // Header cells and rows without a request keep the grid's own painting.
        if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.Graphics is null) return;
        if (_grid.Rows[e.RowIndex].Tag is not AadeRequest it) return;
        var g = e.Graphics;
        var name = _grid.Columns[e.ColumnIndex].Name;
        ViewKit.PaintRowBack(e, _hover() == e.RowIndex, e.ColumnIndex == 0);
        var cell = e.CellBounds;
        var mid = cell.Y + cell.Height / 2;
        switch (name)
        {
            case "flag":
                if (it.Flag == "new") ViewKit.Tag(g, cell.X + 24, mid, "ΝΕΟ", Theme.NewBg, Theme.NewFg);
                else if (it.Flag == "changed") ViewKit.Tag(g, cell.X + 24, mid, "ΑΛΛΑΓΗ", Theme.AccentSoft, Theme.AccentText);
                break;
            case "main":
                var c = _grid.Rows[e.RowIndex].Cells[0].Tag as ClientInfo;
                // Empty parts are dropped, so a missing client name or an empty Updated leaves no
                // stray separator.
                var sub = new[] { c?.Name ?? "", "ΑΙΤ " + it.CaseNumber, Short(it.Updated) }
                    .Where(x => x.Length > 0);
                Theme.TwoLines(g, new Rectangle(cell.X + 4, cell.Y, cell.Width - 12, cell.Height),
                    it.Subject, Theme.TableBold, Theme.Text, string.Join(" · ", sub), Theme.Small, Theme.Muted2);
                break;
            case "state":
                Color bg, fg;
                if (it.IsAnswered) (bg, fg) = (Theme.OkBg, Theme.OkFg);
                else if (it.Status.Contains("επεξεργ", StringComparison.CurrentCultureIgnoreCase)) (bg, fg) = (Theme.WarnBg, Theme.WarnFg);
                else (bg, fg) = (Theme.NeutralBg, Theme.Muted);
                // Example: a cell at X=300, width 140 (Right 440) and status text 60 wide gives
                // w=78, sx=max(304, 338)=338 and a pill 78 wide; text 150 wide gives sx=304 and a
                // pill only 112 wide.
                var w = TextRenderer.MeasureText(g, it.Status, Theme.SmallBold).Width + 18;
                var sx = Math.Max(cell.X + 4, cell.Right - 24 - w);
                Theme.Pill(g, new Rectangle(sx, cell.Y, cell.Right - 24 - sx, cell.Height), it.Status, Theme.SmallBold, bg, fg);
                break;
        }
        // Marks every cell of a request row as drawn, so the grid's default painting is skipped.
        e.Handled = true;
    }
}
