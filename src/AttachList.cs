namespace MyDataDocs.App;

/// <summary>The e-mail draft's attachments under its text, one row a file with a PDF tag.
/// Its height follows the list: 0 when there is none, otherwise by the number of rows.</summary>
sealed class AttachList : Control {
    List<string> _files = new();
    public AttachList() { SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true); BackColor = Theme.PanelRight; }

    /// <summary>Replaces the list; only the file names are shown, without their folders.</summary>
    public void Set(IEnumerable<string> files) {
        _files = files.Select(f => Path.GetFileName(f) ?? f).ToList();
        // Zero height hides the panel when empty; otherwise 24 px per row plus 10 padding, so
        // three files give 82.
        Height = _files.Count == 0 ? 0 : _files.Count * 24 + 10;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e) {
        var gr = e.Graphics;
        gr.Clear(BackColor);
        // Starts 6 px down, inside the 10 px padding added to Height.
        int y = 6;
        foreach (var f in _files) {
            ViewKit.Tag(gr, 0, y + 10, "PDF", Theme.ErrBg, Theme.ErrFg);
            Theme.TextLeft(gr, f, Theme.Small, new Rectangle(40, y, Width - 40, 20), Theme.Text2);
            // This step must match the 24 used for Height in Set, or the last rows are clipped.
            y += 24;
        }
    }
}
