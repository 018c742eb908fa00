/*
 * Shows a modal review dialog for a batch of outgoing emails before they are sent. The left grid
 * lists every mail with a checkbox, and the right pane edits the recipients, template, subject and
 * body of the row that is current. Typed text stays in the boxes until Store copies it back into
 * that OutgoingEmail, which happens when a box loses focus, when the row changes, before a
 * template is applied to all mails and before sending. SendAsync hands the checked mails that have
 * at least one address to Mailer, appends the successful ones to the sent log, and unchecks and
 * marks their rows. The static Show opens the dialog, first offering EditSettings when email is
 * not configured.
 */
using MyDataDocs.Core;

namespace MyDataDocs.App;

/// <summary>
/// Ο έλεγχος πριν από την αποστολή. Δείχνει τι θα φύγει και επιτρέπει να γίνει
/// επεξεργασία των παραληπτών, του θέματος και του κειμένου.
///
/// Αποστέλλονται μόνο τα επιλεγμένα που έχουν παραλήπτη. Μετά την αποστολή καταγράφονται
/// στο ιστορικό και αποεπιλέγονται, ώστε να μη σταλούν ξανά.
/// </summary>
internal sealed class EmailReviewForm : Form
{
    private readonly AppServices _s;
    /// <summary>
    /// The caller's list, used in place. Row i of the grid is _mails[i] because rows are added in
    /// list order, and the checkbox handler, Store and the post-send marking all rely on that.
    /// </summary>
    private readonly List<OutgoingEmail> _mails;
    private readonly DataGridView _grid = new();
    private readonly TextBox _to = new() { Dock = DockStyle.Top };
    private readonly TextBox _subject = new() { Dock = DockStyle.Top };
    private readonly TextBox _body = new() { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical,
        AcceptsReturn = true };
    private readonly ComboBox _template = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Button _templateAll = new() { Text = "Σε όλα", Dock = DockStyle.Right, Width = 80 };
    /// <summary>
    /// True while ShowCurrent moves the template combo, so its SelectedIndexChanged handler does
    /// not re-apply a template just because a row was displayed.
    /// </summary>
    private bool _loading;
    private readonly Label _attach = new() { Dock = DockStyle.Bottom, Height = 40, ForeColor = Theme.Muted, AutoEllipsis = true };
    private readonly UiButton _send = new("✉  Αποστολή", ButtonKind.Primary);
    private readonly UiButton _cancel = new("Άκυρο", ButtonKind.Secondary);
    private readonly Label _status;
    /// <summary>
    /// Mail whose fields the right pane shows and Store writes into; null when no row is current.
    /// </summary>
    private OutgoingEmail? _current;
    /// <summary>
    /// True for the length of a send; it disables the send button and cancels any attempt to close
    /// the form.
    /// </summary>
    private bool _sending;

    /// <summary>
    /// Adds up across repeated sends in the same dialog, and Show returns it after the dialog
    /// closes.
    /// </summary>
    public int SentCount { get; private set; }

    private EmailReviewForm(AppServices s, List<OutgoingEmail> mails)
    {
        _s = s;
        _mails = mails;
        // Όσα δεν έχουν παραλήπτη ξεκινούν ανεπίλεκτα.
        foreach (var m in _mails.Where(m => m.To.Count == 0)) m.Selected = false;

        Text = "Έλεγχος πριν την αποστολή";
        Font = Theme.Body;
        BackColor = Theme.Ground;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        var wa = Screen.FromControl(this).WorkingArea;
        // Caps the size to the screen with a 40px margin, e.g. a 1024x600 working area gives
        // 984x560 instead of 1100x720.
        Size = new Size(Math.Min(1100, wa.Width - 40), Math.Min(720, wa.Height - 40));
        MinimumSize = new Size(860, 520);

        // --- λίστα ---
        _grid.Dock = DockStyle.Fill;
        _grid.AllowUserToAddRows = _grid.AllowUserToDeleteRows = _grid.AllowUserToResizeRows = false;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.BackgroundColor = Theme.Surface;
        _grid.BorderStyle = BorderStyle.None;
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = Theme.Subtle;
        _grid.ColumnHeadersDefaultCellStyle.Font = Theme.SmallBold;
        _grid.DefaultCellStyle.SelectionBackColor = Theme.AccentSoft;
        _grid.DefaultCellStyle.SelectionForeColor = Theme.Text;
        _grid.RowTemplate.Height = 30;
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "✔", Width = 36 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Πελάτης", Width = 190, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Τύπος", Width = 120, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Προς", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true });
        // Column order matters: index 0 is the checkbox, 2 the kind (later overwritten with the
        // sent mark) and 3 the recipients, and the handlers address cells by these numbers.
        foreach (var m in _mails)
            _grid.Rows.Add(m.Selected, m.ClientName, m.Kind,
                m.To.Count > 0 ? string.Join(", ", m.To) : "⚠ χωρίς email — συμπλήρωσέ το δεξιά");

        var split = new SplitContainer
        {
            Dock = DockStyle.Fill, Orientation = Orientation.Vertical, BackColor = Theme.Ground,
        };
        var listCard = new Card { Dock = DockStyle.Fill, Padding = new Padding(6) };
        listCard.Controls.Add(_grid);
        split.Panel1.Controls.Add(listCard);
        split.Panel1.Padding = new Padding(12, 12, 6, 0);
        Shown += (_, _) =>
        {
            // Runs on Shown because the real width is only known then, e.g. 1076px gives 451. The
            // catch discards the exception SplitContainer throws when the distance falls outside
            // its panel limits.
            try { split.SplitterDistance = (int)(split.Width * 0.42); } catch { }
        };

        // --- λεπτομέρειες ---
        var form = new Card { Dock = DockStyle.Fill, Padding = new Padding(12) };
        // Top-docked controls added later sit higher, so the visual order is the reverse of this
        // list: recipients caption, recipients box, template, subject, then the body filling what
        // is left.
        form.Controls.Add(_body);                 // Fill πρώτο
        form.Controls.Add(Cap("Κείμενο"));
        form.Controls.Add(_subject);
        form.Controls.Add(Cap("Θέμα"));
        // Το πρότυπο αλλάζει τα πεδία για το τρέχον email· «Σε όλα» εφαρμόζει και στα υπόλοιπα.
        var templateRow = new Panel { Dock = DockStyle.Top, Height = 28, BackColor = Theme.Surface };
        templateRow.Controls.Add(_template);
        templateRow.Controls.Add(_templateAll);
        form.Controls.Add(templateRow);
        form.Controls.Add(Cap("Πρότυπο"));
        form.Controls.Add(_to);
        form.Controls.Add(Cap("Προς (πολλά με κόμμα)"));
        form.Controls.Add(_attach);
        split.Panel2.Controls.Add(form);
        split.Panel2.Padding = new Padding(6, 12, 12, 0);

        // --- κάτω μπάρα ---
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 54, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(10, 8, 10, 8), BackColor = Theme.Ground,
        };
        // With RightToLeft flow the first control added ends up rightmost: send, then cancel, then
        // the status label.
        bar.Controls.Add(_send);
        bar.Controls.Add(_cancel);
        bar.Controls.Add(_status = new Label { AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(3, 10, 12, 3) });

        var note = new Label
        {
            Dock = DockStyle.Top, Height = 34, Padding = new Padding(14, 10, 0, 0),
            ForeColor = Theme.Muted,
            Text = $"Από: {(_s.Settings.Email.FromName.Length > 0 ? _s.Settings.Email.FromName + " " : "")}<{_s.Settings.Email.FromEmail}>"
                + (_s.Settings.Email.BccMe ? "  ·  Bcc σε εμένα" : "")
                + "  ·  Διάβασε, διόρθωσε αν χρειάζεται και πάτα «Αποστολή».",
        };

        Controls.Add(split);
        Controls.Add(note);
        Controls.Add(bar);

        // --- συμπεριφορές ---
        _grid.SelectionChanged += (_, _) => Select(_grid.CurrentRow?.Index ?? -1);
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        _grid.CellValueChanged += (_, e) =>
        {
            // Header cells report row -1; only checkbox changes update Selected.
            if (e.RowIndex < 0 || e.ColumnIndex != 0) return;
            var m = _mails[e.RowIndex];
            // The pattern match treats a null cell value as unchecked.
            m.Selected = _grid.Rows[e.RowIndex].Cells[0].Value is true;
            UpdateSend();
        };
        _to.Leave += (_, _) => Store();
        _subject.Leave += (_, _) => Store();
        _body.Leave += (_, _) => Store();
        foreach (var t in _s.Settings.Templates) _template.Items.Add(new TemplateItem(t));
        _template.SelectedIndexChanged += (_, _) =>
        {
            if (_loading || _current is null || _template.SelectedItem is not TemplateItem ti) return;
            // The recipients box is parsed before Apply and put back afterwards, so choosing a
            // template keeps whatever addresses are in the box.
            var to = Mailer.ParseAddresses(_to.Text);            // δεν τα αγγίζει το πρότυπο
            _current.Apply(ti.T);
            _current.To = to;
            ShowCurrent();
        };
        _templateAll.Click += (_, _) =>
        {
            if (_template.SelectedItem is not TemplateItem ti) return;
            // Store runs first so the current mail's typed edits reach its object before Apply
            // runs on every mail; ShowCurrent then reloads the boxes from the updated object.
            Store();                                            // κρατάει τις χειροκίνητες αλλαγές
            foreach (var m in _mails) m.Apply(ti.T);
            ShowCurrent();
        };
        _send.Click += async (_, _) => await SendAsync();
        _cancel.Click += (_, _) => Close();
        // Also blocks the title-bar close while a send is awaited.
        FormClosing += (_, e) => { if (_sending) e.Cancel = true; };

        if (_mails.Count > 0) Select(0);
        UpdateSend();
    }

    private static Label Cap(string t) => new()
    {
        Text = t, Dock = DockStyle.Top, Height = 24, Padding = new Padding(0, 6, 0, 0),
        Font = Theme.SmallBold, ForeColor = Theme.Muted,
    };

    /// <summary>
    /// An index of -1 or past the end leaves no current mail and clears the pane.
    /// </summary>
    private void Select(int i)
    {
        Store();
        _current = i >= 0 && i < _mails.Count ? _mails[i] : null;
        ShowCurrent();
    }

    private void ShowCurrent()
    {
        _loading = true;
        // FirstOrDefault yields null when no template matches TemplateId, which clears the combo;
        // the _loading flag keeps this from triggering Apply.
        _template.SelectedItem = _template.Items.Cast<TemplateItem>().FirstOrDefault(t => t.T.Id == _current?.TemplateId);
        _loading = false;
        _to.Text = _current is null ? "" : string.Join(", ", _current.To);
        _subject.Text = _current?.Subject ?? "";
        // Bodies are kept with bare \n; the multiline TextBox needs the platform newline, and
        // Store converts it back.
        _body.Text = (_current?.Body ?? "").Replace("\n", Environment.NewLine);
        _attach.Text = _current is null || _current.Attachments.Count == 0
            ? "Χωρίς συνημμένο"
            : "📎 " + string.Join("   📎 ", _current.Attachments.Select(Path.GetFileName));
    }

    /// <summary>Τα όσα πληκτρολογήθηκαν αποθηκεύονται και επιστρέφονται στη λίστα.</summary>
    private void Store()
    {
        if (_current is null) return;
        _current.To = Mailer.ParseAddresses(_to.Text);
        _current.Subject = _subject.Text.Trim();
        _current.Body = _body.Text.Replace("\r\n", "\n");
        var i = _mails.IndexOf(_current);
        // IndexOf is -1 when the current mail is not in the list, and then the grid is left
        // untouched.
        if (i >= 0) _grid.Rows[i].Cells[3].Value = _current.To.Count > 0
            ? string.Join(", ", _current.To)
            : "⚠ χωρίς email — συμπλήρωσέ το δεξιά";
        UpdateSend();
    }

    private void UpdateSend()
    {
        // Counts only checked mails that have an address, e.g. three checked, one of them without
        // an address, gives "Αποστολή (2)".
        var n = _mails.Count(m => m.Selected && m.To.Count > 0);
        _send.Text = $"✉  Αποστολή ({n})";
        _send.FitWidth();
        _send.Enabled = n > 0 && !_sending;
    }

    private async Task SendAsync()
    {
        Store();
        // Store comes first so text still in the boxes is part of what is sent.
        var list = _mails.Where(m => m.Selected && m.To.Count > 0).ToList();
        if (list.Count == 0) return;
        if (MessageBox.Show(this, $"Να σταλούν {list.Count} email τώρα;", "Αποστολή",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        _sending = true;
        UpdateSend();
        _cancel.Enabled = _grid.Enabled = false;
        UseWaitCursor = true;
        // Progress created here posts each report through the UI thread's synchronization context,
        // so the label is set on the thread that owns it.
        var progress = new Progress<string>(t => _status.Text = t);
        try
        {
            var (sent, failed) = await Mailer.SendAsync(_s.Settings.Email, list, progress, CancellationToken.None);

            if (sent.Count > 0)
            {
                // Load, append and save of the sent log. A save failure is only logged, so the
                // rows are still marked; a failure in Load reaches the outer catch.
                var store = new JsonDataStore<SentLog>(_s.Paths.SentLogFile);
                var log = store.Load();
                foreach (var m in sent) log.Add(m);
                try { store.Save(log); }
                catch (Exception ex) { _s.Log.Error("Ιστορικό αποστολών", ex); }
                _s.Log.Info($"Email: στάλθηκαν {sent.Count}, σφάλματα {failed.Count}");
            }
            SentCount += sent.Count;

            // Τα επιτυχημένα αποεπιλέγονται και σημαίνονται ως σταλμένα.
            foreach (var m in sent)
            {
                var i = _mails.IndexOf(m);
                // Unchecking the cell also raises CellValueChanged, which sets Selected to false
                // and refreshes the button count.
                _grid.Rows[i].Cells[0].Value = false;
                _grid.Rows[i].DefaultCellStyle.BackColor = Theme.OkBg;
                _grid.Rows[i].Cells[2].Value = "✓ στάλθηκε";
                m.Selected = false;
            }
            _status.Text = $"Στάλθηκαν {sent.Count}" + (failed.Count > 0 ? $", απέτυχαν {failed.Count}" : "");
            if (failed.Count > 0)
                MessageBox.Show(this, "Δεν στάλθηκαν:\n" + _s.Redactor.Redact(string.Join("\n", failed)), "Αποστολή",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else
                MessageBox.Show(this, $"Στάλθηκαν {sent.Count} email.", "Αποστολή",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            _s.Log.Error("Αποστολή email", ex);
            _status.Text = "Η αποστολή απέτυχε";
            MessageBox.Show(this, "Η αποστολή απέτυχε: " + Mailer.Friendly(ex), "Αποστολή",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            _sending = false;
            UseWaitCursor = false;
            _cancel.Enabled = _grid.Enabled = true;
            // After any attempt, successful or not, the cancel button reads "Κλείσιμο".
            _cancel.Text = "Κλείσιμο";
            UpdateSend();
        }
    }

    /// <summary>
    /// Ανοίγει τον έλεγχο. Αν δεν έχουν οριστεί ρυθμίσεις email, τις ζητά πρώτα.
    /// Επιστρέφει πόσα στάλθηκαν.
    /// </summary>
    public static int Show(IWin32Window owner, AppServices s, List<OutgoingEmail> mails)
    {
        if (mails.Count == 0)
        {
            MessageBox.Show(owner, "Δεν υπάρχει κάτι να σταλεί.", "Email", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
        if (!s.Settings.Email.IsConfigured)
        {
            if (MessageBox.Show(owner, "Δεν έχουν οριστεί οι ρυθμίσεις email. Να ανοίξουν τώρα;",
                    "Email", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
            // Returns 0 when the settings dialog is cancelled, its save fails, or the saved
            // settings still do not count as configured.
            if (!EditSettings(owner, s) || !s.Settings.Email.IsConfigured) return 0;
        }
        // The form is disposed when Show returns, so SentCount is read before that, right after
        // the modal loop ends.
        using var f = new EmailReviewForm(s, mails);
        f.ShowDialog(owner);
        return f.SentCount;
    }

    /// <summary>Ρυθμίσεις email. Αποθηκεύει και επιστρέφει αν έγινε.</summary>
    public static bool EditSettings(IWin32Window owner, AppServices s)
    {
        using var f = new EmailSettingsForm(s.Settings);
        if (f.ShowDialog(owner) != DialogResult.OK) return false;
        // Email settings and templates are both replaced in memory before saving, so they stay
        // changed even if the save below fails.
        s.Settings.Email = f.ResultEmail;
        s.Settings.Templates = f.ResultTemplates;
        // Ο κωδικός μπαίνει και στο φίλτρο απορρήτου από την ίδια στιγμή.
        s.Redactor.Register([f.ResultEmail.Password]);
        try { s.SettingsStore.Save(s.Settings); }
        catch (Exception ex)
        {
            s.Log.Error("Αποθήκευση ρυθμίσεων email", ex);
            MessageBox.Show(owner, "Δεν αποθηκεύτηκαν οι ρυθμίσεις: " + ex.Message, "Email",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        return true;
    }

    /// <summary>Στοιχείο του αναπτυσσόμενου προτύπου.</summary>
    private sealed record TemplateItem(EmailTemplate T)
    {
        /// <summary>
        /// The ComboBox displays items through ToString, so each entry shows the template name.
        /// </summary>
        public override string ToString() => T.Name;
    }
}
