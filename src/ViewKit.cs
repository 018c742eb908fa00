/*
 * Builds the shared look of the table views: a preconfigured DataGridView, text columns, text
 * boxes, toolbar strips and toolbar labels, plus painting helpers that CellPainting handlers can
 * call for headers, row backgrounds and small rounded tags. TrackHover keeps the hovered row index
 * in a variable captured by the grid's event handlers and hands back a function that reads it, so
 * a row painter can pass that index into PaintRowBack as its hover flag. The file also opens
 * folders and files through the shell, logging failures rather than throwing, and formats optional
 * timestamps.
 */
using System.Diagnostics;
using MyDataDocs.Core;

namespace MyDataDocs.App;

/// <summary>Shared helpers for the light, table-based data views (monthly reports, requests, debts).</summary>
internal static class ViewKit
{
    /// <summary>A themed data grid: light surface, no header/selection fill, accent left bar on checked rows.</summary>
    public static DataGridView Grid(int rowHeight = 34)
    {
        var g = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            BackgroundColor = Theme.Surface,
            BorderStyle = BorderStyle.None,
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
            GridColor = Theme.RowDivider,
            EnableHeadersVisualStyles = false,
            ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None,
            ColumnHeadersHeight = 36,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ShowCellToolTips = true,
            StandardTab = true,
        };
        // Rows created later copy RowTemplate, so this sets the height of every row added to the
        // grid.
        g.RowTemplate.Height = rowHeight;
        g.AdvancedColumnHeadersBorderStyle.All = DataGridViewAdvancedCellBorderStyle.None;
        g.AdvancedCellBorderStyle.All = DataGridViewAdvancedCellBorderStyle.None;
        // This assignment replaces the RowDivider colour set in the initializer, so the later
        // value is the one the grid keeps.
        g.GridColor = Theme.Surface;
        g.ColumnHeadersDefaultCellStyle.BackColor = Theme.Subtle;
        g.ColumnHeadersDefaultCellStyle.ForeColor = Theme.Muted2;
        g.ColumnHeadersDefaultCellStyle.SelectionBackColor = Theme.Subtle;
        g.ColumnHeadersDefaultCellStyle.Font = Theme.SmallBold;
        g.ColumnHeadersDefaultCellStyle.Padding = new Padding(6, 0, 6, 0);
        g.DefaultCellStyle.Font = Theme.Table;
        g.DefaultCellStyle.ForeColor = Theme.Text;
        g.DefaultCellStyle.SelectionBackColor = Theme.RowChecked;
        g.DefaultCellStyle.SelectionForeColor = Theme.Text;
        g.DefaultCellStyle.Padding = new Padding(6, 0, 6, 0);
        // DoubleBuffered is a protected property, so it is set through reflection; the
        // null-conditional call skips it silently if the property is not found.
        typeof(DataGridView)
            .GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?
            .SetValue(g, true);
        return g;
    }

    /// <summary>A themed text box; multiline for a mail body.</summary>
    public static TextBox MakeBox(bool multiline = false) => new()
    {
        Dock = multiline ? DockStyle.Fill : DockStyle.Top, Multiline = multiline, Font = Theme.Body,
        ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None, BorderStyle = BorderStyle.FixedSingle,
        BackColor = Theme.Surface, ForeColor = Theme.Text,
    };

    /// <summary>Plain text column with consistent alignment handling.</summary>
    public static DataGridViewTextBoxColumn Col(DataGridView g, string header, int width, bool right = false, bool fill = false, string? name = null)
    {
        // The column Name falls back to the header text, so two columns with the same header and
        // no explicit name share a Name.
        var c = new DataGridViewTextBoxColumn { HeaderText = header, Width = width, SortMode = DataGridViewColumnSortMode.NotSortable, Name = name ?? header };
        if (right)
        {
            c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            c.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
        // In Fill mode the column takes spare width, and MinimumWidth stops it shrinking below the
        // requested width.
        if (fill)
        {
            c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            c.MinimumWidth = width;
        }
        g.Columns.Add(c);
        return c;
    }

    /// <summary>A view's toolbar strip (divider drawn by the host bar) with left/right control groups.</summary>
    public static Panel Toolbar(Control[] left, Control[] right)
    {
        var bar = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Theme.Surface, Padding = new Padding(24, 0, 24, 18) };
        var lf = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = Theme.Surface, Margin = Padding.Empty };
        foreach (var c in left) lf.Controls.Add(c);
        // The right group sizes itself to its content, and the fill-docked left group takes the
        // rest of the bar.
        var rf = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, BackColor = Theme.Surface, Margin = Padding.Empty };
        // Only the gaps between right-hand controls get a 10px left margin; the first one sits
        // flush, so no gap appears before the group.
        for (int i = 0; i < right.Length; i++) { right[i].Margin = new Padding(i == 0 ? 0 : 10, 0, 0, 0); rf.Controls.Add(right[i]); }
        bar.Controls.Add(lf); bar.Controls.Add(rf);
        return bar;
    }

    /// <summary>A label sized to sit in a toolbar (vertically centred against the 34px controls).</summary>
    public static Label ToolLabel(string t = "") => new()
    {
        Text = t,
        AutoSize = true,
        Font = Theme.Table,
        ForeColor = Theme.Muted2,
        Margin = new Padding(0, 9, 14, 0),
        UseMnemonic = false,
    };

    /// <summary>Custom column-header painter: muted bold label over the subtle band; numeric columns right aligned.</summary>
    public static void PaintHeader(DataGridViewCellPaintingEventArgs e, int padLeft = 6, int padRight = 6)
    {
        var g = e.Graphics;
        var b = e.CellBounds;
        using (var brush = new SolidBrush(Theme.Subtle))
            g.FillRectangle(brush, b);
        using (var pen = new Pen(Theme.Divider))
            g.DrawLine(pen, b.X, b.Bottom - 1, b.Right, b.Bottom - 1);
        // Narrow columns cannot produce a negative width: a 10px cell with 6px padding on each
        // side yields a 0-wide text rectangle.
        var rect = new Rectangle(b.X + padLeft, b.Y, Math.Max(0, b.Width - padLeft - padRight), b.Height);
        var text = e.Value?.ToString() ?? "";
        // Right alignment is read from the cell style, which Col sets on the header cell for
        // right-aligned columns.
        if (e.CellStyle?.Alignment == DataGridViewContentAlignment.MiddleRight)
            Theme.TextRight(g, text, Theme.SmallBold, rect, Theme.Muted2);
        else
            Theme.TextLeft(g, text, Theme.SmallBold, rect, Theme.Muted2);
        // Marking the event handled stops the grid from painting its default header over this one.
        e.Handled = true;
    }

    /// <summary>Custom row fill: white / hover grey / checked sky, with a bottom divider and a 3px accent bar on checked rows' first column.</summary>
    public static Color PaintRowBack(DataGridViewCellPaintingEventArgs e, bool hover, bool firstColumn)
    {
        var g = e.Graphics;
        var b = e.CellBounds;
        // Selection drives the highlight, and the grid's full-row selection makes every cell in a
        // selected row take it.
        bool selected = (e.State & DataGridViewElementStates.Selected) != 0;
        // Selection wins over hover, so a hovered selected row still shows the selected fill.
        Color fill = selected ? Theme.RowChecked : hover ? Theme.RowHover : Theme.Surface;
        using (var brush = new SolidBrush(fill)) g.FillRectangle(brush, b);
        using (var pen = new Pen(Theme.RowDivider))
            g.DrawLine(pen, b.X, b.Bottom - 1, b.Right, b.Bottom - 1);
        // The accent bar stops 1px above the bottom so it does not cover the divider line.
        if (selected && firstColumn)
            using (var accent = new SolidBrush(Theme.Accent))
                g.FillRectangle(accent, b.X, b.Y, 3, b.Height - 1);
        // The fill is returned but the event is not marked handled, so the caller paints the cell
        // content over the same colour and then decides how to finish.
        return fill;
    }

    /// <summary>Track the hovered row; the returned function gives its index (-1 when none).</summary>
    public static Func<int> TrackHover(DataGridView g)
    {
        // This local is captured by both handlers and the returned function, so all three share
        // one value for the grid's lifetime.
        int hover = -1;
        g.CellMouseEnter += (_, e) =>
        {
            // Moving between cells of the same row does nothing, which avoids repainting that row
            // for every cell crossed.
            if (e.RowIndex == hover) return;
            int prev = hover;
            hover = e.RowIndex;
            // Both the old and the new row are repainted so the hover fill moves; the bounds
            // checks skip rows that no longer exist and the header row, which reports index -1.
            if (prev >= 0 && prev < g.RowCount) g.InvalidateRow(prev);
            if (e.RowIndex >= 0 && e.RowIndex < g.RowCount) g.InvalidateRow(e.RowIndex);
        };
        g.MouseLeave += (_, _) =>
        {
            if (hover >= 0 && hover < g.RowCount) g.InvalidateRow(hover);
            // Clearing after the repaint request means the row is drawn again without the hover
            // fill.
            hover = -1;
        };
        return () => hover;
    }

    /// <summary>Paints a small rounded tag (e.g. a mark group label) at x, cy being the vertical centre.</summary>
    public static void Tag(Graphics g, int x, int cy, string text, Color bg, Color fg)
    {
        // The tag is 14px wider than the measured text and 20px tall, centred on cy: text
        // measuring 30px gives a 44-by-20 box running from cy-10 to cy+10.
        int w = TextRenderer.MeasureText(g, text, Theme.MonoTiny, Size.Empty, TextFormatFlags.NoPadding).Width + 14;
        var r = new Rectangle(x, cy - 10, w, 20);
        Theme.FillRound(g, r, 6f, bg);
        TextRenderer.DrawText(g, text, Theme.MonoTiny, r, fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    public static void OpenFolder(string path, ILog log)
    {
        try
        {
            // Creating the folder first means Explorer opens an existing directory;
            // CreateDirectory does nothing when it already exists.
            Directory.CreateDirectory(path);
            // The path is quoted so Explorer receives paths containing spaces as a single
            // argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            log.Error("Άνοιγμα φακέλου", ex);
        }
    }

    public static void OpenFile(string path, ILog log)
    {
        try
        {
            // Shell execution opens the file with whatever program the system associates with it;
            // any failure, such as a missing file, is logged rather than thrown.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            log.Error("Άνοιγμα αρχείου", ex);
        }
    }

    /// <summary>
    /// A null value shows a dash; otherwise the format gives a two-digit day and month, a
    /// four-digit year and a 24-hour time.
    /// </summary>
    public static string When(DateTime? d) => d.HasValue ? d.Value.ToString("dd/MM/yyyy HH:mm") : "—";
}
