using System.Text.Json.Nodes;
using ClosedXML.Excel;
using MyDataDocs.App;
using MyDataDocs.Core;

namespace MyDataDocs.Tests;

public class DebtsTests
{
    /// <summary>
    /// The first company gets an ΑΜΕ, and the assertions below expect ΚΕΑΟ debts only for it.
    /// </summary>
    private static List<ClientInfo> Companies()
    {
        var c = RequestsTests.TaxisCompanies();
        c[0].Ame = "1234567";
        return c;
    }

    /// <summary>
    /// The fetch runs asynchronously, so this clicks and then polls until the view is no longer
    /// busy.
    /// </summary>
    private static async Task Fetch(DebtsView v)
    {
        Harness.Get<UiButton>(v, "_fetch").PerformClick();
        await Harness.Until(() => !v.IsBusy, 60);
    }

    /// <summary>
    /// Reads the private _value text of the named KpiCard field through reflection.
    /// </summary>
    private static string Kpi(DebtsView v, string card) => Harness.Get<string>(Harness.Get<KpiCard>(v, card), "_value");

    /// <summary>The text of the row's state pill.</summary>
    private static string State(DebtItem d) => (((string, System.Drawing.Color, System.Drawing.Color))typeof(DebtsView)
        .GetMethod("State", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, new object[] { d })).Item1;

    [Fact]
    public void FetchShowsAadeAndKeaoDebtsWithKpisAndPdfsAndMarksADebtAddedLaterAsNew_ThenExcelAndASavedPage()
    {
        Harness.Run(async () =>
        {
            Harness.StandIn();
            var s = Harness.Services();
            var clients = Companies();
            var (v, host) = RequestsTests.Open(s, clients, x => new DebtsView(x));
            Assert.Equal(host.ClientSize, v.Size);   // added as MainForm adds it, it fills its place
            await Fetch(v);
            var demo = v.Data.Clients[clients[0].Id];
            // Three AADE debts, one ΚΕΑΟ debt and no new ones, because the first fetch only sets
            // the baseline.
            Assert.Equal((3, 1, 0), (demo.Last.All.Count(), demo.Keao.Items.Count, v.NewCount()));
            Assert.Equal("2.590,40 €", Kpi(v, "_kOver"));   // 1.250,40 + 320 + 840 (ΚΕΑΟ) + 180
            Assert.Equal("3.200,00 €", Kpi(v, "_kReg"));
            Assert.Equal(2, demo.Last.Regulated.Single().Installments.Count);
            var folder = Path.Combine(s.Paths.DebtsPdfFolder, "Δοκιμαστική ΑΕ");
            var pdfs = Directory.GetFiles(folder);
            // One PDF per source, AADE and ΚΕΑΟ, checked below by content and by the ΚΕΑΟ name.
            Assert.Equal(2, pdfs.Length);
            Assert.All(pdfs, p => Assert.True(PdfDownloader.FileIsPdf(p)));
            Assert.Single(pdfs, p => Path.GetFileName(p).Contains("ΚΕΑΟ"));
            Assert.Equal("Ληξιπρόθεσμη", State(demo.Last.Unregulated[0]));

            await RequestsTests.WithData(d => d["taxisnet"]!["users"]![0]!["debts"]!["free"]!.AsArray().Add(new JsonObject
                { ["title"] = "Πρόστιμο ΚΒΣ", ["amount"] = 250.00, ["due"] = "D+60", ["code"] = "RF10 2020 3030 4040 5050 6060 7" }), () => Fetch(v));
            demo = v.Data.Clients[clients[0].Id];
            // Only the debt that was missing from the previous fetch counts as new.
            Assert.Equal(1, v.NewCount());
            Assert.Equal("Πρόστιμο ΚΒΣ", demo.Last.All.Single(d => d.IsNew).Title);
            Assert.Equal("1", Kpi(v, "_kNew"));

            var xlsx = Path.Combine(Harness.Temp(), "debts.xlsx");
            Dialogs.Expect(f => Harness.ChooseFile(f, xlsx));
            Harness.Get<UiButton>(v, "_excel").PerformClick();
            using (var wb = new XLWorkbook(xlsx))
            {
                var ws = wb.Worksheet("Οφειλές");
                Assert.Equal(7, ws.LastRowUsed().RowNumber());   // header + 4 + 1 + the new one
                Assert.Equal("Πρόστιμο ΚΒΣ", ws.Cell(2, 4).GetString());   // new ones first
                Assert.Equal(250m, ws.Cell(2, 5).GetValue<decimal>());
            }

            // A saved AADE page (.mhtml, as a browser saves it) of the second company replaces its AADE debts.
            var page = Path.Combine(Harness.Temp(), "free.mhtml");
            // A quoted-printable HTML part inside multipart/related makes the parser undo the MIME
            // encoding first. Its ΑΦΜ span carries the second company's ΑΦΜ, which the loader
            // checks.
            var html = new MimeKit.TextPart("html") { ContentTransferEncoding = MimeKit.ContentEncoding.QuotedPrintable,
                Text = "<html><span class=\"afm\">090165560</span><table class=\"debts\"><tr><th>Είδος οφειλής</th><th>Ποσό</th>" +
                "<th>Ημ/νία λήξης</th><th>Ταυτότητα οφειλής</th></tr><tr><td>Φόρος εισοδήματος</td><td>1.000,00</td><td>31/07/2026</td><td>RF00 1</td></tr></table></html>" };
            new MimeKit.MimeMessage { Subject = "Οφειλές", Body = new MimeKit.MultipartRelated { html } }.WriteTo(page);
            // Scoping to the second company makes LoadSaved apply the page to that company alone.
            v.SetScope(clients, clients[1]);
            Dialogs.Expect(f => Harness.ChooseFile(f, page));
            Harness.Call(v, "LoadSaved");
            var second = v.Data.Clients[clients[1].Id].Last;
            // The Greek amount "1.000,00" is read as 1000 and becomes the grand total of that
            // company's debts.
            Assert.Equal(("αποθηκευμένη σελίδα", "Φόρος εισοδήματος", 1000m), (second.Source, second.All.Single().Title, second.GrandTotal));
            host.Dispose();
        });
    }

    [Fact]
    public void TheParserRefusesAnotherAfmAndReadsSettlementsWithTheirInstallments()
    {
        var html = "<span class=\"afm\">094014201</span><div id=\"displayArrangement\"><table class=\"debts\"><tr><th>Ρύθμιση</th><th>Ποσό</th>" +
                   "<th>Ημ/νία λήξης</th><th>Ταυτότητα οφειλής</th></tr><tr><td>Ρύθμιση 12 δόσεων</td><td>2.400,50 €</td><td>01/02/2027</td><td>RF1</td></tr></table>" +
                   "<table class=\"installments\" data-for=\"RF1\"><tr><th>Δόση</th><th>Ποσό</th></tr><tr><td>1</td><td>200,00</td></tr></table>";
        // Here the HTML goes in the second argument and at the refusal check in the first; both
        // places are read.
        var r = AadeDebts.ParseSaved(null, html, "094014201");
        var d = Assert.Single(r.All);
        // A table inside displayArrangement makes the debt regulated, and "2.400,50 €" with its
        // euro sign is read as 2400.50. That amount goes to reg_total, which leaves unreg_total at
        // 0.
        Assert.Equal((true, 2400.50m, "Ρύθμιση 12 δόσεων", 2400.50m, 0m), (d.Regulated, d.Amount, d.Title, r.Get("reg_total"), r.Get("unreg_total")));
        // The installments table joins its debt through data-for matching the debt's code, and
        // each cell is keyed by its column header.
        Assert.Equal("200,00", Assert.Single(d.Installments)["Ποσό"]);
        // The page shows 094014201 but 090165560 is asked for, so the error names the ΑΦΜ that was
        // expected.
        Assert.Contains("090165560", Assert.Throws<InvalidDataException>(() => AadeDebts.ParseSaved(html, null, "090165560")).Message);
        // A page with no debts table is refused as well.
        Assert.Throws<InvalidDataException>(() => AadeDebts.ParseSaved("<html>χωρίς πίνακα</html>", null, "094014201"));
    }

    [Fact]
    public void NewDebtsMoneyDatesAndDueStates()
    {
        DebtItem item(string code, string due = "", decimal amount = 10m) => new() { Source = "ΚΕΑΟ", PaymentCode = code, Due = due, Amount = amount };
        var first = new KeaoResult { Items = { item("1"), item("2") } };
        // With no earlier result, nothing is marked new and the count is 0.
        Assert.Equal(0, KeaoResult.MarkNew(first, null));   // the first fetch is the baseline
        var next = new KeaoResult { Items = { item("1"), item("3") } };
        // Only the payment codes differ, so item "3", which was absent before, is the one marked
        // new, giving a count of 1.
        Assert.Equal(1, KeaoResult.MarkNew(next, first));
        Assert.Equal((false, true), (next.Items[0].IsNew, next.Items[1].IsNew));

        // Greek money format: dot for thousands, comma for decimals, then the euro sign.
        Assert.Equal("1.234,56 €", AadeDebts.Fmt(1234.56m));
        Assert.Equal(new DateTime(2026, 3, 5), Keao.ParseDate("05/03/2026"));
        Assert.Equal(new DateTime(2026, 3, 5), Keao.ParseDate("2026-03-05"));
        Assert.Null(Keao.ParseDate("σύντομα"));

        // The next working day: a Friday gives Monday at +3 days and a Saturday gives Monday at
        // +2. The pill still reads 1 day, so weekend days are not counted.
        var nextWorkday = DateTime.Today.AddDays(DateTime.Today.DayOfWeek switch { DayOfWeek.Friday => 3, DayOfWeek.Saturday => 2, _ => 1 });
        Assert.Equal("Λήγει σε 1 ημ.", State(item("x", nextWorkday.ToString("dd/MM/yyyy"))));
        Assert.Equal("Λήγει σήμερα", State(item("x", DateTime.Today.ToString("dd/MM/yyyy"))));
        // Regulated wins over a due date 30 days away.
        Assert.Equal("Σε ρύθμιση", State(new DebtItem { Regulated = true, Due = DateTime.Today.AddDays(30).ToString("dd/MM/yyyy"), Amount = 5 }));
        Assert.Equal("Ληξιπρόθεσμη", State(item("x", DateTime.Today.AddDays(-1).ToString("dd/MM/yyyy"))));
        // IsNew gives "Νέα" even with no due date or amount.
        Assert.Equal("Νέα", State(new DebtItem { IsNew = true }));
    }
}
