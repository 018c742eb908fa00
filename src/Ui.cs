/*
 * Provides shared dialog building blocks: a common font, a two-column grid with a fixed 190-pixel
 * label column, labels shifted down to line up with text boxes, and a Save/Cancel bar.
 */
namespace MyDataDocs.App;

internal static class Ui
{
    public static readonly Font BaseFont = new("Segoe UI", 9.5f);

    public static TableLayoutPanel Grid(int rows)
    {
        var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = rows,
            Padding = new Padding(12), AutoSize = true };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        return t;
    }

    public static Label Lbl(string text) => new()
    {
        Text = text, AutoSize = true, Anchor = AnchorStyles.Left,
        Margin = new Padding(3, 8, 3, 3),
    };

    public static FlowLayoutPanel Buttons(Form f, out Button ok)
    {
        // RightToLeft places the first-added OK button at the far right and Cancel to its left.
        var p = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
            Height = 48, Padding = new Padding(8) };
        ok = new Button { Text = "Αποθήκευση", Width = 110, Height = 30 };
        var cancel = new Button { Text = "Άκυρο", Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
        p.Controls.Add(ok); p.Controls.Add(cancel);
        // Cancel carries DialogResult.Cancel and is the form's CancelButton, so Esc closes the
        // dialog. OK gets no result, and the caller decides when to close.
        f.CancelButton = cancel;
        return p;
    }
}
