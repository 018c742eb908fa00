using MyDataDocs.Core;

namespace MyDataDocs.App;

/// <summary>
/// Licence dialog: request a licence for the edition's packages, or activate a key that the
/// vendor sent. Result is never null; it stays the current licence unless an activation succeeds.
/// </summary>
internal sealed class LicenseForm : Form
{
    private readonly LicenseClient _client;
    private readonly TextBox _holder = new() { Dock = DockStyle.Fill };
    private readonly TextBox _afm = new() { Dock = DockStyle.Fill, MaxLength = 9 };
    private readonly TextBox _email = new() { Dock = DockStyle.Fill };
    private readonly CheckedListBox _packages = new() { Dock = DockStyle.Fill, CheckOnClick = true, Height = 44 };
    private readonly TextBox _key = new() { Dock = DockStyle.Fill };
    private readonly Button _request = new() { Text = "Αποστολή αίτησης", AutoSize = true };
    private readonly Button _activate = new() { Text = "Ενεργοποίηση", AutoSize = true };
    private readonly Label _message = new() { AutoSize = true, MaximumSize = new Size(430, 0), ForeColor = Theme.Muted };

    public LicenseState Result { get; private set; }

    public LicenseForm(AppPaths paths, LicenseState current, bool atStartup)
    {
        Result = current ?? LicenseState.None;
        _client = new LicenseClient(paths);
        Text = "Άδεια χρήσης — " + Edition.Name;
        Font = Ui.BaseFont;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = atStartup ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
        ShowInTaskbar = atStartup;
        ClientSize = new Size(660, 420);

        foreach (var p in Edition.RequestPackages) _packages.Items.Add(p, true);
        var grid = Ui.Grid(9);
        grid.Controls.Add(Ui.Lbl(Edition.HolderLabel), 0, 0);
        grid.Controls.Add(_holder, 1, 0);
        grid.Controls.Add(Ui.Lbl("ΑΦΜ"), 0, 1);
        grid.Controls.Add(_afm, 1, 1);
        grid.Controls.Add(Ui.Lbl("Email"), 0, 2);
        grid.Controls.Add(_email, 1, 2);
        grid.Controls.Add(Ui.Lbl("Πακέτα"), 0, 3);
        grid.Controls.Add(_packages, 1, 3);
        grid.Controls.Add(_request, 1, 4);
        grid.Controls.Add(Ui.Lbl("Κλειδί άδειας"), 0, 5);
        grid.Controls.Add(_key, 1, 5);
        grid.Controls.Add(_activate, 1, 6);
        grid.Controls.Add(_message, 1, 7);

        var info = Result.Info;
        _message.Text = info != null
            ? $"Ισχύουσα άδεια: {info.Holder} · {info.ModulesText} · έως {info.ExpiresDate:dd/MM/yyyy}"
            : Result.Message.Length > 0 ? Result.Message
            : atStartup ? "Δεν υπάρχει άδεια σε αυτόν τον υπολογιστή. Στείλε αίτηση ή βάλε το κλειδί που σου στάλθηκε."
            : "Δεν υπάρχει ενεργή άδεια.";

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 48, Padding = new Padding(8) };
        var close = new Button { Text = atStartup ? "Έξοδος" : "Κλείσιμο", Width = 100, Height = 30, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(close);
        CancelButton = close;

        _request.Click += async (_, _) => await Run(async ct =>
        {
            if (_holder.Text.Trim().Length == 0 || Mailer.ParseAddresses(_email.Text).Count == 0)
                return "Συμπλήρωσε " + Edition.HolderLabel.ToLowerInvariant() + " και email.";
            var reply = await _client.RequestAsync(_holder.Text.Trim(), _afm.Text.Trim(), _email.Text.Trim(),
                _packages.CheckedItems.Cast<string>(), ct);
            return "Η αίτηση στάλθηκε. " + reply;
        });
        _activate.Click += async (_, _) => await Run(async ct =>
        {
            if (_key.Text.Trim().Length == 0) return "Βάλε το κλειδί άδειας.";
            var state = await _client.ActivateAsync(_key.Text.Trim(), ct);
            if (!state.Ok) return state.Message.Length > 0 ? state.Message : "Η άδεια έχει λήξει.";
            Result = state;
            DialogResult = DialogResult.OK;
            return "Η άδεια ενεργοποιήθηκε ✓";
        });

        Controls.Add(grid);
        Controls.Add(buttons);
    }

    private async Task Run(Func<CancellationToken, Task<string>> work)
    {
        _request.Enabled = _activate.Enabled = false;
        _message.ForeColor = Theme.Muted;
        _message.Text = "Επικοινωνία με τον διακομιστή αδειών…";
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
            _message.Text = await work(cts.Token);
        }
        catch (Exception ex) when (ex is LicenseException or OperationCanceledException)
        {
            _message.ForeColor = Theme.ErrFg;
            _message.Text = ex is LicenseException ? ex.Message : "Ο διακομιστής αδειών δεν απάντησε.";
        }
        finally { _request.Enabled = _activate.Enabled = true; }
    }
}
