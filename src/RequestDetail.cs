/*
 * Renders one request as a vertical stack of wrapping labels and an answer card inside a
 * scrollable panel, rebuilt from scratch on every Show call. Show disposes the previous controls,
 * adds header, subject, meta, status and message labels, then a card whose colours and text depend
 * on whether an answer exists. Each label's wrap width comes from TextWidth when it is created, so
 * Relayout re-applies that width to the labels and to the card on every resize.
 */
using MyDataDocs.Core;

namespace MyDataDocs.App;

/// <summary>The right panel of the Requests view: the request's submitted text and the AADE answer (or a waiting note).</summary>
internal sealed class RequestDetail : Panel
{
    /// <summary>
    /// Holds every piece of content; it stacks top-down without wrapping and grows with AutoSize,
    /// while the outer panel's AutoScroll supplies the scrollbar once it grows taller than the
    /// view.
    /// </summary>
    private readonly FlowLayoutPanel _flow = new()
    {
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoSize = true,
        BackColor = Theme.PanelRight,
        Margin = Padding.Empty,
    };

    public RequestDetail()
    {
        BackColor = Theme.PanelRight;
        AutoScroll = true;
        Padding = new Padding(24, 20, 20, 16);
        Controls.Add(_flow);
        // Labels wrap at the MaximumSize set when they were built, so a resize has to push the new
        // width down to them or the text keeps its old wrap.
        Resize += (_, _) => Relayout();
    }

    /// <summary>
    /// Leaves room for the padding and a vertical scrollbar whether or not one is showing; with a
    /// 600px client, 44px of horizontal padding and a 17px scrollbar the width is 539, and it never
    /// drops below 200.
    /// </summary>
    private int TextWidth => Math.Max(200, ClientSize.Width - Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);

    /// <summary>
    /// A MaximumSize height of 0 leaves the height unlimited, so the width cap alone makes long
    /// text wrap; UseMnemonic false keeps any ampersand in request text literal.
    /// </summary>
    private Label WrapLabel(string text, Font font, Color color, int top = 0) => new()
    {
        Text = text,
        Font = font,
        ForeColor = color,
        AutoSize = true,
        MaximumSize = new Size(TextWidth, 0),
        Margin = new Padding(0, top, 0, 0),
        UseMnemonic = false,
        BackColor = Theme.PanelRight,
    };

    private void Relayout()
    {
        foreach (Control c in _flow.Controls)
            if (c is Label lb) lb.MaximumSize = new Size(TextWidth, 0);
        foreach (Control c in _flow.Controls)
            if (c is Card card)
            {
                card.Width = TextWidth;
                // Relies on the inner flow panel that Show adds to each card being the card's
                // first child, and subtracts the card's padding so the answer text wraps inside
                // it.
                foreach (Control inner in card.Controls[0].Controls)
                    if (inner is Label lb) lb.MaximumSize = new Size(TextWidth - card.Padding.Horizontal, 0);
            }
    }

    /// <summary>Shows a request (or a placeholder when null) with its answer card or waiting note.</summary>
    public void Show(ClientInfo? client, AadeRequest? r, Func<string, string> shortDate)
    {
        // Every path out of Show calls ResumeLayout, including the early return for a null
        // request.
        SuspendLayout();
        // Cleared controls keep their window handles until they are disposed.
        var old = _flow.Controls.Cast<Control>().ToList();
        _flow.Controls.Clear();
        // Disposal happens only after Clear, so the panel no longer holds references to the
        // disposed controls.
        old.ForEach(c => c.Dispose());
        if (r == null)
        {
            // With no request only this placeholder is shown, and the client argument is ignored.
            _flow.Controls.Add(WrapLabel("Διάλεξε ένα αίτημα για να δεις το κείμενο και την απάντηση.", Theme.Table, Theme.Muted2));
            ResumeLayout(true);
            return;
        }

        _flow.Controls.Add(WrapLabel($"ΑΙΤ {r.CaseNumber}  ·  {shortDate(r.Submitted)}", Theme.MonoSmall, Theme.Muted2));
        _flow.Controls.Add(WrapLabel(r.Subject, Theme.DetailTitle, Theme.Text, 6));
        // Empty parts are dropped before joining, so a null client and category "X" give just "X",
        // and when both are empty no meta label is added.
        var meta = string.Join(" · ", new[] { client?.Name ?? "", r.Category }.Where(x => x.Length > 0));
        if (meta.Length > 0) _flow.Controls.Add(WrapLabel(meta, Theme.Table, Theme.Muted, 4));
        // The previous status and its change time appear only when PrevStatus is non-empty;
        // ViewKit.When shows a dash when StatusChangedAt is null.
        string statusLine = $"Κατάσταση: {r.Status}"
            + (r.PrevStatus?.Length > 0 ? $"  (πριν: {r.PrevStatus}, αλλαγή {ViewKit.When(r.StatusChangedAt)})" : "")
            + $"  ·  ενημέρωση {shortDate(r.Updated)}";
        _flow.Controls.Add(WrapLabel(statusLine, Theme.Small, Theme.Muted2, 4));

        // The heading and body are added together, so an empty message leaves no orphaned heading.
        if (r.MessageText.Length > 0)
        {
            _flow.Controls.Add(WrapLabel("ΚΕΙΜΕΝΟ ΑΙΤΗΜΑΤΟΣ", Theme.TinyBold, Theme.Muted2, 18));
            _flow.Controls.Add(WrapLabel(r.MessageText, Theme.Table, Theme.Text2, 6));
        }

        // The answer block — the whole point of this view. Green when the AADE has replied, neutral otherwise.
        bool answered = r.AnswerText.Length > 0;
        // The card takes TextWidth now, and Relayout later resets it; AutoSize with GrowAndShrink
        // lets its height follow the inner flow.
        var card = new Card
        {
            Radius = 12,
            Width = TextWidth,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 16, 0, 0),
            BackColor = answered ? Theme.Hex(0xf1faf4) : Theme.Hex(0xf6f7f9),
            BorderColor = answered ? Theme.Hex(0xcbebd5) : Theme.Border,
            Padding = new Padding(16, 12, 16, 14),
        };
        var inner = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            BackColor = card.BackColor,
            Margin = Padding.Empty,
        };
        // Colour and text both switch on the same answered flag used for the card's fill and
        // border.
        inner.Controls.Add(new Label
        {
            Text = answered ? "ΑΠΑΝΤΗΣΗ ΑΑΔΕ" : "ΑΝΑΜΟΝΗ ΑΠΑΝΤΗΣΗΣ",
            Font = Theme.TinyBold,
            ForeColor = answered ? Theme.OkFg : Theme.Muted2,
            AutoSize = true,
            BackColor = card.BackColor,
            UseMnemonic = false,
        });
        // The width cap subtracts the card's 32px of horizontal padding, the same formula Relayout
        // reapplies on resize.
        inner.Controls.Add(new Label
        {
            Text = answered ? r.AnswerText : "Η ΑΑΔΕ δεν έχει απαντήσει ακόμη.",
            Font = Theme.Table,
            ForeColor = Theme.Text2,
            AutoSize = true,
            MaximumSize = new Size(TextWidth - card.Padding.Horizontal, 0),
            Margin = new Padding(0, 6, 0, 0),
            BackColor = card.BackColor,
            UseMnemonic = false,
        });
        card.Controls.Add(inner);
        _flow.Controls.Add(card);
        ResumeLayout(true);
    }
}
