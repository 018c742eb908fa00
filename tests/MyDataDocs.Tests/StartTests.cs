using MyDataDocs.App;
using MyDataDocs.Core;

namespace MyDataDocs.Tests;

public class StartTests
{
    [Fact]
    public void StartsBehindTheLicenceWhichTheServerRefuses_ThenMainWindowShowsMyDataPage()
    {
        Harness.StandIn();
        Harness.Run(async () =>
        {
            var s = Harness.Services();
            var state = await new LicenseClient(s.Http, s.Paths).LoadAsync(CancellationToken.None);
            Assert.False(state.Ok);

            using (var form = new LicenseForm(s.Paths, state, true))
            {
                form.Show();
                var message = Harness.Get<Label>(form, "_message");
                Harness.Type(form, "_holder", "Δοκιμαστική ΑΕ");
                Harness.Type(form, "_email", "info@dokimastiki.example");
                Harness.Get<Button>(form, "_request").PerformClick();
                await Harness.Until(() => message.Text.Contains("αρνήθηκε"), 20, () => message.Text);
                Harness.Type(form, "_key", "AAAA-BBBB-CCCC");
                Harness.Get<Button>(form, "_activate").PerformClick();
                await Harness.Until(() => message.Text.Contains("Το κλειδί δεν αναγνωρίστηκε"), 20, () => message.Text);
                Assert.False(form.Result.Ok);
                Assert.False(File.Exists(s.Paths.LicenseFile));
            }

            using var main = new MainForm(s);
            main.Show();
            var page = Harness.Get<Panel>(main, "_myDataPage");
            Assert.True(page.Visible && page.Parent.Visible);
            Assert.Equal("myDATA", Harness.Get<Label>(main, "_crumbSection").Text);
        });
    }
}
