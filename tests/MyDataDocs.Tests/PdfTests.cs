/*
 * Tests the export side of the main window: PDF download of checked documents into a folder layout
 * by company, month and income or expense, the Excel workbook of the grids, opening the export
 * folder, and file-safe names. Each window test starts from Fetched. Fetched points the export
 * folder and the Explorer log at temp paths, fetches once, and clears the dialog queue. Folder
 * openings are observed only through the log file, which gains one line per opened path.
 */
using ClosedXML.Excel;
using MyDataDocs.App;
using MyDataDocs.Core;

namespace MyDataDocs.Tests;

public class PdfTests
{
    /// <summary>A fetched company with its export folder and the Explorer stand-in's log in a temp folder.</summary>
    private static async Task<(MainForm Main, AppServices S, string Opened)> Fetched()
    {
        var s = MyDataTests.WithCompany();
        s.Settings.ExportFolder = Path.Combine(Harness.Temp(), "export");
        var opened = Path.Combine(Harness.Temp(), "explorer.txt");
        // Set before the window opens any folder, because the tests wait for this file to appear
        // and read the opened path from it.
        Environment.SetEnvironmentVariable("MYDATADOCS_EXPLORER_LOG", opened);
        var main = new MainForm(s);
        main.Show();
        await MyDataTests.FetchAsync(main);
        // Clears what the fetch left in Dialogs, so the message counts and indices asserted later
        // cover only the export actions.
        Dialogs.Reset();
        return (main, s, opened);
    }

    [Fact]
    public void CheckedDocumentsDownloadIntoTheLayoutWithTheirStatesAndStayDownloadedAfterANewFetch()
    {
        Harness.Run(async () =>
        {
            var (main, s, opened) = await Fetched();
            // Checks everything on the income tab, then on the expense tab, so that one download
            // covers both kinds.
            Harness.Get<UiButton>(main, "_checkAll").PerformClick();
            Harness.Get<UiButton>(main, "_tabExpense").PerformClick();
            Harness.Get<UiButton>(main, "_checkAll").PerformClick();
            // The expectations are queued in the order the dialogs appear. Answering Yes to the
            // summary is what makes the window open the company folder that is checked at the end.
            Dialogs.ExpectMessage(DialogResult.OK);            // «Θα κατέβουν τα τσεκαρισμένα…»
            Dialogs.Expect(f => f.DialogResult = DialogResult.OK);   // the export folder
            Dialogs.ExpectMessage(DialogResult.Yes);           // the summary: open the folder
            Harness.Get<UiButton>(main, "_pdf").PerformClick();
            // Waits for the two messages and for _busy to clear, so every document's PdfState is
            // final before it is read.
            await Harness.Until(() => Dialogs.Messages.Count == 2 && !Harness.Get<bool>(main, "_busy"));
            await Harness.Until(() => File.Exists(opened));

            // Joins expense rows with the income list of the single fetch result, keyed by Number.
            // A number found in both would make ToDictionary throw.
            var docs = MyDataTests.Rows(main, "_expenseGrid").Concat(((Dictionary<Guid, FetchResult>)Harness.Get<object>(main, "_results"))
                .Values.Single().Income).ToDictionary(d => d.Number);
            // Five checked documents: three real PDFs, one reply that was not a PDF, and one HTTP
            // 500 failure.
            Assert.Contains("Κατέβηκαν: 3\nΥπήρχαν ήδη: 0\nΌχι PDF (π.χ. ο πάροχος έστειλε σελίδα): 1\nΑπέτυχαν: 1", Dialogs.Messages[1]);
            foreach (var n in new[] { "101", "103", "9" })
            {
                Assert.Equal(PdfState.Downloaded, docs[n].PdfState);
                Assert.True(PdfDownloader.FileIsPdf(docs[n].PdfPath));
            }
            // The month of 101 is also used for 9's expense folder, so both fall in the same month
            // in the test data.
            var month = docs["101"].IssueDate!.Value.ToString("yyyy-MM");
            Assert.Equal(Path.Combine(s.Settings.ExportFolder, "Δοκιμαστική ΑΕ", month, "Έσοδα"), Path.GetDirectoryName(docs["101"].PdfPath));
            Assert.Equal(Path.Combine(s.Settings.ExportFolder, "Δοκιμαστική ΑΕ", month, "Έξοδα"), Path.GetDirectoryName(docs["9"].PdfPath));
            // A reply that is not a PDF is marked NotPdf and leaves no file at the path FileNaming
            // would give it.
            Assert.Equal((PdfState.NotPdf, false), (docs["102"].PdfState, File.Exists(FileNaming.PdfPath(s.Settings.ExportFolder, "Δοκιμαστική ΑΕ", docs["102"]))));
            Assert.Equal(PdfState.Failed, docs["55"].PdfState);
            Assert.Contains("HTTP 500", docs["55"].PdfNote);
            Assert.Equal(Path.Combine(s.Settings.ExportFolder, "Δοκιμαστική ΑΕ"), File.ReadAllText(opened).Trim());

            // After a second fetch, the file already on disk is recognised and the row is marked
            // Exists rather than reset.
            await MyDataTests.FetchAsync(main);
            var again = MyDataTests.Rows(main, "_expenseGrid").Single(d => d.Number == "9");
            Assert.Equal(PdfState.Exists, again.PdfState);
            main.Dispose();
        });
    }

    [Fact]
    public void ExcelHoldsTheGridsRowsAndTotalsAndFolderOpensTheExportFolder()
    {
        Harness.Run(async () =>
        {
            var (main, s, opened) = await Fetched();
            Harness.Get<UiButton>(main, "_excel").PerformClick();
            var r = ((Dictionary<Guid, FetchResult>)Harness.Get<object>(main, "_results")).Values.Single();
            using (var wb = new XLWorkbook(FileNaming.ExcelPath(s.Settings.ExportFolder, "Δοκιμαστική ΑΕ", r.From, r.To)))
            {
                var ws = wb.Worksheet("Έσοδα");
                // Rows 2–5 hold the four income documents in grid order. Column 4 holds a
                // dash-separated value whose second part is the number. Row 6 is the totals row,
                // and its columns 8–11 must match the grid footer.
                Assert.Equal(new[] { "101", "102", "103", "104" }, Enumerable.Range(2, 4).Select(i => ws.Cell(i, 4).GetString().Split('-')[1]));
                Assert.Equal(-200m, ws.Cell(4, 8).GetValue<decimal>());
                Assert.Equal(MyDataTests.Footer(main), Enumerable.Range(8, 4).Select(c => ws.Cell(6, c).GetValue<decimal>()));
            }
            Harness.Get<UiButton>(main, "_openFolder").PerformClick();
            // Waits until the log holds two lines, then checks that the second line is the export
            // folder itself, not a company subfolder.
            await Harness.Until(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 2);
            Assert.Equal(s.Settings.ExportFolder, File.ReadAllLines(opened)[1]);
            main.Dispose();
        });
    }

    [Fact]
    public void NamesAreMadeSafe()
    {
        // Worked example: '/', ':' and '*' each become '_', and the trailing '.' is dropped.
        Assert.Equal("Α_Β_Γ_ ΑΕ", FileNaming.Sanitize("Α/Β:Γ* ΑΕ.", "Πελάτης"));
        // When nothing is left after trimming spaces and unsafe characters, the second argument is
        // returned.
        Assert.Equal("Πελάτης", FileNaming.Sanitize(" ?*. ", "Πελάτης"));
    }
}
