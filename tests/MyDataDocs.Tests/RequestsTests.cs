using System.Text.Json.Nodes;
using MyDataDocs.App;
using MyDataDocs.Core;

namespace MyDataDocs.Tests;

public class RequestsTests
{
    internal static List<ClientInfo> TaxisCompanies() => new()
    {
        new() { Name = "Δοκιμαστική ΑΕ", Afm = "094014201", TaxisUsername = "demotaxis", TaxisPassword = "taxis-pass-1" },
        new() { Name = "Δεύτερη ΟΕ", Afm = "090165560", TaxisUsername = "secondtaxis", TaxisPassword = "taxis-pass-2" },
    };

    /// <summary>Edits the stand-in's data file and puts it back afterwards.</summary>
    internal static async Task WithData(Action<JsonObject> edit, Func<Task> body)
    {
        // The exact original text is kept so it can be written back unchanged, not re-serialised.
        var original = File.ReadAllText(Harness.DataFile);
        var data = JsonNode.Parse(original)!.AsObject();
        edit(data);
        File.WriteAllText(Harness.DataFile, data.ToJsonString());
        try { await body(); }
        finally { File.WriteAllText(Harness.DataFile, original); }
    }

    /// <summary>The view as MainForm creates it, in a window of its own.</summary>
    internal static (T View, Form Host) Open<T>(AppServices s, List<ClientInfo> clients, Func<AppServices, T> make) where T : Control, ISectionView
    {
        var view = make(s);
        var host = new Form { Size = new System.Drawing.Size(1300, 800) };
        host.Controls.Add(view);
        host.Show();
        view.SetScope(clients, null);
        return (view, host);
    }

    private static async Task Check(RequestsView v)
    {
        Harness.Get<UiButton>(v, "_fetch").PerformClick();
        // Allows a longer wait of 60, since a check logs in to each company in turn.
        await Harness.Until(() => !v.IsBusy, 60);
    }

    [Fact]
    public void FirstCheckIsTheBaselineALaterOneFlagsNewAndChangedMarkSeenClearsAndAllIsKept()
    {
        // The same root is used by both runs, so the second run reads what the first one stored.
        var root = Harness.Temp();
        var companies = TaxisCompanies();
        Harness.Run(async () =>
        {
            Harness.StandIn();
            var s = Harness.Services(root);
            var (v, host) = Open(s, companies, x => new RequestsView(x));
            await Check(v);
            // The first check is only a baseline: three rows, none of them flagged.
            Assert.Equal((0, 3), (v.Flagged(), Harness.Get<DataGridView>(v, "_grid").Rows.Count));
            Assert.NotNull(v.LastRun);

            // The answered request's detail: its answer follows the panel's width, and it is let go when another is shown.
            var detail = Harness.Get<RequestDetail>(v, "_detail");
            var grid = Harness.Get<DataGridView>(v, "_grid");
            var rows = grid.Rows.Cast<DataGridViewRow>().ToList();
            grid.CurrentCell = rows.First(r => ((AadeRequest)r.Tag).IsAnswered).Cells[1];
            var shown = Harness.Get<FlowLayoutPanel>(detail, "_flow").Controls.Cast<Control>().ToList();
            var card = shown.OfType<Card>().Single();
            detail.Width += 100;
            // After widening, the answer label's maximum width follows the first flow control's
            // maximum width minus the card's horizontal padding.
            Assert.Equal(shown[0].MaximumSize.Width - card.Padding.Horizontal, card.Controls[0].Controls[1].MaximumSize.Width);
            grid.CurrentCell = rows.First(r => !((AadeRequest)r.Tag).IsAnswered).Cells[1];
            // Showing another request disposes every control of the previous detail.
            Assert.All(shown, c => Assert.True(c.IsDisposed));

            await WithData(d =>
            {
                // Edits the first user's data: request 101 is completed with an answer, and
                // request 103 is added.
                var reqs = d["taxisnet"]!["users"]![0]!["requests"]!.AsArray();
                reqs[0]!["status"] = "Ολοκληρώθηκε";
                reqs[0]!["answerText"] = "Η διεύθυνση διορθώθηκε.";
                reqs.Add(new JsonObject { ["caseNumber"] = "2026-000103", ["subject"] = "Νέο αίτημα", ["category"] = "Μητρώο",
                    ["status"] = "Υποβλήθηκε", ["submitted"] = "2026-12-01", ["updated"] = "2026-12-01", ["messageText"] = "…", ["answerText"] = "" });
            }, () => Check(v));
            var items = v.Data.Clients.Values.SelectMany(c => c.Items).ToList();
            // 101 is flagged changed and remembers its old status in PrevStatus.
            Assert.Equal(("changed", "Υπό επεξεργασία"), (items.Single(i => i.CaseNumber == "2026-000101").Flag, items.Single(i => i.CaseNumber == "2026-000101").PrevStatus));
            Assert.Equal("new", items.Single(i => i.CaseNumber == "2026-000103").Flag);
            // Two flagged rows: 103 is new, and 101 is both changed and newly answered.
            Assert.Equal((2, 1, 1), (v.Flagged(), v.AnsweredNew(), v.ChangedOnly()));

            grid.SelectAll();
            // Mark-seen acts on the selected rows; with all of them selected, no flag is left.
            Harness.Get<UiButton>(v, "_seen").PerformClick();
            Assert.Equal(0, v.Flagged());
            host.Dispose();
        });
        Harness.Run(() =>
        {
            // New services on the same root: all four requests and their cleared flags were
            // persisted.
            var (v, host) = Open(Harness.Services(root), companies, x => new RequestsView(x));
            Assert.Equal((4, 0), (Harness.Get<DataGridView>(v, "_grid").Rows.Count, v.Flagged()));
            host.Dispose();
        });
    }

    [Fact]
    public void WrongTaxisnetCodesGiveThatCompanysError()
    {
        Harness.Run(async () =>
        {
            Harness.StandIn();
            var clients = TaxisCompanies();
            // Only the second company gets a wrong password, so only its error is expected.
            clients[1].TaxisPassword = "wrong";
            var (v, host) = Open(Harness.Services(), clients, x => new RequestsView(x));
            Dialogs.ExpectMessage();
            await Check(v);
            await Harness.Until(() => Dialogs.Messages.Count == 1);
            Assert.Contains("Δεύτερη ΟΕ: Σφάλμα: Λάθος όνομα χρήστη ή κωδικός TAXISnet.", Dialogs.Messages[0]);
            // The failing company's requests are left out, while the other company's rows are
            // still shown.
            Assert.Equal(2, Harness.Get<DataGridView>(v, "_grid").Rows.Count);
            host.Dispose();
        });
    }

    [Fact]
    public void MergeKeepsAnUnchangedItemsFlagAndDatesAndCountsOnlyNewAnswers()
    {
        var t0 = new DateTime(2026, 1, 1);
        var t1 = t0.AddDays(1);
        AadeRequest r(string no, string status, string answer = "") => new() { CaseNumber = no, Status = status, AnswerText = answer };
        // With no previous list, Merge returns a baseline. No counts are raised, flags are empty
        // and FirstSeen is the check time.
        var (baseline, n0, c0, a0) = AadeRequestsClient.Merge(null, new() { r("1", "Α"), r("2", "Α", "ναι"), r("4", "Α") }, t0);
        Assert.Equal((0, 0, 0), (n0, c0, a0));
        Assert.All(baseline, x => Assert.Equal(("", t0), (x.Flag, x.FirstSeen)));
        // Simulates a flag not yet marked seen, to show that an unchanged item keeps it.
        baseline[0].Flag = "changed";   // still unseen from an earlier check
        var (merged, n, c, a) = AadeRequestsClient.Merge(baseline, new() { r("1", "Α"), r("2", "Β", "ναι"), r("3", "Α"), r("4", "Α", "απάντηση") }, t1);
        // Traced counts: n=1 for «3». c=2 for «2» (its status changed from Α to Β) and «4» (it got
        // an answer). a=1, because only «4»'s answer is new.
        Assert.Equal((1, 2, 1), (n, c, a));   // «2» changed status but its answer is old; «4» got an answer only
        // «1» is unchanged, so it keeps its flag and FirstSeen, and StatusChangedAt stays null.
        Assert.Equal(("changed", (DateTime?)null, t0), (merged[0].Flag, merged[0].StatusChangedAt, merged[0].FirstSeen));
        Assert.Equal(("changed", "Α", (DateTime?)t1), (merged[1].Flag, merged[1].PrevStatus, merged[1].StatusChangedAt));
        Assert.Equal(("new", t1), (merged[2].Flag, merged[2].FirstSeen));
        // A new answer alone flags «4» changed, but it records no previous status and no change
        // time.
        Assert.Equal(("changed", "", (DateTime?)null), (merged[3].Flag, merged[3].PrevStatus, merged[3].StatusChangedAt));
    }
}
