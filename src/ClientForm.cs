/*
 * Edits one client's or company's credentials in a modal dialog and hands the edited copy back
 * through Result. The constructor copies the incoming ClientInfo into Result, builds a two-column
 * grid whose rows depend on Edition.Lite and Edition.DebtsEnabled, and fills the boxes from
 * Result. Save validates in a fixed order, and any failed check or declined prompt returns early
 * without setting DialogResult, so the dialog stays open. Only when every check passes does Save
 * write the trimmed values into Result and set DialogResult to OK, which closes the form.
 */
using MyDataDocs.Core;

namespace MyDataDocs.App;

internal sealed class ClientForm : Form
{
    /// <summary>
    /// Shown in every edition; the TAXISnet, email and ΚΕΑΟ boxes below are added to the grid only
    /// outside Lite.
    /// </summary>
    private readonly TextBox _name, _afm, _user, _key;
    private readonly CheckBox _show;
    public ClientInfo Result { get; }

    private readonly TextBox _tUser = new() { Dock = DockStyle.Fill };
    private readonly TextBox _tPass = new() { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
    /// <summary>
    /// MaxLength 11 matches the 11-digit AMKA check in Save.
    /// </summary>
    private readonly TextBox _amka  = new() { Dock = DockStyle.Fill, MaxLength = 11, UseSystemPasswordChar = true };
    private readonly TextBox _ame   = new() { Dock = DockStyle.Fill };
    private readonly TextBox _emails = new() { Dock = DockStyle.Fill, PlaceholderText = "π.χ. info@etaireia.example, logistirio@etaireia.example" };

    public ClientForm(ClientInfo? existing)
    {
        _name = new TextBox { Dock = DockStyle.Fill };
        // MaxLength 9 matches the 9-digit AFM that Save checks.
        _afm  = new TextBox { Dock = DockStyle.Fill, MaxLength = 9 };
        _user = new TextBox { Dock = DockStyle.Fill };
        _key  = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
        _show = new CheckBox { Text = "Εμφάνιση κλειδιού και κωδικού", AutoSize = true };

        // Result is a fresh object, so typing and saving write into the copy and the ClientInfo
        // passed in is not modified by this form.
        Result = existing is null ? new ClientInfo() : new ClientInfo
        {
            Id = existing.Id, Name = existing.Name, Afm = existing.Afm, UserId = existing.UserId,
            SubscriptionKey = existing.SubscriptionKey, TaxisUsername = existing.TaxisUsername,
            TaxisPassword = existing.TaxisPassword, Emails = existing.Emails, Amka = existing.Amka, Ame = existing.Ame,
        };

        Text = Edition.Lite
            ? (existing is null ? "Νέα εταιρεία" : "Στοιχεία εταιρείας")
            : (existing is null ? "Νέος πελάτης" : "Διόρθωση πελάτη");
        Font = Ui.BaseFont;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        // Lite shows only six grid rows, so it gets a shorter window than the full layout.
        ClientSize = Edition.Lite ? new Size(640, 330) : new Size(640, 560);
        ShowInTaskbar = false;

        // Twelve rows are reserved, and the fullest layout uses rows 0 to 10.
        var grid = Ui.Grid(12);
        grid.Controls.Add(Ui.Lbl("Επωνυμία"), 0, 0);
        grid.Controls.Add(_name, 1, 0);
        grid.Controls.Add(Ui.Lbl("ΑΦΜ"), 0, 1);
        grid.Controls.Add(_afm, 1, 1);
        grid.Controls.Add(Ui.Lbl("Όνομα χρήστη myDATA"), 0, 2);
        grid.Controls.Add(_user, 1, 2);
        grid.Controls.Add(Ui.Lbl("Κλειδί (subscription key)"), 0, 3);
        grid.Controls.Add(_key, 1, 3);
        if (Edition.Lite)
        {
            grid.Controls.Add(_show, 1, 4);
            grid.Controls.Add(new Label
            {
                Text = "Όνομα χρήστη και κλειδί του myDATA REST API της εταιρείας (myAADE → myDATA → «Εγγραφή στο myDATA REST API»).\nΑποθηκεύονται κρυπτογραφημένα σε αυτόν τον υπολογιστή.",
                AutoSize = true, ForeColor = SystemColors.GrayText, MaximumSize = new Size(400, 0),
            }, 1, 5);
        }
        else
        {
            grid.Controls.Add(Ui.Lbl("TAXISnet – όνομα χρήστη"), 0, 4);
            grid.Controls.Add(_tUser, 1, 4);
            grid.Controls.Add(Ui.Lbl("TAXISnet – κωδικός"), 0, 5);
            grid.Controls.Add(_tPass, 1, 5);
            grid.Controls.Add(_show, 1, 6);
            grid.Controls.Add(Ui.Lbl("Email πελάτη"), 0, 7);
            grid.Controls.Add(_emails, 1, 7);
            if (Edition.DebtsEnabled)
            {
                grid.Controls.Add(Ui.Lbl("ΚΕΑΟ – ΑΜΚΑ (φυσικό πρόσωπο)"), 0, 8);
                grid.Controls.Add(_amka, 1, 8);
                grid.Controls.Add(Ui.Lbl("ΚΕΑΟ – Αρ. Μητρώου Εργοδότη"), 0, 9);
                grid.Controls.Add(_ame, 1, 9);
            }
            grid.Controls.Add(new Label
            {
                Text = Edition.DebtsEnabled
                    ? "myDATA: για έσοδα/έξοδα και PDF. TAXISnet: για Μηνιαία Ενημέρωση και Αιτήματα ΑΑΔΕ (και Οφειλές, αν τις έχει η άδεια).\nΑρκεί το ένα από τα δύο. Email: πού στέλνονται οφειλές/ενημερώσεις (πολλά με κόμμα).\nΚΕΑΟ: ΑΜΚΑ για φυσικό πρόσωπο ή ΑΜΕ για εταιρεία (εργοδότη), με τους ίδιους κωδικούς TAXISnet.\nΌλα αποθηκεύονται κρυπτογραφημένα σε αυτόν τον υπολογιστή."
                    : "myDATA: για έσοδα/έξοδα και PDF. TAXISnet: για Μηνιαία Ενημέρωση και Αιτήματα ΑΑΔΕ.\nΑρκεί το ένα από τα δύο. Email: πού στέλνονται οι ενημερώσεις (πολλά με κόμμα).\nΌλα αποθηκεύονται κρυπτογραφημένα σε αυτόν τον υπολογιστή.",
                AutoSize = true, ForeColor = SystemColors.GrayText, MaximumSize = new Size(400, 0),
            }, 1, 10);
        }

        _name.Text = Result.Name; _afm.Text = Result.Afm; _user.Text = Result.UserId; _key.Text = Result.SubscriptionKey;
        _tUser.Text = Result.TaxisUsername; _tPass.Text = Result.TaxisPassword;
        _emails.Text = Result.Emails; _amka.Text = Result.Amka; _ame.Text = Result.Ame;
        // One checkbox unmasks the key, the TAXISnet password and the AMKA together, whether or
        // not those boxes are on the grid.
        _show.CheckedChanged += (_, _) => _key.UseSystemPasswordChar = _tPass.UseSystemPasswordChar = _amka.UseSystemPasswordChar = !_show.Checked;

        // Ui.Buttons gives Cancel a DialogResult but not OK, so OK closes the form only through
        // Save.
        var buttons = Ui.Buttons(this, out var ok);
        ok.Click += (_, _) => Save();
        AcceptButton = ok;

        Controls.Add(grid);
        Controls.Add(buttons);
    }

    private void Save()
    {
        // Usernames and keys are trimmed, but the TAXISnet password is taken as typed here and
        // when stored.
        var afm = _afm.Text.Trim();
        bool haveMyData = _user.Text.Trim().Length > 0 && _key.Text.Trim().Length > 0;
        bool haveTaxis = _tUser.Text.Trim().Length > 0 && _tPass.Text.Length > 0;

        // Lite requires the myDATA pair. A form that passes this check also passes the next one,
        // because haveMyData is already true.
        if (Edition.Lite)
        {
            if (_name.Text.Trim().Length == 0 || !haveMyData)
            {
                MessageBox.Show(this, "Συμπλήρωσε επωνυμία, όνομα χρήστη και κλειδί myDATA.", "Λείπουν στοιχεία",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        // Outside Lite, either pair is enough. For example, a TAXISnet user and password with
        // empty myDATA fields pass.
        if (_name.Text.Trim().Length == 0 || (!haveMyData && !haveTaxis))
        {
            MessageBox.Show(this, "Συμπλήρωσε επωνυμία και τουλάχιστον κωδικούς myDATA (όνομα χρήστη + κλειδί) ή TAXISnet (όνομα χρήστη + κωδικό).",
                "Λείπουν στοιχεία", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // This rejects a half-filled pair. For example, a user filled in with an empty key gives
        // true != false and shows the warning.
        if ((_user.Text.Trim().Length > 0) != (_key.Text.Trim().Length > 0) ||
            (_tUser.Text.Trim().Length > 0) != (_tPass.Text.Length > 0))
        {
            MessageBox.Show(this, "Λείπει το ένα από τα δύο στοιχεία (όνομα χρήστη ή κλειδί/κωδικός).",
                "Λείπουν στοιχεία", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // A failed AFM check can still be saved if the user answers Yes; any other answer aborts
        // the save.
        if (!AfmNameResolver.IsValidGreekAfm(afm) &&
            MessageBox.Show(this, "Ο ΑΦΜ δεν φαίνεται σωστός (9 ψηφία με ψηφίο ελέγχου). Να αποθηκευτεί έτσι;",
                "ΑΦΜ", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        Result.Name = _name.Text.Trim();
        Result.Afm = afm;
        Result.UserId = _user.Text.Trim();
        Result.SubscriptionKey = _key.Text.Trim();
        Result.TaxisUsername = _tUser.Text.Trim();
        Result.TaxisPassword = _tPass.Text;
        // The text is split on commas, semicolons and spaces, and each token that
        // Mailer.ParseAddresses turns into no address is listed for confirmation.
        var rawEmails = _emails.Text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        var bad = rawEmails.Where(x => !Mailer.ParseAddresses(x).Any()).ToList();
        if (bad.Count > 0 && MessageBox.Show(this,
            "Αυτά δεν μοιάζουν με email και θα αγνοηθούν: " + string.Join(", ", bad) + "\nΝα αποθηκευτεί έτσι;",
            "Email", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The stored value is rebuilt by parsing the whole text again and joining the results with
        // ", ".
        Result.Emails = string.Join(", ", Mailer.ParseAddresses(_emails.Text));
        var amka = _amka.Text.Trim();
        // The check runs only when debts are enabled and an AMKA was typed. For example,
        // "1234567890" has 10 digits and triggers the Yes/No prompt.
        if (Edition.DebtsEnabled && amka.Length > 0 && (amka.Length != 11 || !amka.All(char.IsDigit)) &&
            MessageBox.Show(this, "Ο ΑΜΚΑ έχει 11 ψηφία. Να αποθηκευτεί έτσι;",
                "ΑΜΚΑ", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        Result.Amka = amka;
        Result.Ame  = _ame.Text.Trim();
        // Setting DialogResult on a modal form closes it, and the caller then reads Result.
        DialogResult = DialogResult.OK;
    }
}
