/*
 * A dialog that edits copies of the app's SMTP account settings and email templates, then hands
 * them back through ResultEmail and ResultTemplates. The constructor clones the incoming settings
 * and templates, so typing in the dialog does not change the caller's objects. The account tab
 * fills its controls from ResultEmail, and choosing Gmail locks host, port, security and user to
 * fixed values. The templates tab keeps _templates and the list box in step by index, with
 * _tplIndex naming the template shown in the editor. StoreTemplate copies the editor back before
 * each selection change, add, copy and save.
 */
using MyDataDocs.Core;

namespace MyDataDocs.App;

/// <summary>Ρυθμίσεις email (Gmail / άλλος SMTP) και τα πρότυπα μηνυμάτων.</summary>
internal sealed class EmailSettingsForm : Form
{
    /// <summary>
    /// Starts as a copy of the incoming settings and is replaced by Collect() only when Save passes
    /// its sender-address check.
    /// </summary>
    public EmailSettings ResultEmail { get; private set; }
    /// <summary>
    /// Returns the working list itself, not a copy, so it reflects every edit made in the dialog.
    /// </summary>
    public List<EmailTemplate> ResultTemplates => _templates;

    private readonly RadioButton _gmail, _other;
    private readonly TextBox _fromEmail, _fromName, _host;
    private readonly NumericUpDown _port;
    private readonly ComboBox _security;
    private readonly TextBox _user, _pass;
    private readonly CheckBox _bcc;
    private readonly TextBox _signature;
    private readonly ListBox _tplList;
    private readonly TextBox _tplSubject, _tplName;
    private readonly Button _tplNew, _tplCopy, _tplDelete;
    private readonly TextBox _tplBody;
    private readonly List<EmailTemplate> _templates;
    /// <summary>
    /// Index into _templates of the template shown in the editor, or -1 for none. StoreTemplate
    /// writes only to this index.
    /// </summary>
    private int _tplIndex = -1;
    /// <summary>
    /// While set, SelectedIndexChanged is ignored, so rewriting a list item during a rename does
    /// not store and reload the editor.
    /// </summary>
    private bool _renaming;

    public EmailSettingsForm(AppSettings current)
    {
        _gmail = new RadioButton { Text = "Gmail / Google Workspace", AutoSize = true };
        _other = new RadioButton { Text = "Άλλος server (SMTP)", AutoSize = true };
        _fromEmail = new TextBox { Dock = DockStyle.Fill };
        _fromName = new TextBox { Dock = DockStyle.Fill, PlaceholderText = "π.χ. Λογιστικό Γραφείο Παπαδόπουλος" };
        _host = new TextBox { Dock = DockStyle.Fill };
        _port = new NumericUpDown { Minimum = 1, Maximum = 65535, Width = 90 };
        _security = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        _user = new TextBox { Dock = DockStyle.Fill };
        _pass = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
        _bcc = new CheckBox { Text = "Κρυφή κοινοποίηση (Bcc) σε εμένα για κάθε αποστολή", AutoSize = true };
        _signature = new TextBox { Dock = DockStyle.Fill, Multiline = true, Height = 70, ScrollBars = ScrollBars.Vertical };
        _tplList = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        _tplSubject = new TextBox { Dock = DockStyle.Top };
        _tplName = new TextBox { Dock = DockStyle.Top };
        _tplNew = new Button { Text = "+ Νέο πρότυπο", Dock = DockStyle.Top, Height = 30 };
        _tplCopy = new Button { Text = "Αντίγραφο", Dock = DockStyle.Top, Height = 30 };
        _tplDelete = new Button { Text = "Διαγραφή", Dock = DockStyle.Top, Height = 30 };
        _tplBody = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            AcceptsReturn = true
        };
        var s = current.Email;
        // Field-by-field copy, so edits stay local until Save assigns a new object.
        ResultEmail = new EmailSettings
        {
            Host = s.Host, Port = s.Port, Security = s.Security,
            User = s.User, Password = s.Password, FromName = s.FromName, FromEmail = s.FromEmail,
            BccMe = s.BccMe, Signature = s.Signature
        };
        // New template objects, so renaming or editing here does not change the entries in
        // current.Templates.
        _templates = current.Templates.Select(t => new EmailTemplate
        {
            Id = t.Id, Name = t.Name, Subject = t.Subject, Body = t.Body, Custom = t.Custom
        }).ToList();

        Text = "Email & πρότυπα";
        Font = Ui.BaseFont;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        ClientSize = new Size(760, 560);
        MinimumSize = new Size(700, 520);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(AccountTab());
        tabs.TabPages.Add(TemplatesTab());

        var buttons = Ui.Buttons(this, out var ok);
        ok.Click += (_, _) => Save();
        // No accept button, so Enter in a text box does not press OK.
        AcceptButton = null;
        Controls.Add(tabs);
        Controls.Add(buttons);
    }

    private TabPage AccountTab()
    {
        var page = new TabPage("Λογαριασμός αποστολής") { Padding = new Padding(6) };
        // Index 0 means SSL and index 1 means STARTTLS. The load code, the port-sync handler,
        // ApplyKind and Collect all rely on this order.
        _security.Items.AddRange(["SSL (θύρα 465)", "STARTTLS (θύρα 587)"]);
        // Rows 0 to 10 are filled below.
        var grid = Ui.Grid(11);

        var kind = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        kind.Controls.Add(_gmail);
        kind.Controls.Add(_other);
        grid.Controls.Add(Ui.Lbl("Πάροχος"), 0, 0);
        grid.Controls.Add(kind, 1, 0);

        grid.Controls.Add(Ui.Lbl("Email αποστολέα"), 0, 1);
        grid.Controls.Add(_fromEmail, 1, 1);
        grid.Controls.Add(Ui.Lbl("Όνομα αποστολέα"), 0, 2);
        grid.Controls.Add(_fromName, 1, 2);
        grid.Controls.Add(Ui.Lbl("Server SMTP"), 0, 3);
        grid.Controls.Add(_host, 1, 3);
        var portRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        portRow.Controls.Add(_port);
        portRow.Controls.Add(_security);
        grid.Controls.Add(Ui.Lbl("Θύρα / ασφάλεια"), 0, 4);
        grid.Controls.Add(portRow, 1, 4);
        grid.Controls.Add(Ui.Lbl("Χρήστης"), 0, 5);
        grid.Controls.Add(_user, 1, 5);
        grid.Controls.Add(Ui.Lbl("Κωδικός"), 0, 6);
        grid.Controls.Add(_pass, 1, 6);
        var help = new Label
        {
            AutoSize = true, ForeColor = SystemColors.GrayText, MaximumSize = new Size(500, 0),
            Text = "Gmail: χρειάζεται «κωδικός εφαρμογής» (Λογαριασμός Google → Ασφάλεια → Επαλήθευση 2 βημάτων → Κωδικοί εφαρμογών), όχι ο κανονικός κωδικός.\nΟ κωδικός αποθηκεύεται κρυπτογραφημένος σε αυτόν τον υπολογιστή."
        };
        grid.Controls.Add(help, 1, 7);
        grid.Controls.Add(_bcc, 1, 8);
        grid.Controls.Add(Ui.Lbl("Υπογραφή"), 0, 9);
        grid.Controls.Add(_signature, 1, 9);
        var test = new Button { Text = "Δοκιμαστικό email σε εμένα", AutoSize = true };
        test.Click += async (_, _) => await TestAsync(test);
        grid.Controls.Add(test, 1, 10);
        page.Controls.Add(grid);

        // Values are set before the change handlers below are attached, so loading them does not
        // trigger Gmail, user or port syncing.
        _fromEmail.Text = ResultEmail.FromEmail;
        _fromName.Text = ResultEmail.FromName;
        _host.Text = ResultEmail.Host;
        // NumericUpDown.Value throws outside Minimum..Maximum. The clamp turns a stored port of 0
        // into 1.
        _port.Value = Math.Clamp(ResultEmail.Port, 1, 65535);
        // Any value other than StartTls shows as SSL.
        _security.SelectedIndex = ResultEmail.Security == SmtpSecurity.StartTls ? 1 : 0;
        _user.Text = ResultEmail.User;
        _pass.Text = ResultEmail.Password;
        _bcc.Checked = ResultEmail.BccMe;
        _signature.Text = ResultEmail.Signature;

        // An empty host counts as Gmail, so a blank configuration opens in Gmail mode.
        // "SMTP.Gmail.com" also matches because case is ignored.
        var gmail = ResultEmail.Host.Length == 0
            || ResultEmail.Host.Equals("smtp.gmail.com", StringComparison.OrdinalIgnoreCase);
        _gmail.Checked = gmail;
        _other.Checked = !gmail;
        // In Gmail mode this overwrites the loaded values. For example, a stored Gmail setup with
        // port 587 is shown as 465 with SSL.
        ApplyKind();

        // Only _gmail is wired. Radio buttons in one container toggle together, so this fires when
        // either option is chosen.
        _gmail.CheckedChanged += (_, _) => ApplyKind();
        _fromEmail.TextChanged += (_, _) =>
        {
            // In Gmail mode the login user follows the sender address as it is typed.
            if (_gmail.Checked) _user.Text = _fromEmail.Text.Trim();
        };
        _security.SelectedIndexChanged += (_, _) =>
        {
            // Only the standard pair is swapped. With SSL chosen and port 587 the port becomes
            // 465, but a custom port such as 2525 is kept.
            if (_security.SelectedIndex == 0 && _port.Value == 587) _port.Value = 465;
            if (_security.SelectedIndex == 1 && _port.Value == 465) _port.Value = 587;
        };
        return page;
    }

    /// <summary>
    /// Choosing Gmail forces the fixed server values and disables the four fields. Choosing the
    /// other option only re-enables them and leaves the Gmail values there to edit.
    /// </summary>
    private void ApplyKind()
    {
        var gmail = _gmail.Checked;
        if (gmail)
        {
            _host.Text = "smtp.gmail.com";
            _port.Value = 465;
            _security.SelectedIndex = 0;
            _user.Text = _fromEmail.Text.Trim();
        }
        _host.Enabled = _port.Enabled = _security.Enabled = _user.Enabled = !gmail;
    }

    private TabPage TemplatesTab()
    {
        var page = new TabPage("Πρότυπα μηνυμάτων") { Padding = new Padding(8) };

        var left = new Panel { Dock = DockStyle.Left, Width = 210, Padding = new Padding(0, 0, 8, 0) };
        // Docking is applied from the last-added control back to the first. So _tplNew ends up
        // topmost, then copy, then delete; reset sits at the bottom and the list fills the rest.
        left.Controls.Add(_tplList);
        var reset = new Button { Text = "Επαναφορά προεπιλογής", Dock = DockStyle.Bottom, Height = 30 };
        left.Controls.Add(reset);
        left.Controls.Add(_tplDelete);
        left.Controls.Add(_tplCopy);
        left.Controls.Add(_tplNew);

        var right = new Panel { Dock = DockStyle.Fill };
        var fields = new Label
        {
            Dock = DockStyle.Bottom, Height = 44, ForeColor = SystemColors.GrayText,
            Text = "Πεδία που συμπληρώνονται μόνα τους: " + string.Join("  ", EmailTemplates.Fields) +
                   "\n{Λογιστής} = η υπογραφή (ή το όνομα αποστολέα)."
        };
        // The same reverse docking order puts the name label on top, then name, subject label,
        // subject and body label, while the body fills the remainder.
        right.Controls.Add(_tplBody);
        right.Controls.Add(new Label { Text = "Κείμενο", Dock = DockStyle.Top, Height = 22, Padding = new Padding(0, 6, 0, 0) });
        right.Controls.Add(_tplSubject);
        right.Controls.Add(new Label { Text = "Θέμα", Dock = DockStyle.Top, Height = 22, Padding = new Padding(0, 4, 0, 0) });
        right.Controls.Add(_tplName);
        right.Controls.Add(new Label { Text = "Όνομα προτύπου", Dock = DockStyle.Top, Height = 18 });
        right.Controls.Add(fields);

        page.Controls.Add(right);
        page.Controls.Add(left);

        // List items follow _templates in the same order, so a list index is also a _templates
        // index. Every add and remove below changes both.
        foreach (var t in _templates) _tplList.Items.Add(t.Name);

        _tplList.SelectedIndexChanged += (_, _) =>
        {
            if (_renaming) return;
            // At this point _tplIndex still names the previously shown template, so its edits are
            // saved before the new one loads.
            StoreTemplate();
            LoadTemplate(_tplList.SelectedIndex);
        };
        // New templates are Custom, so they can be renamed and deleted.
        _tplNew.Click += (_, _) => AddTemplate(new EmailTemplate
        {
            Id = EmailTemplates.NewId(), Name = "Νέο πρότυπο", Custom = true,
            Subject = "{Πελάτης} — ", Body = "Καλημέρα!\n\n\n\n{Λογιστής}"
        });
        _tplCopy.Click += (_, _) =>
        {
            if (_tplIndex < 0) return;
            StoreTemplate();
            var src = _templates[_tplIndex];
            AddTemplate(new EmailTemplate
            {
                Id = EmailTemplates.NewId(), Name = src.Name + " (αντίγραφο)",
                Subject = src.Subject, Body = src.Body, Custom = true
            });
        };
        _tplDelete.Click += (_, _) =>
        {
            // Built-in (non-Custom) templates cannot be deleted; LoadTemplate also disables the
            // button for them.
            if (_tplIndex < 0 || !_templates[_tplIndex].Custom) return;
            if (MessageBox.Show(this, "Διαγραφή του προτύπου «" + _templates[_tplIndex].Name + "»;",
                    "Πρότυπα", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            var i = _tplIndex;
            _templates.RemoveAt(i);
            // Cleared before the list changes, so the selection events raised by the removal store
            // nothing into a shifted index. Deleting index 2 of 4 selects the former index 3.
            // Deleting the last of 3 selects index 1. Deleting the only template gives Min(0, -1)
            // = -1.
            _tplIndex = -1;
            _tplList.Items.RemoveAt(i);
            _tplList.SelectedIndex = Math.Min(i, _tplList.Items.Count - 1);
        };
        _tplName.TextChanged += (_, _) =>
        {
            // Blank names are ignored, so a list item never becomes empty. The model keeps the
            // last non-blank name.
            if (_tplIndex < 0 || _tplName.Text.Trim().Length == 0) return;
            _templates[_tplIndex].Name = _tplName.Text.Trim();
            _renaming = true;
            try
            {
                var i = _tplIndex;
                // Replacing an item can disturb the selection, so it is reselected while _renaming
                // suppresses the store-and-load handler.
                _tplList.Items[i] = _templates[i].Name;
                _tplList.SelectedIndex = i;
            }
            finally
            {
                _renaming = false;
            }
        };
        reset.Click += (_, _) =>
        {
            if (_tplIndex < 0) return;
            // Only templates whose Id matches a default can be reset; otherwise nothing happens.
            var d = EmailTemplates.Defaults().FirstOrDefault(x => x.Id == _templates[_tplIndex].Id);
            if (d == null) return;
            // Only the editor is reset, and only subject and body. The model changes on the next
            // StoreTemplate, and the name is untouched.
            _tplSubject.Text = d.Subject;
            // Stored bodies use "\n", but the TextBox needs Environment.NewLine to show line
            // breaks. StoreTemplate converts them back.
            _tplBody.Text = d.Body.Replace("\n", Environment.NewLine);
        };
        // This fires SelectedIndexChanged, which loads template 0. The store step does nothing
        // because _tplIndex is still -1.
        if (_templates.Count > 0) _tplList.SelectedIndex = 0;
        return page;
    }

    /// <summary>
    /// Stores the current editor first, then appends and selects the new template. That selection
    /// fires the handler, which loads it into the editor. Focus moves to the name box so the
    /// placeholder name can be typed over.
    /// </summary>
    private void AddTemplate(EmailTemplate t)
    {
        StoreTemplate();
        _templates.Add(t);
        _tplList.Items.Add(t.Name);
        _tplList.SelectedIndex = _tplList.Items.Count - 1;
        _tplName.Focus();
        _tplName.SelectAll();
    }

    private void StoreTemplate()
    {
        // Guards against -1 and against an index past the end of the list.
        if (_tplIndex < 0 || _tplIndex >= _templates.Count) return;
        _templates[_tplIndex].Subject = _tplSubject.Text.Trim();
        // Only line endings are normalised; the body is not trimmed.
        _templates[_tplIndex].Body = _tplBody.Text.Replace("\r\n", "\n");
    }

    private void LoadTemplate(int i)
    {
        // Kept at -1 while the name box is filled, so its TextChanged handler does not rename the
        // template being left.
        _tplIndex = -1;
        if (i < 0) return;
        _tplName.Text = _templates[i].Name;
        _tplIndex = i;
        // Built-in names are read-only; only Custom templates can be renamed.
        _tplName.ReadOnly = !_templates[i].Custom;
        _tplDelete.Enabled = _templates[i].Custom;
        _tplSubject.Text = _templates[i].Subject;
        _tplBody.Text = _templates[i].Body.Replace("\n", Environment.NewLine);
    }

    /// <summary>
    /// Builds fresh settings from the controls. The password is kept exactly as typed, while the
    /// other text fields are trimmed and the signature uses "\n" line endings.
    /// </summary>
    private EmailSettings Collect() => new()
    {
        Host = _host.Text.Trim(),
        Port = (int)_port.Value,
        Security = _security.SelectedIndex == 1 ? SmtpSecurity.StartTls : SmtpSecurity.Ssl,
        User = _user.Text.Trim(),
        Password = _pass.Text,
        FromName = _fromName.Text.Trim(),
        FromEmail = _fromEmail.Text.Trim(),
        BccMe = _bcc.Checked,
        Signature = _signature.Text.Trim().Replace("\r\n", "\n")
    };

    /// <summary>
    /// Sends one message to the sender's own address using the current, unsaved control values. The
    /// button is disabled while awaiting, so a second click cannot start another send.
    /// </summary>
    private async Task TestAsync(Button b)
    {
        var e = Collect();
        // Stops before sending if the settings fail IsConfigured or the sender address parses to
        // no addresses.
        if (!e.IsConfigured || Mailer.ParseAddresses(e.FromEmail).Count == 0)
        {
            MessageBox.Show(this, "Συμπλήρωσε email αποστολέα και server.", "Δοκιμή",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        b.Enabled = false;
        UseWaitCursor = true;
        try
        {
            var test = new OutgoingEmail
            {
                ClientName = "Δοκιμή",
                To = [e.FromEmail],
                Subject = "MyDataDocs Business — δοκιμαστικό email",
                Body = "Αν το διαβάζεις, η αποστολή από το MyDataDocs Business δουλεύει.\n\n"
                       + (e.Signature.Length > 0 ? e.Signature : e.FromName)
            };
            // Sent with BccMe forced off, so the test does not arrive twice at the same address.
            var (sent, failed) = await Mailer.SendAsync(new EmailSettings
            {
                Host = e.Host, Port = e.Port, Security = e.Security,
                User = e.User, Password = e.Password, FromName = e.FromName,
                FromEmail = e.FromEmail, BccMe = false
            }, [test], null, CancellationToken.None);
            // Success means exactly one message sent; otherwise each failure is listed on its own
            // line.
            MessageBox.Show(this,
                sent.Count == 1
                    ? "Στάλθηκε στο " + e.FromEmail + ". Δες τα εισερχόμενα."
                    : "Δεν στάλθηκε: " + string.Join("\n", failed),
                "Δοκιμή", MessageBoxButtons.OK,
                sent.Count == 1 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            // Exceptions from the send are reported in a message box rather than escaping the
            // async click handler.
            MessageBox.Show(this, "Δεν στάλθηκε: " + Mailer.Friendly(ex), "Δοκιμή",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // Runs on every path, so the button and cursor are always restored.
            b.Enabled = true;
            UseWaitCursor = false;
        }
    }

    private void Save()
    {
        // Stores the open template first, so ResultTemplates includes the latest subject and body
        // edits.
        StoreTemplate();
        var e = Collect();
        // An empty sender address is allowed, but a non-empty one that parses to no addresses
        // keeps the dialog open.
        if (e.FromEmail.Length > 0 && Mailer.ParseAddresses(e.FromEmail).Count == 0)
        {
            MessageBox.Show(this, "Το email αποστολέα δεν είναι σωστό.", "Email",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        ResultEmail = e;
        DialogResult = DialogResult.OK;
    }
}
