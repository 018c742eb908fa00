using System.ComponentModel;
using System.Globalization;

namespace MyDataDocs.App;

/// <summary>Base for the small owner-drawn controls: double-buffered, repaint on resize and on
/// a new Text.</summary>
internal abstract class DrawnControl : Control
{
    protected DrawnControl()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
    }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
}

/// <summary>A sidebar entry (38 px, docked top): label, selection wash, optional count badge.
/// Dim greys out a section that the licence does not include; it stays clickable.</summary>
internal sealed class NavItem : DrawnControl
{
    private readonly string _icon;
    private readonly bool _utility;
    private bool _hover, _selected, _dim;
    private int _badge;

    public NavItem(string icon, string text, bool flag3, bool utility)
    {
        _icon = icon; _utility = utility;
        Text = text; Dock = DockStyle.Top; Height = 38; Cursor = Cursors.Hand;
        BackColor = Theme.Ground;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Badge { get => _badge; set { _badge = value; Invalidate(); } }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Dim { get => _dim; set { _dim = value; Invalidate(); } }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Selected { get => _selected; set { _selected = value; Invalidate(); } }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        var r = new RectangleF(0.5f, 2.5f, Width - 1.5f, Height - 5);
        if (_selected) Theme.FillRound(g, r, 9, Theme.Surface, Theme.Border);
        else if (_hover) Theme.FillRound(g, r, 9, Theme.GhostHover);
        var ink = !Enabled || _dim ? Theme.Faint : _selected ? Theme.Text : _utility ? Theme.Muted : Theme.Text2;
        var x = 12;
        if (_icon.Length > 0) { Theme.TextLeft(g, _icon, Theme.Body, new Rectangle(x, 0, 20, Height), ink); x += 24; }
        Theme.TextLeft(g, Text, _selected ? Theme.BodyBold : Theme.Body, new Rectangle(x, 0, Width - x - 40, Height), ink);
        Theme.Badge(g, Width - 8, Height / 2, _badge);
    }
}

/// <summary>A pill with a coloured dot and a label that sizes itself to its text.</summary>
internal sealed class DotPill : DrawnControl
{
    private Color _bg = Theme.NeutralBg, _fg = Theme.Muted, _dot = Theme.DotOff;

    public DotPill() { Height = 24; BackColor = Theme.Surface; }

    public void Set(string text, Color bg, Color fg, Color dot)
    {
        _bg = bg; _fg = fg; _dot = dot; Text = text;
        Width = TextRenderer.MeasureText(text, Theme.SmallBold).Width + 30;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Surface);
        Theme.FillRound(g, new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Height / 2f, _bg);
        Theme.Dot(g, 12, Height / 2, 7, _dot);
        Theme.TextLeft(g, Text, Theme.SmallBold, new Rectangle(20, 0, Width - 22, Height), _fg);
    }
}

/// <summary>A clickable header pill («3 νέες οφειλές») with its own dot colour.</summary>
internal sealed class NewsPill : DrawnControl
{
    private readonly Color _dot;
    private bool _hover;

    public NewsPill(Color dot)
    {
        _dot = dot; Height = 28; Cursor = Cursors.Hand; BackColor = Theme.Surface;
        Margin = new Padding(8, 0, 0, 0);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        Width = TextRenderer.MeasureText(Text, Theme.Small).Width + 34;
        base.OnTextChanged(e);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Surface);
        Theme.FillRound(g, new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Height / 2f,
            _hover ? Theme.SecondaryHover : Theme.Surface, Theme.Border);
        Theme.Dot(g, 14, Height / 2, 7, _dot);
        Theme.TextLeft(g, Text, Theme.Small, new Rectangle(24, 0, Width - 26, Height), Theme.Text2);
    }
}

/// <summary>Footer totals of the visible rows: net, VAT, withholdings, gross, right-aligned.</summary>
internal sealed class TotalsView : DrawnControl
{
    private static readonly CultureInfo El = CultureInfo.GetCultureInfo("el-GR");
    private readonly decimal[] _values = new decimal[4];
    private static readonly string[] Labels = { "Καθαρό", "ΦΠΑ", "Παρακρατήσεις", "Σύνολο" };

    public TotalsView() { BackColor = Theme.Subtle; }

    public void Set(decimal net, decimal vat, decimal withholdings, decimal gross)
    {
        _values[0] = net; _values[1] = vat; _values[2] = withholdings; _values[3] = gross;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        var x = 0;
        for (var i = 0; i < Labels.Length; i++)
        {
            var value = _values[i].ToString("N2", El);
            var w = Math.Max(TextRenderer.MeasureText(value, Theme.Mono).Width,
                TextRenderer.MeasureText(Labels[i], Theme.Tiny).Width) + 8;
            Theme.TwoLines(g, new Rectangle(x, 0, w, Height), Labels[i], Theme.Tiny, Theme.Muted2,
                value, i == 3 ? Theme.TableBold : Theme.Mono, Theme.Text);
            x += w + 18;
        }
    }
}

/// <summary>The status line at the bottom of a page, with a progress bar at its right that
/// the page shows only while it works.</summary>
internal sealed class StatusBar : DrawnControl
{
    public ProgressBar Progress { get; } = new() { Dock = DockStyle.Right, Width = 220, Visible = false, Maximum = 100 };

    public StatusBar()
    {
        Dock = DockStyle.Bottom; Height = 28; BackColor = Theme.Surface;
        Padding = new Padding(24, 6, 24, 6);
        Controls.Add(Progress);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        var right = Progress.Visible ? Progress.Left - 12 : Width - Padding.Right;
        Theme.TextLeft(e.Graphics, Text, Theme.Small, new Rectangle(Padding.Left, 0, right - Padding.Left, Height), Theme.Muted2);
    }
}

/// <summary>Hosts two entry controls as one «from – to» field; callers keep using the inner controls.</summary>
internal sealed class RangeField : Card
{
    public RangeField(Control from, Control to)
    {
        Radius = 9; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(4, 1, 4, 1);
        Margin = new Padding(0, 0, 10, 0);
        var flow = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            BackColor = Theme.Surface, Margin = Padding.Empty, Padding = Padding.Empty };
        var dash = new Label { Text = "–", AutoSize = true, ForeColor = Theme.Muted2, Margin = new Padding(2, 8, 2, 0) };
        from.Margin = to.Margin = Padding.Empty;
        flow.Controls.AddRange(new[] { from, dash, to });
        Controls.Add(flow);
    }
}

/// <summary>An on/off switch with its label; setting Checked raises CheckedChanged when the value changes.</summary>
internal sealed class Toggle : DrawnControl
{
    private bool _checked;
    public event EventHandler CheckedChanged;

    public Toggle(string text)
    {
        Text = text; Height = 34; Cursor = Cursors.Hand; BackColor = Theme.Surface;
        Width = TextRenderer.MeasureText(text, Theme.Table).Width + 48;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Checked
    {
        get => _checked;
        set
        {
            if (_checked == value) return;
            _checked = value; Invalidate();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnClick(EventArgs e) { Checked = !Checked; base.OnClick(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? BackColor);
        var cy = Height / 2;
        Theme.FillRound(g, new RectangleF(0.5f, cy - 9, 34, 18), 9, _checked ? Theme.Accent : Theme.BorderStrong);
        Theme.Dot(g, _checked ? 26 : 9, cy, 14, Color.White);
        Theme.TextLeft(g, Text, Theme.Table, new Rectangle(42, 0, Width - 42, Height), Theme.Text);
    }
}
