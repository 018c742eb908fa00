using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MyDataDocs.Core;
using static MyDataDocs.App.Theme;

namespace MyDataDocs.App;

/// <summary>Owner-drawn themed button. The Kind picks the face, font and height; Paint fills
/// a rounded rect and only steps the colour one shade on hover/press. Disabled buttons paint
/// their label in Faint (Primary/Dark keep a pale fill with white ink).</summary>
internal sealed class UiButton : Button
{
    public UiButton(string text, ButtonKind kind = ButtonKind.Secondary)
    {
        Text = text;
        Kind = kind;
        FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0;
        Font = kind is ButtonKind.Primary or ButtonKind.Dark ? TableBold
             : kind == ButtonKind.Tab ? BodyBold : Table;
        Cursor = Cursors.Hand; AutoSize = false;
        Height = kind is ButtonKind.Segment or ButtonKind.Chip ? 28
               : kind == ButtonKind.Tab ? 52 : 36;
        Margin = new Padding(0, 0, 10, 0);
        // FitWidth reads Text, Kind and Font, so it has to run after all three are set above.
        FitWidth(); SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
    }

    /// <summary>Variant — picks the face and shape.</summary>
    public ButtonKind Kind { get; set; }

    /// <summary>Per-button ink override for Ghost buttons; when set, the hover wash uses
    /// AccentSoft. Null keeps the Kind's own ink.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color? TextColor { get; set; }

    /// <summary>Left-align the label inside the button (10 px inset) instead of centring it.
    /// Callers opt in explicitly per button.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool AlignLeft { get; set; }

    private bool _hover, _down, _selected;
    /// <summary>Selected state for Segment, Chip and Tab buttons.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Selected { get => _selected;
        set { _selected = value; Invalidate(); } }
    private string _sub = "";
    /// <summary>Tab only: small secondary text beside the title (description / count /
    /// "τελευταίο: HH:mm"). Owner-drawn here because a Button can't do two faces.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Sub { get => _sub;
        // Tab width includes the sub text, so a new Sub has to re-fit the width.
        set { _sub = value; FitWidth(); Invalidate(); } }
    public void FitWidth()
    {
        // "&&" is drawn as a single "&" because DrawText treats "&" as a mnemonic prefix, so the
        // width is measured on the text as it will show. Segments are always measured in TableBold
        // so a segment keeps its width when it becomes selected and switches to the bold face.
        var textW = TextRenderer.MeasureText(Text.Replace("&&", "&"),
            Kind == ButtonKind.Segment ? TableBold : Font).Width;
        Width = Kind switch
        {
            ButtonKind.Tab => textW + (_sub.Length > 0
                ? TextRenderer.MeasureText(_sub, MonoSmall).Width + 4 : 0) + 4,  // title + gap + sub
            ButtonKind.Segment => textW + 22,   // segments fit their own label
            ButtonKind.Chip => textW + 26,
            _ => textW + 32
        };
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving while the button is held also clears the pressed look.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _hover = _down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { _down = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The corners outside the rounded path are cleared to the parent's colour so the button
        // looks cut out of its container.
        var parent = Parent?.BackColor ?? Surface;
        g.Clear(parent);
        // The half-pixel offset puts a 1 px antialiased stroke on pixel centres, and Width - 1.5
        // keeps the right and bottom edges inside the control. For a width of 100, the face spans
        // x 0.5 to 99.
        var rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        Color fill; Color ink; Color border = Color.Empty;
        switch (Kind)
        {
            case ButtonKind.Primary:
                fill = _down ? AccentText : _hover ? AccentDark : Accent;
                ink = Color.White;
                break;
            case ButtonKind.Dark:
                fill = _hover || _down ? DarkHover : Dark; ink = Color.White;
                break;
            case ButtonKind.Segment:   // the selected segment is the only one on Surface;
                                       // the others take on the track tone.
                fill = Selected ? Surface : parent;
                ink = Selected ? Theme.Text : Muted;
                break;
            case ButtonKind.Chip:   // the unselected state is Surface + Border, with
                                    // SecondaryHover as its hover cue.
                fill = Selected ? Dark : _hover ? SecondaryHover : Surface;
                ink = Selected ? Color.White : Text2;
                border = Selected ? Color.Empty : Border;
                break;
            case ButtonKind.Tab:
                // No fill; selected tab is full Text, idle is Muted2,
                // a 2 px accent bar marks the active tab.
                fill = parent; ink = Selected ? Theme.Text : Muted2;
                break;
            case ButtonKind.Ghost:
                fill = _hover ? (TextColor is not null ? AccentSoft : GhostHover) : parent;
                ink = TextColor ?? Text2;
                break;
            default:
                // Pressed/Hover only step the colour one shade from the card surface.
                fill = _down ? GhostHover : _hover ? SecondaryHover : Surface;
                ink = Theme.Text; border = BorderStrong;
                break;
        }
        if (!Enabled) { ink = Faint;
            if (Kind == ButtonKind.Primary) { fill = Hex(0xB9C7F2); ink = Color.White; }
            if (Kind == ButtonKind.Dark) { fill = Hex(0x9AA0AC); ink = Color.White; } }

        if (Kind == ButtonKind.Tab)
        {
            // Owner-draw TAB: title (body-bold) from the left edge, then the description in
            // mono-small Faint. Selected: accent bar on the bottom edge.
            var title = BodyBold;
            var titleW = TextRenderer.MeasureText(g, Text, title, Size.Empty,
                TextFormatFlags.NoPadding).Width;
            TextRenderer.DrawText(g, Text, title, new Rectangle(0, 0, titleW + 2, Height), ink,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            if (_sub.Length > 0)
                TextRenderer.DrawText(g, _sub, MonoSmall,
                    new Rectangle(titleW + 6, 1, Width - titleW - 6, Height),
                    Faint, TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
            if (Selected)
                using (var bar = new SolidBrush(Accent))
                    g.FillRectangle(bar, 0, Height - 2, Width, 2);
            // Returning here skips the rounded face and the focus ring, so tabs only ever show the
            // text and the accent bar.
            return;
        }

        // A chip's radius is half its height, so a 28 px chip becomes a full pill with a 14 px
        // radius.
        float radius = Kind == ButtonKind.Segment ? 7f : Kind == ButtonKind.Chip ? Height / 2f : 9f;
        // When the fill equals the parent's colour and there is no border, nothing is drawn at
        // all. This covers an idle Ghost button and an unselected Segment, which shows the track
        // behind it.
        if (fill != parent || border != Color.Empty)
        {
            using var path = Theme.Round(rect, radius);
            using (var b = new SolidBrush(fill)) g.FillPath(b, path);
            if (border != Color.Empty) using (var p = new Pen(border)) g.DrawPath(p, path);
            // Segment SELECTED closes with a thin bottom shadow line on the selected fill.
            if (Kind == ButtonKind.Segment && Selected)
                using (var p = new Pen(Color.FromArgb(28, 0x14, 0x17, 0x1F)))
                    g.DrawLine(p, radius, Height - 0.5f, Width - radius, Height - 0.5f);
        }
        var font = Kind == ButtonKind.Segment && Selected ? TableBold : Font;
        var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis
            | TextFormatFlags.SingleLine;
        var bounds = ClientRectangle;
        if (AlignLeft)
        {
            flags |= TextFormatFlags.Left;
            bounds = new Rectangle(10, 0, Width - 12, Height);   // 10 px left inset
        }
        else flags |= TextFormatFlags.HorizontalCenter;
        TextRenderer.DrawText(g, Text, font, bounds, ink, flags);
        if (Focused && ShowFocusCues)
            using (var p = new Pen(Accent, 2)) using (var path = Theme.Round(
                    new RectangleF(1.5f, 1.5f, Width - 3.5f, Height - 3.5f), radius))
                g.DrawPath(p, path);
    }

    public static UiButton Primary(string text, int? width = null) => Make(text, ButtonKind.Primary, width);
    public static UiButton Secondary(string text, int? width = null) => Make(text, ButtonKind.Secondary, width);
    public static UiButton Ghost(string text, int? width = null) => Make(text, ButtonKind.Ghost, width);
    public static UiButton Seg(string text, int? width = null) => Make(text, ButtonKind.Segment, width);

    /// <summary>A fixed width replaces the fitted one.</summary>
    private static UiButton Make(string text, ButtonKind kind, int? width)
    {
        var b = new UiButton(text, kind);
        if (width is { } w) b.Width = w;
        return b;
    }
}

/// <summary>Segmented-button container: a borderless SegTrack card with 3 px padding around
/// flush segments. The inner flow has the same track BackColor so no other colour shows
/// behind the segments.</summary>
internal sealed class SegmentGroup : Card
{
    public SegmentGroup(params UiButton[] items)
    {
        Radius = 9;
        BackColor = SegTrack; BorderColor = Color.Empty;
        Padding = new Padding(3);
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Margin = new Padding(0, 0, 10, 0);
        var flow = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false, BackColor = SegTrack,
            Margin = Padding.Empty, Padding = Padding.Empty
        };
        // Margins are zeroed so the segments sit flush against each other inside the track.
        foreach (var it in items) { it.Margin = Padding.Empty; flow.Controls.Add(it); }
        Controls.Add(flow);
    }
}

/// <summary>Rounded surface panel: Surface fill, 1 px Border, 12 px corner radius.
/// The rounded shape is painted in OnPaintBackground so children live inside it.</summary>
internal class Card : Panel
{
    public int Radius { get; set; } = 12;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color BorderColor { get; set; } = Border;   // hidden from the designer

    public Card()
    {
        BackColor = Surface;
        Padding = new Padding(14, 12, 14, 12);
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Corners outside the rounded path take the parent's colour. Ground is used only when
        // there is no parent.
        g.Clear(Parent?.BackColor ?? Ground);
        using var path = Theme.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Radius);
        using (var b = new SolidBrush(BackColor)) g.FillPath(b, path);
        if (BorderColor != Color.Empty) using (var p = new Pen(BorderColor)) g.DrawPath(p, path);
    }
}

/// <summary>Search well that owns its box: a rounded 1 px Border surface with a drawn
/// magnifier in the left icon band and the borderless TextBox docked into it.</summary>
internal sealed class SearchField : Card
{
    public TextBox Box { get; }
    public SearchField(TextBox box, int width, int height = 34)
    {
        Box = box; Radius = 9; Width = width; Height = height;
        // A 30 px left pad keeps the docked TextBox clear of the magnifier band. The top pad
        // centres an 18 px text line, so a height of 34 gives (34 - 18) / 2 + 1 = 9.
        Padding = new Padding(30, (height - 18) / 2 + 1, 8, 2);   // 30 px icon band + vertical inset
        Margin = Padding.Empty;
        box.BorderStyle = BorderStyle.None; box.Dock = DockStyle.Fill; box.Font = Table;
        box.BackColor = Surface;
        Controls.Add(box);
        Cursor = Cursors.IBeam;
        // Clicks on the padding or the icon band land on the card, not the box, so they pass focus
        // on to the box.
        Click += (_, _) => box.Focus();   // any hit on the well comes into the box
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // magnifier: 10 px ring in the left icon band, vertically centred
        float cy = Height / 2f;
        using var p = new Pen(Faint, 1.4f);
        g.DrawEllipse(p, 11, cy - 5.5f, 10, 10);
    }
}

/// <summary>KPI card: a small label, one big number, footnote.</summary>
internal sealed class KpiCard : Control
{
    private string _label, _value = "—", _sub = "";
    private Color _valueColor = Theme.Text;
    public bool DividerRight { get; set; }
    public KpiCard(string label)
    {
        _label = label; Height = 90; BackColor = Surface;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }
    public void Set(string value, string sub, Color? valueColor = null)
    { _value = value; _sub = sub; _valueColor = valueColor ?? Theme.Text; Invalidate(); }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; g.Clear(Surface);
        const int x = 24;
        // With x = 24, this leaves a 16 px right margin.
        int tw = Width - 40;
        TextLeft(g, _label, Theme.Table, new Rectangle(x, 14, tw, 18), Muted2);
        TextLeft(g, _value, Theme.Kpi, new Rectangle(x - 2, 34, tw, 30), _valueColor);
        TextLeft(g, _sub, Theme.Small, new Rectangle(x, 64, tw, 18), Faint);
        // The line is drawn at Width - 1 so it falls inside the client area.
        if (DividerRight) using (var p = new Pen(Divider)) g.DrawLine(p, Width - 1, 0, Width - 1, Height);
    }
}

/// <summary>Owner-drawn client picker: rounded rows, the selected one on Surface with a
/// 1 px Border and a soft shadow, the hovered one with a GhostHover wash. Each row has a
/// 30×30 AccentSoft initials badge, the name and a monospaced ΑΦΜ, then a count badge or a
/// status dot. The synthetic "Όλοι οι πελάτες" row shows a Dark badge with the client count.</summary>
internal sealed class ClientListBox : ListBox
{
    private int _hover = -1;   // mouse-over row — gets the hover wash

    /// <summary>Per-row status for the dot (Ok → green, Error → warning colour, otherwise
    /// grey). Null → no status.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<ClientInfo, ClientStatus>? StatusOf { get; set; }

    /// <summary>Per-row count badge. A positive count replaces the status dot; null or zero
    /// shows the dot.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<ClientInfo, int>? BadgeOf { get; set; }

    /// <summary>Number of clients shown on the synthetic "Όλοι οι πελάτες" row.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int ClientCount { get; set; }

    public ClientListBox()
    {
        DrawMode = DrawMode.OwnerDrawFixed;
        ItemHeight = 50;
        BorderStyle = BorderStyle.None;
        // Turned off so the list keeps its laid-out height even when that height is not a multiple
        // of the 50 px rows.
        IntegralHeight = false;
        BackColor = Theme.Ground;
        SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
    }

    /// <summary>Tracks the hovered row, invalidating only the rows whose hover state changes.</summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var i = IndexFromPoint(e.Location);
        if (i == _hover) return;
        var old = _hover; _hover = i;
        // The bounds check guards against a stale index left over after the items have changed.
        if (old >= 0 && old < Items.Count) Invalidate(GetItemRectangle(old));
        if (i >= 0 && i < Items.Count) Invalidate(GetItemRectangle(i));
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hover >= 0 && _hover < Items.Count) Invalidate(GetItemRectangle(_hover));
        // The invalidate above still uses the old index. Resetting afterwards means the queued
        // repaint draws that row without the wash.
        _hover = -1;
    }

    // Right-click selects the row under the pointer on mouse-down, so a context menu
    // opened afterwards acts on that client.
    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right)
        {
            var i = IndexFromPoint(e.Location);
            // IndexFromPoint returns -1 below the last row, and the current selection is kept in
            // that case.
            if (i >= 0) SelectedIndex = i;
        }
        base.OnMouseDown(e);
    }

    /// <summary>Synthetic first row; Guid.Empty id = "all clients".</summary>
    public static readonly ClientInfo AllItem = new() { Id = Guid.Empty, Name = "Όλοι οι πελάτες" };

    private static string Initials(string name)
    {
        // Splits on space, '.', '-' and '&', then takes the first letter of up to two parts. For
        // example, "Alpha-Beta Gamma" gives "AB". A name made only of separators gives "?".
        var s = string.Concat(name.Split(new[] { ' ', '.', '-', '&' },
                StringSplitOptions.RemoveEmptyEntries)
            .Take(2).Select(p => char.ToUpperInvariant(p[0])));
        return s.Length == 0 ? "?" : s;
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // This can be reached with index -1, for example when the list is empty.
        if (e.Index < 0 || e.Index >= Items.Count) return;
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var bg = new SolidBrush(BackColor)) g.FillRectangle(bg, e.Bounds);

        // The background is filled first, so an item that is not a ClientInfo shows as a blank
        // row.
        if (Items[e.Index] is not ClientInfo c) return;
        var selected = (e.State & DrawItemState.Selected) != 0;
        // For a 50 px row this gives a 45 px card with a gap of about 2.5 px above and below.
        var r = new RectangleF(e.Bounds.X + 0.5f, e.Bounds.Y + 2.5f,
            e.Bounds.Width - 2, e.Bounds.Height - 5);
        if (selected)
        {
            // The same shape, moved down 1 px and drawn at low alpha before the card, so only a
            // sliver shows below the card's bottom edge.
            using var shadow = Theme.Round(new RectangleF(r.X, r.Y + 1, r.Width, r.Height), 10);
            using (var sb = new SolidBrush(Color.FromArgb(14, 0x14, 0x17, 0x1F))) g.FillPath(sb, shadow);
            Theme.FillRound(g, r, 10, Theme.Surface, Theme.Border);
        }
        else if (e.Index == _hover)
        {
            Theme.FillRound(g, r, 10, Theme.GhostHover);
        }
        var badgeCount = BadgeOf?.Invoke(c) ?? 0;
        var badge = new RectangleF(r.X + 10, r.Y + (r.Height - 30) / 2, 30, 30);
        int textX = (int)(badge.Right + 10);
        // Reserves 34 px on the right for the badge or dot. For a row 200 px wide starting at x 0:
        // textX = 50 and textW = 198.5 - 50 - 34, which truncates to 114.
        int textW = (int)(r.Right - textX - 34);
        int centerY = (int)(r.Y + r.Height / 2);
        // Any ClientInfo whose Id is Guid.Empty is drawn as the "all clients" row, not only
        // AllItem.
        if (c.Id == Guid.Empty)
        {
            // Synthetic "όλοι οι πελάτες" row — Dark badge with the white count of all clients.
            Theme.FillRound(g, badge, 8, Theme.Dark);
            TextRenderer.DrawText(g, $"{ClientCount}", Theme.MonoTiny, Rectangle.Round(badge),
                Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            Theme.TextLeft(g, c.Name, Theme.BodyBold, new Rectangle(textX, centerY - 19, textW, 20), Theme.Text);
            Theme.TextLeft(g, $"{ClientCount} πελάτες", Theme.Small, new Rectangle(textX, centerY + 1, textW, 17), Theme.Muted2);
            Theme.Badge(g, (int)r.Right - 10, centerY, badgeCount);
        }
        else
        {
            Theme.FillRound(g, badge, 8, Theme.AccentSoft);
            TextRenderer.DrawText(g, Initials(c.Name), Theme.SmallBold, Rectangle.Round(badge), Theme.AccentText,
                TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            Theme.TextLeft(g, c.Name, selected ? Theme.BodyBold : Theme.Body, new Rectangle(textX, centerY - 19, textW, 20), Theme.Text);
            Theme.TextLeft(g, "ΑΦΜ " + c.Afm, Theme.MonoSmall, new Rectangle(textX, centerY + 1, textW, 17), Theme.Muted2);
            // A positive count takes the place of the status dot. A count of zero or less falls
            // through to the dot.
            if (badgeCount > 0) Theme.Badge(g, (int)r.Right - 10, centerY, badgeCount);
            else
            {
                var status = StatusOf?.Invoke(c) ?? ClientStatus.Unknown;
                var color = status switch
                {
                    ClientStatus.Ok => Theme.DotOk,
                    ClientStatus.Error => Theme.DotWarn,
                    _ => Theme.DotOff,
                };
                Theme.Dot(g, r.Right - 18, centerY, 7, color);
            }
        }
    }
}

/// <summary>Date entry: "ΗΗ/ΜΜ/ΕΕΕΕ" mask + a calendar picker for mouse users. The value
/// is always a date-only DateTime. The mask keeps the entry format fixed; on focus the caret
/// goes to the start and typing overwrites the digits.</summary>
internal sealed class DateBox : Card
{
    public event EventHandler? ValueChanged;
    private readonly MaskedTextBox _box;
    private readonly UiButton _cal;
    private DateTime _value;
    private bool _setting;

    public DateBox()
    {
        _box = new MaskedTextBox
        {
            Mask = "00/00/0000", BorderStyle = BorderStyle.None, Font = Mono,
            Dock = DockStyle.Fill, PromptChar = '_',
            HidePromptOnLeave = false, InsertKeyMode = InsertKeyMode.Overwrite,
            TextMaskFormat = MaskFormat.IncludePromptAndLiterals, Culture = El,
            BackColor = Surface
        };
        _cal = new UiButton("▾", ButtonKind.Ghost) { Dock = DockStyle.Right, Width = 20, Margin = Padding.Empty };
        _value = DateTime.Today;
        Radius = 8; BorderColor = Color.Empty;
        Padding = new Padding(4, 8, 0, 2);
        Width = 116; Height = 32;   // dd/mm/yyyy + a narrow ▾ that hugs the digits
        Margin = Padding.Empty;
        _cal.AccessibleName = "Ημερολόγιο"; _box.AccessibleName = "Ημερομηνία (ΗΗ/ΜΜ/ΕΕΕΕ)";
        // The box is added before the button. WinForms docks the last-added control first, so the
        // ▾ takes its 20 px on the right and the box fills what is left.
        Controls.Add(_box);
        Controls.Add(_cal);

        // Deferred with BeginInvoke so the caret reset runs after the focus change has finished;
        // set directly in Enter, the mouse click that gave focus could still move the caret to
        // where it landed.
        _box.Enter += (_, _) => BeginInvoke(new Action(() => { _box.SelectionStart = 0; _box.SelectionLength = 0; }));
        _box.TextChanged += (_, _) =>
        {
            // _setting is true only while the Value setter writes the text, so programmatic writes
            // never raise ValueChanged. A half-typed text such as "12/0_/____" fails TryParse and
            // leaves _value and listeners untouched.
            if (!_setting && TryParse(out var d)) { _value = d; ValueChanged?.Invoke(this, EventArgs.Empty); }
        };
        // Writes back the last good date through the setter, which holds _setting, so a reverted
        // entry raises no ValueChanged.
        _box.Leave += (_, _) => { if (!TryParse(out _)) Value = _value; };   // revert a half-typed date
        _cal.Click += (_, _) => ShowCalendar();
    }

    private static readonly System.Globalization.CultureInfo El
        = System.Globalization.CultureInfo.GetCultureInfo("el-GR");

    public DateTime Value
    {
        get => _value;
        set
        {
            _value = value.Date; _setting = true;
            // InvariantCulture makes "/" in the format come out as a literal slash that matches
            // the mask, whatever the current culture's date separator is.
            _box.Text = _value.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            _setting = false;
        }
    }

    public bool IsValid => TryParse(out _);

    /// <summary>
    /// Prompt characters are part of Text, so any incomplete entry fails here. Impossible dates
    /// such as 31/02 fail too, and IsValid reports false for both.
    /// </summary>
    private bool TryParse(out DateTime d) => DateTime.TryParseExact(_box.Text,
        "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.None, out d);

    /// <summary>Enable/disable the mask and the calendar button together.</summary>
    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        _box.Enabled = _cal.Enabled = Enabled;
    }

    private void ShowCalendar()
    {
        var mc = new MonthCalendar
        {
            MaxSelectionCount = 1, SelectionStart = _value, SelectionEnd = _value,
            ShowTodayCircle = true
        };
        var host = new ToolStripControlHost(mc) { Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = true };
        var dd = new ToolStripDropDown { Padding = Padding.Empty };
        dd.Items.Add(host);
        // The Value setter never raises ValueChanged, so the picker raises it itself after storing
        // the date.
        mc.DateSelected += (_, e) => { Value = e.Start; ValueChanged?.Invoke(this, EventArgs.Empty); dd.Close(); };
        // Disposal is deferred until after the Closed handlers have returned, so the dropdown is
        // not disposed while it is still closing.
        dd.Closed += (_, _) => BeginInvoke(new Action(() => dd.Dispose()));  // dispose the popup once it has closed
        // Opens just under the field, aligned with its left edge.
        dd.Show(this, new Point(0, Height));
        mc.Focus();
    }
}
