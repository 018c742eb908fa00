using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MyDataDocs.App;

/// <summary>The few modern .NET APIs that the code calls and .NET Framework 4.8 lacks, as C# 14
/// extension members, so the calling lines stay as written.</summary>
internal static class NetFrameworkGaps
{
    private static readonly ConditionalWeakTable<TextBox, string> Cues = new();
    private const int EmSetCueBanner = 0x1501;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    private static void ApplyCue(TextBox tb)
    {
        // Only Windows draws cue banners; elsewhere the text is just kept.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT || !tb.IsHandleCreated) return;
        SendMessage(tb.Handle, EmSetCueBanner, (IntPtr)1, tb.PlaceholderText);
    }

    extension(TextBox tb)
    {
        public string PlaceholderText
        {
            get => Cues.TryGetValue(tb, out var s) ? s : "";
            set
            {
                if (!Cues.TryGetValue(tb, out _)) tb.HandleCreated += (_, _) => ApplyCue(tb);
                Cues.Remove(tb);
                Cues.Add(tb, value ?? "");
                ApplyCue(tb);
            }
        }
    }

    /// <summary>The .NET Framework dialog has no such option; its description shows inside the dialog.</summary>
    extension(FolderBrowserDialog d)
    {
        public bool UseDescriptionForTitle { get => false; set { } }
    }

    extension(Math)
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }

    extension<TKey, TValue>(Dictionary<TKey, TValue> d)
    {
        public TValue GetValueOrDefault(TKey key, TValue fallback = default) =>
            d.TryGetValue(key, out var v) ? v : fallback;
    }

    extension(Stream s)
    {
        public int Read(Span<byte> buffer)
        {
            var tmp = new byte[buffer.Length];
            var n = s.Read(tmp, 0, tmp.Length);
            tmp.AsSpan(0, n).CopyTo(buffer);
            return n;
        }
    }

    extension<TKey, TValue>(KeyValuePair<TKey, TValue> kv)
    {
        public void Deconstruct(out TKey key, out TValue value) { key = kv.Key; value = kv.Value; }
    }
}
