/*
 * Covers monthly report downloads in three ways: the view run for two companies against the server
 * started by Harness.StandIn, the period parsing of YearMonth, and MonthlyReportRunner driven by a
 * scripted IReportBrowser. The view tests click buttons and read private fields through Harness.
 * The runner test calls RunClientAsync directly and checks the sorted month lists and the calls
 * made on the browser.
 */
using System.IO.Compression;
using MyDataDocs.App;
using MyDataDocs.Core;

namespace MyDataDocs.Tests;

public class MonthlyTests
{
    private static readonly YearMonth Jan = new(2025, 1), Feb = new(2025, 2), Mar = new(2025, 3), Apr = new(2025, 4);

    /// <summary>
    /// Joins each list's months with commas and the lists with " | ", so a result reads as its
    /// lists side by side in the order given; an empty list leaves nothing between its bars.
    /// </summary>
    private static string Months(params List<YearMonth>[] lists) => string.Join(" | ", lists.Select(l => string.Join(",", l)));

    /// <summary>
    /// Every run in these tests goes through here: click start, then wait up to 60 seconds for
    /// IsBusy to clear.
    /// </summary>
    private static async Task Start(MonthlyReportsView v)
    {
        Harness.Get<UiButton>(v, "_start").PerformClick();
        await Harness.Until(() => !v.IsBusy, 60);
    }

    [Fact]
    public void APeriodDownloadsForTwoCompaniesSkipsExistingFilesAndZipsThePeriod()
    {
        Harness.Run(async () =>
        {
            Harness.StandIn();
            var s = Harness.Services();
            var root = s.Settings.ReportsFolder = Path.Combine(Harness.Temp(), "reports");
            var clients = RequestsTests.TaxisCompanies();
            // A file already in place for the second company's first month: with _skip checked it
            // is counted as Skipped and not downloaded again.
            var existing = ReportPaths.PdfPath(root, "Δεύτερη ΟΕ", Jan);
            Directory.CreateDirectory(Path.GetDirectoryName(existing));
            File.WriteAllText(existing, "%PDF-1.4 already here");
            // Δοκιμαστική ΑΕ runs last: its last month is answered from the year already read, so its
            // progress line is still on its way when the run ends.
            var (v, host) = RequestsTests.Open(s, Enumerable.Reverse(clients).ToList(), x => new MonthlyReportsView(x));
            Harness.Get<MaskedTextBox>(v, "_from").Text = "01/2025";
            Harness.Get<MaskedTextBox>(v, "_to").Text = "04/2025";
            Harness.Get<CheckBox>(v, "_skip").Checked = true;

            Dialogs.ExpectMessage(DialogResult.No);   // «Να ανοίξει ο φάκελος;»
            await Start(v);
            // The single end question must have been shown, and the host form must accept focus
            // again, before the results are read.
            await Harness.Until(() => Dialogs.Messages.Count == 1 && host.Enabled && host.CanFocus);
            // Five new files: two for the first client and three for the second, whose first month
            // was skipped.
            Assert.Equal("Τέλος — 5 νέα αρχεία για 2 πελάτες", Harness.Get<Control>(v, "_status").Text);
            var last = Harness.Get<Dictionary<Guid, ClientReportResult>>(v, "_last");
            // Results are keyed by client Id, so clients[0] is found here although the reversed
            // list ran it last.
            var demo = last[clients[0].Id];
            Assert.Equal("01/2025,02/2025 | 03/2025 | 04/2025", Months(demo.Downloaded, demo.NoFile, demo.NotAvailable));
            var second = last[clients[1].Id];
            Assert.Equal("02/2025,03/2025,04/2025 | 01/2025", Months(second.Downloaded, second.Skipped));
            Assert.True(PdfDownloader.FileIsPdf(ReportPaths.PdfPath(root, "Δοκιμαστική ΑΕ", Feb)));
            Assert.Equal(Path.Combine(root, "Δοκιμαστική ΑΕ", "2025", "02_2025.pdf"), ReportPaths.PdfPath(root, "Δοκιμαστική ΑΕ", Feb));
            // 2 downloaded, 0 skipped, and 2 not produced: one month with no file plus one not
            // available.
            Assert.Equal("2 κατέβηκαν, 0 υπήρχαν, 2 δεν βγήκαν", demo.Summary());
            var months = Harness.Get<System.Collections.IDictionary>(v, "_months")[clients[0].Id] as Array;
            // One state per month from the start of the period: two downloaded now, two missing,
            // and a fifth entry, past the four months, expected as Out.
            Assert.Equal(new[] { "Now", "Now", "Missing", "Missing", "Out" }, months.Cast<object>().Take(5).Select(x => x.ToString()));

            // Everything is on disk now, so the first client's two files are skipped and no end
            // question is added to the one message.
            await Start(v);   // nothing new: no question at the end
            demo = Harness.Get<Dictionary<Guid, ClientReportResult>>(v, "_last")[clients[0].Id];
            Assert.Equal((0, 2), (demo.Downloaded.Count, demo.Skipped.Count));
            Assert.Single(Dialogs.Messages);

            // A service that does not answer stops the run at its first company, and the status keeps saying so.
            var services = Environment.GetEnvironmentVariable(ServiceRouting.Variable);
            // Port 1 on the loopback address does not answer. The routing is put back in finally
            // so that the zip step and later tests reach the server again. The second company
            // comes first in the reversed list, so its failure is what the status shows.
            Environment.SetEnvironmentVariable(ServiceRouting.Variable, "http://127.0.0.1:1/");
            try { await Start(v); }
            finally { Environment.SetEnvironmentVariable(ServiceRouting.Variable, services); }
            Assert.StartsWith("Δεύτερη ΟΕ: αποτυχία: σύνδεση με ΑΑΔΕ", Harness.Get<Control>(v, "_status").Text);

            var zip = Path.Combine(Harness.Temp(), "period.zip");
            Dialogs.Expect(f => Harness.ChooseFile(f, zip));
            Harness.Get<UiButton>(v, "_zip").PerformClick();
            using (var z = ZipFile.OpenRead(zip))
            {
                Assert.Equal(6, z.Entries.Count);   // 2 + 4 reports of 01–04/2025
                Assert.Contains("Δεύτερη ΟΕ/2025/01_2025.pdf", z.Entries.Select(e => e.FullName));
            }
            Assert.Empty(ReportZip.Collect(root, new[] { "Χωρίς φάκελο" }, Jan, Apr));
            host.Dispose();
        });
    }

    [Fact]
    public void TheBrowserPathShowsTheMissingWebView2RuntimeMessage()
    {
        Harness.Run(async () =>
        {
            var s = Harness.Services();
            s.Settings.ReportsFolder = Harness.Temp();
            var (v, host) = RequestsTests.Open(s, RequestsTests.TaxisCompanies(), x => new MonthlyReportsView(x));
            // The browser path needs an installed browser runtime; the test expects its absence to
            // be reported in one message box.
            Harness.Get<CheckBox>(v, "_showBrowser").Checked = true;
            Dialogs.ExpectMessage();
            await Start(v);
            await Harness.Until(() => Dialogs.Messages.Count == 1);
            Assert.Contains("Λείπει το «Microsoft Edge WebView2 Runtime»", Dialogs.Messages[0]);
            host.Dispose();
        });
    }

    [Fact]
    public void PeriodTextAndRangeRules()
    {
        // Text is MM/yyyy; month 13 and the mask's underscore are refused. FromIndex(Index - 1)
        // steps back into the previous year, and Range includes both ends and is empty when the
        // start is after the end.
        Assert.True(YearMonth.TryParse("02/2025", out var ym));
        Assert.Equal((Feb, "02/2025"), (ym, ym.ToString()));
        Assert.False(YearMonth.TryParse("13/2025", out _));
        Assert.False(YearMonth.TryParse("0_/2025", out _));
        Assert.Equal(new YearMonth(2024, 12), YearMonth.FromIndex(Jan.Index - 1));
        Assert.Equal(new[] { new YearMonth(2024, 12), Jan }, YearMonth.Range(new YearMonth(2024, 12), Jan));
        Assert.Empty(YearMonth.Range(Feb, Jan));
    }

    /// <summary>A report page whose years and months are given; records what was asked of it.</summary>
    private sealed class FakeBrowser : IReportBrowser
    {
        /// <summary>
        /// False makes LoginAsync report a refused login, which the runner test's second run uses.
        /// </summary>
        public bool LoginOk = true;
        public Dictionary<int, bool> Months = new();   // month → has a digital file
        public readonly List<string> Calls = new();
        /// <summary>
        /// Set by SelectMonthAsync and read by HasDigitalFileAsync and DownloadDigitalFileAsync, so
        /// both answer for the month selected last.
        /// </summary>
        private int _month;
        public Task ResetSessionAsync(CancellationToken ct) { Calls.Add("reset"); return Task.CompletedTask; }
        public Task<bool> LoginAsync(string u, string p, CancellationToken ct) { Calls.Add("login"); return Task.FromResult(LoginOk); }
        public Task OpenReportsAsync(CancellationToken ct) { Calls.Add("open"); return Task.CompletedTask; }
        public Task<IReadOnlyList<SelectOption>> GetYearOptionsAsync(CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<SelectOption>>(new[] { new SelectOption("2025", "2025") });
        public Task<IReadOnlyList<SelectOption>> GetMonthOptionsAsync(CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<SelectOption>>(Months.Keys.Select(m => new SelectOption(m.ToString(), "")).ToList());
        public Task SelectYearAsync(SelectOption o, CancellationToken ct) => Task.CompletedTask;
        public Task SelectMonthAsync(SelectOption o, CancellationToken ct) { _month = int.Parse(o.Value); return Task.CompletedTask; }
        /// <summary>
        /// Months[_month] throws for a month that was never keyed, so the runner must ask only
        /// about offered months.
        /// </summary>
        public Task<bool> HasDigitalFileAsync(CancellationToken ct) => Task.FromResult(Months[_month]);
        public Task DownloadDigitalFileAsync(string path, CancellationToken ct)
        {
            // Month 2's download fails, which gives the runner one error to record while the other
            // months go on.
            if (_month == 2) throw new ReportBrowserException("Η λήψη διακόπηκε");
            File.WriteAllText(path, "%PDF-");
            return Task.CompletedTask;
        }
        public Task<PageState> EnsureOnReportsAsync(CancellationToken ct) { Calls.Add("ensure"); return Task.FromResult(PageState.OnPage); }
    }

    [Fact]
    public async Task TheBrowserRunnerSortsMonthsKeepsErrorsAndStopsTheClientOnARefusedLogin()
    {
        var client = RequestsTests.TaxisCompanies()[0];
        var root = Harness.Temp();
        var browser = new FakeBrowser { Months = { [1] = true, [2] = true, [3] = false } };
        var r = await MonthlyReportRunner.RunClientAsync(browser, client, Jan, Apr, root, true, null, CancellationToken.None);
        // Month 1 is downloaded, 3 has no file and 4 is not on the page; month 2 appears only in
        // Errors, prefixed with its month.
        Assert.Equal("01/2025 | 03/2025 | 04/2025", Months(r.Downloaded, r.NoFile, r.NotAvailable));
        Assert.Equal((ReportClientStatus.Available, "02/2025: Η λήψη διακόπηκε"), (r.Status, Assert.Single(r.Errors)));
        // One reset, login and open for the client, then one ensure for each of the three months
        // the page offers.
        Assert.Equal(new[] { "reset", "login", "open", "ensure", "ensure", "ensure" }, browser.Calls);

        var refused = await MonthlyReportRunner.RunClientAsync(new FakeBrowser { LoginOk = false }, client, Jan, Apr, root, true, null, CancellationToken.None);
        // With the login refused, no month ends up in any list.
        Assert.Equal((ReportClientStatus.LoginFailed, 0), (refused.Status, refused.Downloaded.Count + refused.NoFile.Count + refused.NotAvailable.Count));
    }
}
