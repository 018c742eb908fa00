/*
 * Tests GSIS name lookups. After a myDATA fetch with GSIS codes set, counterparts get registered
 * names. The settings test button reports good codes, wrong codes and an unknown ΑΦΜ, and the GSIS
 * password is saved encrypted and read back. AfmNameResolver asks once per distinct valid ΑΦΜ and
 * stops at the first refusal. Counting records each request body before passing the request on, so
 * the tests can count the calls.
 */
using MyDataDocs.App;
using MyDataDocs.Core;

namespace MyDataDocs.Tests;

public class GsisTests
{
    [Fact]
    public void AfterAFetchCounterpartsGetTheirRegisteredNamesWhenGsisCodesAreSet()
    {
        Harness.Run(async () =>
        {
            var s = MyDataTests.WithCompany();
            s.Settings.GsisUsername = "GSISUSER1";
            s.Settings.GsisPassword = "gsis-pass-1";
            using var main = new MainForm(s);
            main.Show();
            await MyDataTests.FetchAsync(main);
            var income = MyDataTests.Rows(main, "_incomeGrid");
            Assert.Equal("ΠΡΟΜΗΘΕΥΤΙΚΗ ΔΟΚΙΜΑΣΤΙΚΗ ΑΕ", income.Single(d => d.Number == "101").CounterpartName);
            Assert.Equal("ΔΕΥΤΕΡΗ ΕΤΑΙΡΕΙΑ ΟΕ", income.Single(d => d.Number == "102").CounterpartName);
            Assert.Empty(Dialogs.Messages);
        });
    }

    /// <summary>
    /// Depth-first search that checks the root before its children and returns the first match, or
    /// null.
    /// </summary>
    internal static Control Find(Control root, Func<Control, bool> match) =>
        match(root) ? root : root.Controls.Cast<Control>().Select(c => Find(c, match)).FirstOrDefault(c => c != null);

    [Fact]
    public void SettingsTestAnswersForGoodCodesWrongCodesAndAnUnknownAfm_AndSavedCodesComeBackEncrypted()
    {
        // Each case gives an ΑΦΜ, a password and the expected text; the literal \n is turned into
        // a real newline before the comparison.
        var cases = new[]
        {
            ("094014201", "gsis-pass-1", "Οι κωδικοί δουλεύουν ✓\\n094014201: ΔΟΚΙΜΑΣΤΙΚΗ ΑΝΩΝΥΜΗ ΕΤΑΙΡΕΙΑ"),
            ("094014201", "wrong", "Αποτυχία: Λάθος όνομα χρήστη ή κωδικός ΓΓΠΣ"),
            ("094014213", "gsis-pass-1", "δεν βρέθηκε"),
        };
        foreach (var (afm, password, expected) in cases)
            Harness.Run(async () =>
            {
                Harness.StandIn();
                var s = Harness.Services();
                s.Clients.Save(new List<ClientInfo> { new() { Name = "Εταιρεία", Afm = afm, UserId = "demo", SubscriptionKey = "demo-key-1" } });
                using var main = new MainForm(s);
                main.Show();
                Form settings = null;
                Dialogs.Expect(f =>
                {
                    settings = f;
                    Harness.Type(f, "_gUser", "GSISUSER1");
                    Harness.Type(f, "_gPass", password);
                    ((Button)Find(f, c => c is Button && c.Text == "Δοκιμή")).PerformClick();
                });
                // The test result is answered OK, and the settings form is then accepted to close
                // it.
                Dialogs.Expect(m => { m.DialogResult = DialogResult.OK; settings.AcceptButton.PerformClick(); });
                Harness.Call(main, "EditSettings");
                Assert.Contains(expected.Replace("\\n", "\n"), Assert.Single(Dialogs.Messages));
                await Task.Yield();
            });

        var root = Harness.Temp();
        var first = Harness.Services(root);
        first.Settings.GsisUsername = "GSISUSER1";
        first.Settings.GsisPassword = "gsis-pass-1";
        first.SettingsStore.Save(first.Settings);
        // The raw settings.json must not hold the password, yet services built on the same folder
        // read it back as plain text.
        Assert.DoesNotContain("gsis-pass-1", File.ReadAllText(Path.Combine(root, "settings.json")));
        Assert.Equal("gsis-pass-1", Harness.Services(root).Settings.GsisPassword);
    }

    /// <summary>Counts the calls that reach the stand-in.</summary>
    private sealed class Counting : DelegatingHandler
    {
        public readonly List<string> Bodies = new();
        public Counting() : base(ServiceRouting.Wrap(new HttpClientHandler())) { }
        /// <summary>
        /// Reads the body before forwarding, under a lock because lookups may run in parallel.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            var body = await r.Content.ReadAsStringAsync();
            lock (Bodies) Bodies.Add(body);
            return await base.SendAsync(r, ct);
        }
    }

    [Fact]
    public async Task ResolverAsksOncePerValidAfmSkipsInvalidOnesAndWarnsWhenRefused()
    {
        Harness.StandIn();
        // One ΑΦΜ appears twice, and 123456789 is the one that must not be asked about.
        var docs = new[] { "094014225", "094014225", "123456789", "094014237" }
            .Select(a => new DocRecord { CounterpartAfm = a }).ToList();
        var wrong = new Counting();
        var refused = new AfmNameResolver(new GsisClient(new HttpClient(wrong), "GSISUSER1", "wrong"));
        await refused.ResolveAsync(docs, null, CancellationToken.None);
        Assert.Contains("Λάθος όνομα χρήστη ή κωδικός ΓΓΠΣ", refused.LastWarning);
        // Only one request is made: the first refusal stops the rest.
        Assert.Single(wrong.Bodies);   // the refusal ends the lookups

        var good = new Counting();
        var resolver = new AfmNameResolver(new GsisClient(new HttpClient(good), "GSISUSER1", "gsis-pass-1"));
        await resolver.ResolveAsync(docs, null, CancellationToken.None);
        Assert.Null(resolver.LastWarning);
        // Two requests: the repeated ΑΦΜ is asked once and the invalid one is skipped.
        Assert.Equal(2, good.Bodies.Count);
        Assert.DoesNotContain(good.Bodies, b => b.Contains("123456789"));
        // Neither valid ΑΦΜ is in the registry, so no name is set.
        Assert.All(docs, d => Assert.Null(d.CounterpartName));   // neither valid ΑΦΜ is in the registry
    }
}
