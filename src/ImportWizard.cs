/*
 * Loads customer rows from an .xlsx workbook, validates them against the existing customers, tests
 * each eligible row's myDATA credentials one at a time, and passes the rows to a commit callback
 * supplied by the caller. OpenFile reads and validates the rows into _rows. Fill mirrors them into
 * the grid by index, and RunMyDataChecks then walks the eligible rows, redrawing each grid row as
 * its result arrives. _checkCts also serves as the "check in progress" flag that UpdateUi uses to
 * lock the open, update and import controls. DoImport confirms the counts and the licence limit,
 * calls the callback, and on success can delete the source file before closing with OK.
 */
using System.Diagnostics;
using MyDataDocs.Core;

namespace MyDataDocs.App;

/// <summary>
/// Εισαγωγή πελατών από Excel: ανοίγει ένα .xlsx, ελέγχει κάθε γραμμή
/// (ΑΦΜ, κωδικοί), κάνει μία δοκιμαστική κλήση στο myDATA για κάθε πελάτη και
/// μετά περνάει τις έγκυρες γραμμές για αποθήκευση.
/// </summary>
internal sealed class ImportWizard : Form
{
    private readonly AppServices _s;
    /// <summary>
    /// Customers already stored. They are passed to Validate to decide new versus update, and their
    /// count feeds the licence limit in DoImport.
    /// </summary>
    private readonly IReadOnlyList<ClientInfo> _existing;
    /// <summary>
    /// Receives every row, not only the importable ones. Returning false keeps the wizard open and
    /// leaves the Excel file untouched.
    /// </summary>
    private readonly Func<IReadOnlyList<ImportRow>, bool> _commit;
    private readonly DataGridView _grid = new();
    /// <summary>
    /// Toggling this re-runs validation on the loaded rows, so the New/Update/Skip action of each
    /// row can change without reopening the file.
    /// </summary>
    private readonly CheckBox _update = new()
    {
        Text = "Ενημέρωση πελατών που υπάρχουν ήδη (ίδιος ΑΦΜ)",
        AutoSize = true, Margin = new Padding(0, 9, 0, 0)
    };
    /// <summary>
    /// Checked by default because the workbook holds credentials in plain text.
    /// </summary>
    private readonly CheckBox _deleteFile = new()
    {
        Text = "Διαγραφή του αρχείου Excel μετά την εισαγωγή (έχει κωδικούς)",
        AutoSize = true, Checked = true, Margin = new Padding(0, 9, 12, 0)
    };
    private readonly Label _summary = new() { AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(0, 9, 12, 0) };
    private readonly ProgressBar _progress = new() { Width = 160, Height = 16, Visible = false, Margin = new Padding(0, 10, 8, 0) };
    private readonly UiButton _stop = new("Σταμάτα έλεγχο", ButtonKind.Secondary) { Visible = false };
    private readonly UiButton _import = new("Εισαγωγή", ButtonKind.Primary) { Enabled = false };
    private readonly UiButton _open = new("📂  Άνοιγμα Excel…", ButtonKind.Primary);

    /// <summary>
    /// Index i here must always match grid row i. FillRow, Fill and the IndexOf lookup in
    /// RunMyDataChecks all rely on that pairing.
    /// </summary>
    private List<ImportRow> _rows = [];
    /// <summary>
    /// Set only after a read that returned at least one row, so DoImport deletes the file the
    /// current rows came from.
    /// </summary>
    private string? _file;
    /// <summary>
    /// Non-null only while the check loop in RunMyDataChecks runs. The stop button, a new open and
    /// form closing all cancel it.
    /// </summary>
    private CancellationTokenSource? _checkCts;

    private bool Checking => _checkCts != null;

    public ImportWizard(AppServices s, IReadOnlyList<ClientInfo> existing, Func<IReadOnlyList<ImportRow>, bool> commit)
    {
        _s = s;
        _existing = existing;
        _commit = commit;
        Text = "Εισαγωγή πελατών από Excel — MyDataDocs Business";
        Font = Theme.Body;
        BackColor = Theme.Surface;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        var area = Screen.FromControl(this).WorkingArea;
        // The window is capped at 1180×720 but kept 40 px inside the working area. For example, a
        // 1366×728 area gives 1180×688.
        Size = new Size(Math.Min(1180, area.Width - 40), Math.Min(720, area.Height - 40));
        MinimumSize = new Size(900, 520);

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(16, 14, 16, 8), BackColor = Theme.Surface };
        top.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(1100, 0),
            ForeColor = Theme.Muted,
            Margin = new Padding(0, 0, 0, 10),
            Text =
                "1. Κατέβασε το template και συμπλήρωσε μία γραμμή ανά πελάτη (ΑΦΜ, επωνυμία, κωδικοί myDATA και TAXISnet).\n" +
                "2. Άνοιξέ το εδώ: ελέγχονται ΑΦΜ και κωδικοί, και γίνεται μία δοκιμαστική κλήση στο myDATA για κάθε πελάτη.\n" +
                "3. Πάτα «Εισαγωγή». Οι κωδικοί αποθηκεύονται κρυπτογραφημένοι σε αυτόν τον υπολογιστή· οι TAXISnet ελέγχονται στην πρώτη άντληση."
        });

        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Theme.Surface };
        var template = new UiButton("⬇  Κατέβασμα template…", ButtonKind.Secondary);
        template.Click += (_, _) => SaveTemplate();
        _open.Click += async (_, _) => await Safe(OpenFile);
        row.Controls.Add(template);
        row.Controls.Add(_open);
        row.Controls.Add(_update);
        top.Controls.Add(row);

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = _grid.AllowUserToDeleteRows = _grid.AllowUserToResizeRows = false;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.BackgroundColor = Theme.Surface;
        _grid.BorderStyle = BorderStyle.None;
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = Theme.Subtle;
        _grid.ColumnHeadersDefaultCellStyle.Font = Theme.SmallBold;
        _grid.DefaultCellStyle.Font = Theme.Table;
        _grid.DefaultCellStyle.SelectionBackColor = Theme.AccentSoft;
        _grid.DefaultCellStyle.SelectionForeColor = Theme.Text;
        _grid.RowTemplate.Height = 28;
        // The column order must match the value order in FillRow's SetValues, and index 8 is
        // assumed to be the status column for the tooltip.
        AddColumn("#", 46);
        AddColumn("ΑΦΜ", 92);
        AddColumn("Επωνυμία", 230);
        AddColumn("myDATA", 70);
        AddColumn("TAXISnet", 64);
        AddColumn("ΑΜΚΑ/ΑΜΕ", 110);
        AddColumn("Email", 160);
        AddColumn("Ενέργεια", 90);
        AddColumn("Κατάσταση", 300, fill: true);
        // Όταν η έκδοση δεν ζητά οφειλές, η στήλη δεν έχει νόημα.
        _grid.Columns[5].Visible = Edition.DebtsEnabled;

        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(16, 10, 16, 8),
            BackColor = Theme.Subtle
        };
        var close = new UiButton("Κλείσιμο", ButtonKind.Secondary);
        close.Click += (_, _) => Close();
        _stop.Click += (_, _) => _checkCts?.Cancel();
        _import.Click += (_, _) => DoImport();
        bottom.Controls.Add(_summary);
        bottom.Controls.Add(_progress);
        bottom.Controls.Add(_stop);
        bottom.Controls.Add(_deleteFile);
        bottom.Controls.Add(_import);
        bottom.Controls.Add(close);

        // The grid is added before the docked panels so that, with WinForms docking order, it
        // fills only the space the top and bottom panels leave.
        Controls.Add(_grid);
        Controls.Add(top);
        Controls.Add(bottom);
        // Re-validates every row with the new flag, redraws, and checks any rows still Pending. If
        // a check run is active, RunMyDataChecks returns at once.
        _update.CheckedChanged += async (_, _) => await Safe(async () =>
        {
            if (_rows.Count == 0) return;
            ClientImport.Validate(_rows, _existing, _update.Checked);
            Fill();
            await RunMyDataChecks();
        });
        // Cancelling stops the check loop at its next await. The loop also tests IsDisposed after
        // each await.
        FormClosing += (_, _) => _checkCts?.Cancel();
        UpdateUi();
    }

    /// <summary>
    /// Wraps the async event handlers so an exception is logged and shown, with secrets redacted,
    /// instead of escaping the handler. No dialog appears if the form is already disposed.
    /// </summary>
    private async Task Safe(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            _s.Log.Error("Εισαγωγή πελατών: απρόσμενο σφάλμα", ex);
            if (IsDisposed)
                return;

            MessageBox.Show(this, "Κάτι πήγε στραβά στην εισαγωγή: " + _s.Redactor.Redact(ex.Message), "Εισαγωγή", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            UpdateUi();
        }
    }

    private void SaveTemplate()
    {
        using var dialog = new SaveFileDialog
        {
            Title = "Template εισαγωγής πελατών",
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = "MyDataDocs_Pelates_Template.xlsx",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        try
        {
            // myDATA columns are always included. The debts column follows the edition, as the
            // grid's AMKA/AME column does.
            ClientImport.CreateTemplate(dialog.FileName, hasMyData: true, Edition.DebtsEnabled);
            if (MessageBox.Show(this, "Το template αποθηκεύτηκε. Να ανοίξει τώρα στο Excel;", "Template",
                MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Δεν αποθηκεύτηκε το template: " + ex.Message, "Template", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async Task OpenFile()
    {
        using var dialog = new OpenFileDialog { Title = "Excel με πελάτες", Filter = "Excel (*.xlsx)|*.xlsx" };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        // Any running check is cancelled before the new file replaces _rows.
        _checkCts?.Cancel();
        List<ImportRow> rows;
        try
        {
            // InvalidDataException messages are shown unredacted as user-facing text. Any other
            // exception is logged and its message redacted.
            rows = ClientImport.Read(dialog.FileName, Edition.DebtsEnabled);
        }
        catch (InvalidDataException ex)
        {
            MessageBox.Show(this, ex.Message, "Εισαγωγή", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        catch (Exception ex)
        {
            _s.Log.Error("Εισαγωγή πελατών: ανάγνωση Excel", ex);
            MessageBox.Show(this, "Το αρχείο δεν διαβάστηκε: " + _s.Redactor.Redact(ex.Message), "Εισαγωγή", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Secrets are registered with the redactor right after reading, before the empty-file
        // check and before any later log or message could include them.
        _s.Redactor.Register([.. ClientImport.Secrets(rows)]);
        if (rows.Count == 0)
        {
            MessageBox.Show(this, "Το αρχείο δεν έχει γραμμές με πελάτες.", "Εισαγωγή", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // An empty or unreadable file returns earlier, so the previously loaded rows and file stay
        // in place.
        _file = dialog.FileName;
        _rows = rows;
        ClientImport.Validate(_rows, _existing, _update.Checked);
        _s.Log.Info($"Εισαγωγή πελατών: διαβάστηκαν {_rows.Count} γραμμές");
        Fill();
        await RunMyDataChecks();
    }

    private async Task RunMyDataChecks()
    {
        if (Checking)
            return;

        // Only rows that are Pending, have no validation errors, are not skipped and carry myDATA
        // credentials are checked.
        var todo = _rows.Where(r => r.MyDataCheck == MyDataCheck.Pending && r.Errors.Count == 0 && r.Action != ImportAction.Skip && r.HasMyData).ToList();
        if (todo.Count == 0)
        {
            UpdateUi();
            return;
        }

        using var cts = new CancellationTokenSource();
        _checkCts = cts;
        _progress.Maximum = todo.Count;
        _progress.Value = 0;
        UpdateUi();

        // The endpoint is chosen once per run, so a settings change takes effect on the next run.
        var baseUrl = _s.Settings.UseDevEndpoint ? AppServices.MyDataDev : AppServices.MyDataProd;
        try
        {
            for (var i = 0; i < todo.Count; i++)
            {
                var row = todo[i];
                if (cts.IsCancellationRequested)
                    break;

                // Waits one second before every call except the first. For 5 rows that is at least
                // 4 seconds of waiting. Cancelling during the wait returns, and the finally block
                // still resets the state.
                if (i > 0)
                {
                    try { await Task.Delay(TimeSpan.FromSeconds(1), cts.Token); }
                    catch (OperationCanceledException) { return; }
                    if (IsDisposed)
                        break;
                }

                _summary.Text = $"Έλεγχος myDATA {i + 1}/{todo.Count}: {row.Name}";
                // The linked source ends a call after 60 seconds or on overall cancellation,
                // whichever comes first.
                using var one = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
                one.CancelAfter(TimeSpan.FromSeconds(60));
                try
                {
                    var client = new MyDataClient(_s.Http, baseUrl, row.UserId, row.SubscriptionKey, _s.Log) { MaxAttempts = 3 };
                    await client.TestConnectionAsync(one.Token);
                    row.MyDataCheck = MyDataCheck.Ok;
                }
                catch (MyDataAuthException)
                {
                    row.MyDataCheck = MyDataCheck.NotOk;
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex) when (ex is MyDataException or HttpRequestException or OperationCanceledException or System.Xml.XmlException)
                {
                    // Προσωρινό πρόβλημα δικτύου/ΑΑΔΕ: δεν είναι απόφαση για τον πελάτη.
                    row.MyDataCheck = MyDataCheck.Unchecked;
                    _s.Log.Info($"Εισαγωγή πελατών: γραμμή {row.RowNumber} myDATA δεν ελέγχθηκε ({ex.GetType().Name})");
                }

                // The form may have closed during the await, and its controls must not be touched
                // after that.
                if (IsDisposed)
                    return;
                _progress.Value = i + 1;
                FillRow(_rows.IndexOf(row));
            }
        }
        finally
        {
            // Το dispose του cts γίνεται από το using.
            _checkCts = null;
            // _checkCts is cleared first so that Checking is false when UpdateUi re-enables the
            // controls and UpdateSummary replaces the progress text.
            if (!IsDisposed)
                UpdateUi();
        }
    }

    private void Fill()
    {
        // Rebuilds the grid with one empty row per entry in _rows, then fills each row by the same
        // index.
        _grid.Rows.Clear();
        foreach (var _ in _rows)
            _grid.Rows.Add();
        for (var i = 0; i < _rows.Count; i++)
            FillRow(i);
        UpdateUi();
    }

    private void FillRow(int i)
    {
        // Guards against -1 from IndexOf, against a grid rebuilt to fewer rows, and against a
        // closed form.
        if (i < 0 || i >= _grid.Rows.Count || IsDisposed)
            return;

        var r = _rows[i];
        var gr = _grid.Rows[i];
        // A credential pair shows the mask when complete, the partial marker when only one of its
        // two fields is non-empty, and a dash when both are empty. AMKA is masked, while AME is
        // shown in full.
        gr.SetValues(
            r.RowNumber.ToString(),
            r.Afm,
            r.Name,
            r.HasMyData ? "●●●" : r.UserId.Length > 0 || r.SubscriptionKey.Length > 0 ? "μισό" : "—",
            r.HasTaxis ? "●●●" : r.TaxisUsername.Length > 0 || r.TaxisPassword.Length > 0 ? "μισό" : "—",
            r.AmeAmka.Length == 0 ? "" : r.IsAmka ? "ΑΜΚΑ ●●●" : "ΑΜΕ " + r.Ame,
            r.Email,
            r.Status == ImportStatus.Error ? "—" : r.Action == ImportAction.New ? "Νέος" : r.Action == ImportAction.Update ? "Ενημέρωση" : "Παράλειψη",
            r.StatusText);

        // Rows are coloured by status. Skipped rows without errors keep their background but get
        // dimmed text.
        var (bg, fg) = r.Status switch
        {
            ImportStatus.Error => (Theme.ErrBg, Theme.ErrFg),
            ImportStatus.Warning => (Theme.WarnBg, Theme.Text),
            _ => (Theme.Surface, Theme.Text)
        };
        if (r.Action == ImportAction.Skip && r.Status != ImportStatus.Error)
            fg = Theme.Muted2;
        gr.DefaultCellStyle.BackColor = bg;
        gr.DefaultCellStyle.ForeColor = fg;
        // The tooltip shows the full status text when the column truncates it.
        gr.Cells[8].ToolTipText = r.StatusText;
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // While a check runs, _summary carries the progress text set by the loop, so the counts
        // are not written over it.
        if (Checking)
            return;

        if (_rows.Count == 0)
        {
            _summary.Text = "Δεν έχει ανοίξει αρχείο.";
            return;
        }

        var fresh = _rows.Count(r => r.WillImport && r.Action == ImportAction.New);
        var updates = _rows.Count(r => r.WillImport && r.Action == ImportAction.Update);
        var errors = _rows.Count(r => r.Status == ImportStatus.Error);
        // Error rows are counted only under errors, even though their action may also be Skip. For
        // example, 10 rows with 6 new, 1 update, 2 errors and 1 skip give "10 γραμμές · νέοι 6 ·
        // ενημέρωση 1 · παράλειψη 1 · σφάλματα 2".
        var skipped = _rows.Count(r => r.Status != ImportStatus.Error && r.Action == ImportAction.Skip);
        _summary.Text = $"{_rows.Count} γραμμές · νέοι {fresh} · ενημέρωση {updates} · παράλειψη {skipped} · σφάλματα {errors}";
    }

    private void UpdateUi()
    {
        if (IsDisposed)
            return;

        // The single Checking flag locks opening, re-validation and import together for the whole
        // run.
        _progress.Visible = _stop.Visible = Checking;
        _open.Enabled = !Checking;
        _update.Enabled = !Checking && _rows.Count > 0;
        _import.Enabled = !Checking && _rows.Any(r => r.WillImport);
        UpdateSummary();
    }

    private void DoImport()
    {
        // Rows left Pending, because a check was stopped or never ran, become Unchecked so that
        // they are counted in notChecked below and redrawn.
        foreach (var row in _rows.Where(r => r.MyDataCheck == MyDataCheck.Pending && r.HasMyData))
            row.MyDataCheck = MyDataCheck.Unchecked;
        for (var i = 0; i < _rows.Count; i++)
            FillRow(i);

        var fresh = _rows.Count(r => r.WillImport && r.Action == ImportAction.New);
        var updates = _rows.Count(r => r.WillImport && r.Action == ImportAction.Update);
        // Unlike UpdateSummary, this count includes error rows. For example, 10 rows with 6 new
        // and 1 update give 3 skipped.
        var skipped = _rows.Count - fresh - updates;
        if (fresh + updates == 0)
        {
            UpdateUi();
            return;
        }

        var license = _s.License.Info;
        // The limit applies only when MaxClients is positive. ClientImport.CountAfter gives the
        // customer total the import would produce.
        if (license is { MaxClients: > 0 } && ClientImport.CountAfter(_rows, _existing.Count) > license.MaxClients)
        {
            MessageBox.Show(this,
                $"Η άδειά σου καλύπτει έως {license.MaxClients} πελάτες. Έχεις ήδη {_existing.Count} και το αρχείο προσθέτει {fresh}.\n" +
                "Αφαίρεσε γραμμές από το Excel ή επικοινώνησε με το Contoso Partners για μεγαλύτερο πακέτο.",
                "Όριο άδειας", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var notChecked = _rows.Count(r => r.WillImport && r.MyDataCheck == MyDataCheck.Unchecked);

        var msg = $"Θα προστεθούν {fresh} νέοι πελάτες" + (updates > 0 ? $" και θα ενημερωθούν {updates}" : "") + "." +
                  (skipped > 0 ? $"\n{skipped} γραμμές δεν θα περαστούν (σφάλματα ή παράλειψη)." : "") +
                  (notChecked > 0 ? $"\n{notChecked} δεν ελέγχθηκαν στο myDATA (θα φανεί στην πρώτη άντληση)." : "") +
                  "\n\nΣυνέχεια;";
        if (MessageBox.Show(this, msg, "Εισαγωγή πελατών", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        // If the commit fails, the method returns before logging or deleting, and the form stays
        // open with the rows intact.
        if (!_commit(_rows))
            return;

        _s.Log.Info($"Εισαγωγή πελατών: νέοι {fresh}, ενημερώσεις {updates}, εκτός {skipped}");
        var deleted = "";
        // File.Delete removes the file permanently, not to the Recycle Bin. A failure is reported
        // rather than thrown so that the success message still appears.
        if (_deleteFile.Checked && _file != null)
        {
            try
            {
                File.Delete(_file);
                deleted = "\n\nΤο αρχείο Excel διαγράφηκε (όχι στον Κάδο).";
            }
            catch (Exception ex)
            {
                deleted = "\n\nΤο αρχείο Excel ΔΕΝ διαγράφηκε (" + ex.Message + "). Κλείσ' το στο Excel και σβήσ' το με το χέρι — έχει κωδικούς.";
            }
        }
        else
            deleted = "\n\nΘυμήσου να σβήσεις το αρχείο Excel — έχει κωδικούς σε απλό κείμενο.";
        MessageBox.Show(this, $"Έγινε: {fresh} νέοι, {updates} ενημερώσεις.{deleted}", "Εισαγωγή πελατών", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Setting DialogResult before Close makes the caller see OK only after a successful
        // commit.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Columns are not sortable, so grid row order cannot drift from the indices in _rows.
    /// </summary>
    private void AddColumn(string h, int w, bool fill = false) => _grid.Columns.Add(new DataGridViewTextBoxColumn
    {
        HeaderText = h,
        Width = w,
        SortMode = DataGridViewColumnSortMode.NotSortable,
        AutoSizeMode = fill ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None
    });
}
