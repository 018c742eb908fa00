/*
 * Tests the main window's myDATA flow against the server started by Harness.StandIn. It covers the
 * connection test, fetching a preset or custom period into the income and expense grids, the
 * chips, search and sort, and the settings dialog. WithCompany saves one client through the
 * program's store before a MainForm is built, and the small helpers read private fields of the
 * window and its cards. The last test calls DocService and MyDataClient without any window.
 */
using MyDataDocs.App;
using MyDataDocs.Core;

namespace MyDataDocs.Tests;

public class MyDataTests
{
    /// <summary>The data file's first company, kept through the program's own store.</summary>
    internal static AppServices WithCompany(string key = "demo-key-1", string root = null)
    {
        Harness.StandIn();
        var s = Harness.Services(root);
        // Saved before the MainForm is created, so the window finds this client when it loads the
        // list.
        s.Clients.Save(new List<ClientInfo> { new() { Name = "Δοκιμαστική ΑΕ", Afm = "094014201", UserId = "demo", SubscriptionKey = key } });
        s.Settings.UseDevEndpoint = true;
        return s;
    }

    internal static string Kpi(MainForm m, string card) => Harness.Get<string>(Harness.Get<KpiCard>(m, card), "_value");

    internal static decimal[] Footer(MainForm m) => Harness.Get<decimal[]>(Harness.Get<TotalsView>(m, "_totals"), "_values");

    /// <summary>«Άντληση»; it ends without a message box, GSIS codes or not.</summary>
    internal static async Task FetchAsync(MainForm main)
    {
        var fetching = true;
        Harness.Get<UiButton>(main, "_fetchOne").PerformClick();
        // Queued after the click, so this runs only once the messages ahead of it are handled;
        // without it the wait could see _busy still false before the fetch had begun.
        main.BeginInvoke(new Action(() => fetching = false));
        await Harness.Until(() => !fetching && !Harness.Get<bool>(main, "_busy"));
        // No modal form may be left open, so a fetch that ends with a message box fails here.
        Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.Modal);
    }

    internal static List<DocRecord> Rows(MainForm m, string grid) =>
        Harness.Get<DataGridView>(m, grid).Rows.Cast<DataGridViewRow>().Select(r => (DocRecord)r.DataBoundItem).ToList();

    [Fact]
    public void ConnectionTestSaysOkAndWithAWrongKeyShowsTheRefusal()
    {
        // Each case gets its own Harness.Run, so the queued answers and recorded messages are
        // reset between them.
        foreach (var (key, expected) in new[] { ("demo-key-1", "εντάξει"), ("wrong", "απέρριψε") })
            Harness.Run(async () =>
            {
                using var main = new MainForm(WithCompany(key));
                main.Show();
                Dialogs.ExpectMessage();
                Harness.Get<ToolStripMenuItem>(main, "_miTest").PerformClick();
                await Harness.Until(() => Dialogs.Messages.Count == 1);
                Assert.Contains(expected, Dialogs.Messages[0]);
            });
    }

    [Fact]
    public void PreviousMonthFillsBothTabsWithKpisAndFooterWithoutCancelledAndWithCreditsSubtracted()
    {
        Harness.Run(async () =>
        {
            using var main = new MainForm(WithCompany());
            main.Show();
            Harness.Get<UiButton[]>(main, "_periods")[1].PerformClick();
            await FetchAsync(main);

            var income = Rows(main, "_incomeGrid");
            Assert.Equal(new[] { "101", "102", "103", "104" }, income.Select(d => d.Number).OrderBy(x => x));
            Assert.True(income.Single(d => d.Number == "104").IsCancelled);
            Assert.True(income.Single(d => d.Number == "103").IsCredit);
            // Net 1300, VAT 312 and a third value of 100 give the footer total 1300 + 312 − 100 =
            // 1512; the VAT KPI of 216 is income VAT 312 less expense VAT 96.
            Assert.Equal("1.300,00 €", Kpi(main, "_kpiIncome"));
            Assert.Equal("800,00 €", Kpi(main, "_kpiExpense"));
            Assert.Equal("216,00 €", Kpi(main, "_kpiVat"));
            Assert.Equal(new[] { 1300m, 312m, 100m, 1512m }, Footer(main));

            Harness.Get<UiButton>(main, "_tabExpense").PerformClick();
            var expenses = Rows(main, "_expenseGrid");
            Assert.Equal(new[] { "55", "7", "9" }, expenses.Select(d => d.Number).OrderBy(x => x));
            Assert.True(expenses.Single(d => d.Number == "7").SelfTransmitted);
            Assert.Equal(new[] { 800m, 96m, 0m, 896m }, Footer(main));
            // The client has no GSIS codes, so the fetch ends with a hint in the status rather
            // than a dialog.
            Assert.EndsWith("βάλε κωδικούς ΓΓΠΣ στις Ρυθμίσεις", Harness.Get<Control>(main, "_status").Text);

            // Income only for another period: the expenses of the previous one do not stay.
            Harness.Get<UiButton[]>(main, "_periods")[0].PerformClick();
            Harness.Get<UiButton[]>(main, "_sides")[1].PerformClick();
            await FetchAsync(main);
            // The expense grid is emptied, not left holding the previous period's rows.
            Assert.Empty(Rows(main, "_expenseGrid"));
            Assert.Equal("0,00 €", Kpi(main, "_kpiVat"));
        });
    }

    [Fact]
    public void ACustomRangeBringsThatRangeOnlyAndTheChipsSearchAndSortChangeTheRows()
    {
        Harness.Run(async () =>
        {
            using var main = new MainForm(WithCompany());
            main.Show();
            // The range starts on the first day of the month two months back.
            var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            Harness.Get<DateBox>(main, "_from").Value = first.AddMonths(-2);
            Harness.Get<DateBox>(main, "_to").Value = first.AddMonths(-1).AddDays(9);   // up to day 10 of last month
            await FetchAsync(main);
            Assert.Equal(new[] { "101", "102", "90" }, Rows(main, "_incomeGrid").Select(d => d.Number).OrderBy(x => x));

            var chips = Harness.Get<UiButton[]>(main, "_chips");
            chips[2].PerformClick();   // «Χωρίς PDF»: the income all have links; of the expenses only 40 lacks one
            Assert.Empty(Rows(main, "_incomeGrid"));
            var forty = Assert.Single(Rows(main, "_expenseGrid"));
            Assert.Equal("40", forty.Number);
            Assert.Equal("400000000000299", forty.CancelledByMark);   // cancelled in cancelledInvoicesDoc only
            // All rows are shown again before searching for a value that only document 102
            // matches.
            chips[0].PerformClick();
            Harness.Get<TextBox>(main, "_search").Text = "400000000000102";
            Assert.Equal("102", Assert.Single(Rows(main, "_incomeGrid")).Number);
            Harness.Get<TextBox>(main, "_search").Text = "";
            var grid = Harness.Get<DataGridView>(main, "_incomeGrid");
            // Grid_Sort is called by reflection with a header cell (row -1) of the Net column, as
            // a left click would give it; the test expects the order below after that one call.
            Harness.Call(main, "Grid_Sort", grid, new DataGridViewCellMouseEventArgs(grid.Columns["Net"].Index, -1, 0, 0,
                new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
            Assert.Equal(new[] { "102", "90", "101" }, Rows(main, "_incomeGrid").Select(d => d.Number));
        });
    }

    [Fact]
    public void SettingsSaveTheExportFolderAndTheMyDataEnvironment_TheBadgeAndTitleFollow()
    {
        Harness.Run(() =>
        {
            // The same root is read again at the end, so the assertion sees what was written to
            // disk, not the window's copy.
            var root = Harness.Temp();
            using var main = new MainForm(Harness.Services(root));
            main.Show();
            Assert.Equal("MyDataDocs Business", main.Text);
            var folder = Path.Combine(Harness.Temp(), "Εξαγωγή");
            // The settings dialog is modal; the queued answer fills the folder, picks the dev
            // environment and presses the accept button.
            Dialogs.Expect(f =>
            {
                Harness.Type(f, "_folder", folder);
                Harness.Get<RadioButton>(f, "_dev").Checked = true;
                f.AcceptButton.PerformClick();
            });
            Harness.Call(main, "EditSettings");
            Assert.Equal("MyDataDocs Business — ΔΟΚΙΜΑΣΤΙΚΟ myDATA", main.Text);
            Assert.Equal("Δοκιμαστικό", Harness.Get<DotPill>(main, "_envPill").Text);
            var saved = Harness.Services(root).Settings;   // as the next start reads them
            Assert.Equal((folder, true), (saved.ExportFolder, saved.UseDevEndpoint));
        });
    }

    [Fact]
    public async Task EachSideComesFromItsCallAndMergeKeepsTheSideNotFetched()
    {
        var s = WithCompany();
        var c = s.Clients.Load().Single();
        var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
        // The previous month, from its first to its last day, for the one client loaded from the
        // store.
        Task<FetchResult> fetch(FetchSides sides) => DocService.FetchAsync(s.MyData(c), c, first, first.AddMonths(1).AddDays(-1), CancellationToken.None, null, sides);
        var both = await fetch(FetchSides.Both);
        var expenses = await fetch(FetchSides.ExpenseOnly);
        Assert.Equal(new[] { "55", "9" }, expenses.Expenses.Select(d => d.Number).OrderBy(x => x));   // no 14.x of its own
        Assert.Empty(expenses.Income);
        // Merging an income-only fetch into a full one keeps the full fetch's expense list as the
        // same object and takes the four incomes.
        var merged = DocService.Merge(both, await fetch(FetchSides.IncomeOnly), FetchSides.IncomeOnly);
        Assert.Same(both.Expenses, merged.Expenses);
        Assert.Equal(4, merged.Income.Count);
        // A base address with an unknown path: the connection test is expected to fail with a
        // MyDataException naming HTTP 404.
        var missing = new MyDataClient(s.Http, "https://mydataapidev.aade.gr/nothing/", "demo", "demo-key-1", s.Log);
        Assert.Contains("HTTP 404", (await Assert.ThrowsAsync<MyDataException>(() => missing.TestConnectionAsync(CancellationToken.None))).Message);
    }
}
