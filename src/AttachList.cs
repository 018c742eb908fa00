namespace MyDataDocs.App;

/// Список ПРИЛОЖЕННЫХ ИСХОДНИКОВ под текстом промпта — с PDF-меткой каждый.
/// Нужен, чтобы пользователь видел: те файлы, что видны сверху в области контекста,
/// уже названы в промпте и идут в запрос как исходники — а область под формой показывает
/// только файлы, которые ещё НЕ в промпте.
/// Высота авто: 0, когда списка нет; иначе по числу строк.
sealed class AttachList : Control {
    List<string> _files = new();
    public AttachList() { SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true); BackColor = Theme.PanelRight; }

    /// Заменить список (имена файлов без пути — полного пути в промпте нет, только имя).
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
