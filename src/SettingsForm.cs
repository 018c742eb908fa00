/*
 * Edits the application settings in a modal dialog and returns them in Result. Result starts as a
 * copy of the current settings, so ReportsFolder, Email and Templates pass through unchanged,
 * since this form shows no fields for them. An optional async gsisTester callback receives the
 * typed GSIS username and password and returns a message to display; without it, the test button
 * stays disabled. OK requires an export folder and then writes the folder, environment and GSIS
 * fields into Result.
 */
using MyDataDocs.Core;

namespace MyDataDocs.App;

internal sealed class SettingsForm : Form
{
    private readonly TextBox _folder;
    private readonly RadioButton _prod, _dev;
    public AppSettings Result { get; }
    private readonly TextBox _gUser = new() { Dock = DockStyle.Fill };
    private readonly TextBox _gPass = new() { Dock = DockStyle.Fill, UseSystemPasswordChar = true };

    public SettingsForm(AppSettings current, Func<string, string, Task<string>>? gsisTester = null)
    {
        _folder = new TextBox { Dock = DockStyle.Fill };
        _prod = new RadioButton { Text = "Παραγωγή (κανονικά δεδομένα)", AutoSize = true };
        _dev = new RadioButton { Text = "Δοκιμαστικό (dev)", AutoSize = true };
        Result = new AppSettings
        {
            ExportFolder = current.ExportFolder,
            UseDevEndpoint = current.UseDevEndpoint,
            GsisUsername = current.GsisUsername,
            GsisPassword = current.GsisPassword,
            ReportsFolder = current.ReportsFolder,
            Email = current.Email,
            Templates = current.Templates,
        };

        Text = "Ρυθμίσεις";
        Font = Ui.BaseFont;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(640, 360);
        ShowInTaskbar = false;

        var browse = new Button { Text = "Επιλογή…", AutoSize = true };
        browse.Click += (_, _) =>
        {
            // The picker opens at the folder currently typed, and it replaces the text only if the
            // user confirms.
            using var dlg = new FolderBrowserDialog
            {
                Description = "Φάκελος εξαγωγής",
                SelectedPath = _folder.Text,
            };
            if (dlg.ShowDialog(this) == DialogResult.OK) _folder.Text = dlg.SelectedPath;
        };

        var folderRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true };
        folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        folderRow.Controls.Add(_folder, 0, 0);
        folderRow.Controls.Add(browse, 1, 0);

        var envPanel = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        envPanel.Controls.Add(_prod);
        envPanel.Controls.Add(_dev);

        var grid = Ui.Grid(6);
        grid.Controls.Add(Ui.Lbl("Φάκελος εξαγωγής"), 0, 0);
        grid.Controls.Add(folderRow, 1, 0);
        grid.Controls.Add(Ui.Lbl("Περιβάλλον myDATA"), 0, 1);
        grid.Controls.Add(envPanel, 1, 1);
        grid.Controls.Add(Ui.Lbl("ΓΓΠΣ – όνομα χρήστη"), 0, 2);
        grid.Controls.Add(_gUser, 1, 2);
        grid.Controls.Add(Ui.Lbl("ΓΓΠΣ – κωδικός"), 0, 3);
        var gPassRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true };
        gPassRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        gPassRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var testBtn = new Button { Text = "Δοκιμή", AutoSize = true, Enabled = gsisTester is not null };
        testBtn.Click += async (_, _) =>
        {
            // This guards the callback as well as the disabled button.
            if (gsisTester is null) return;
            // The password is not trimmed, so a password made only of spaces counts as filled.
            if (_gUser.Text.Trim().Length == 0 || _gPass.Text.Length == 0)
            {
                MessageBox.Show(this, "Γράψε πρώτα όνομα χρήστη και κωδικό ΓΓΠΣ.", "Δοκιμή ΓΓΠΣ",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Disabling the button while the await runs stops a second test from starting, and
            // finally re-enables it even if the tester throws.
            testBtn.Enabled = false;
            try
            {
                var msg = await gsisTester(_gUser.Text.Trim(), _gPass.Text);
                MessageBox.Show(this, msg, "Δοκιμή ΓΓΠΣ");
            }
            finally { testBtn.Enabled = true; }
        };
        gPassRow.Controls.Add(_gPass, 0, 0);
        gPassRow.Controls.Add(testBtn, 1, 0);
        grid.Controls.Add(gPassRow, 1, 3);
        grid.Controls.Add(new Label
        {
            Text = "Οι «ειδικοί κωδικοί» της υπηρεσίας Αναζήτησης Βασικών Στοιχείων Μητρώου (ΓΓΠΣ).\nΧρειάζονται μόνο για τις επωνυμίες αντισυμβαλλομένων. Αν μείνουν κενοί, το πρόγραμμα δουλεύει κανονικά χωρίς επωνυμίες.\nΑποθηκεύονται κρυπτογραφημένοι.",
            AutoSize = true, ForeColor = SystemColors.GrayText, MaximumSize = new Size(420, 0),
        }, 1, 4);

        _folder.Text = Result.ExportFolder;
        // Both radio buttons sit in one panel, so checking one clears the other; the dev flag
        // picks which one starts checked.
        _prod.Checked = !Result.UseDevEndpoint;
        _dev.Checked = Result.UseDevEndpoint;
        _gUser.Text = Result.GsisUsername;
        _gPass.Text = Result.GsisPassword;

        var buttons = Ui.Buttons(this, out var ok);
        ok.Click += (_, _) =>
        {
            // Only the export folder is required. The GSIS fields may stay empty.
            if (_folder.Text.Trim().Length == 0)
            {
                MessageBox.Show(this, "Διάλεξε φάκελο εξαγωγής.", "Ρυθμίσεις", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Result.ExportFolder = _folder.Text.Trim();
            Result.UseDevEndpoint = _dev.Checked;
            Result.GsisUsername = _gUser.Text.Trim();
            // The password is stored exactly as typed, while the username is trimmed.
            Result.GsisPassword = _gPass.Text;
            DialogResult = DialogResult.OK;
        };
        AcceptButton = ok;

        Controls.Add(grid);
        Controls.Add(buttons);
    }
}
