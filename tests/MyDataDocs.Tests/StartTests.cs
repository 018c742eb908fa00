/*
 * Covers start-up with a stored licence key when the licence server cannot be reached. The check
 * of the stored key fails with the connection message. Both request and activate in the licence
 * form fail the same way and leave the stored file untouched. The main window still opens on the
 * myDATA page. A failed renewal from the licence line leaves the services' licence state as it
 * was.
 */
using MyDataDocs.App;
using MyDataDocs.Core;

namespace MyDataDocs.Tests;

public class StartTests
{
    /// <summary>
    /// Matched with StartsWith, since the message may go on after this prefix.
    /// </summary>
    private const string NoConnection = "Δεν έγινε σύνδεση με τον διακομιστή αδειών";

    [Fact]
    public void StoredKeyIsCheckedAtTheLicenceServerItself_ThenMainWindowShowsMyDataPage()
    {
        // MYDATADOCS_SERVICES points at the stand-in; the licence requests must not follow it.
        Harness.StandIn();
        Harness.Run(async () =>
        {
            var s = Harness.Services();
            var stored = "{\"key\": \"AAAA-BBBB-CCCC\"}";
            File.WriteAllText(s.Paths.LicenseFile, stored);
            var state = await new LicenseClient(s.Paths).LoadAsync(CancellationToken.None);
            Assert.False(state.Ok);
            Assert.StartsWith(NoConnection, state.Message);

            using (var form = new LicenseForm(s.Paths, state, true))
            {
                form.Show();
                var message = Harness.Get<Label>(form, "_message");
                var request = Harness.Get<Button>(form, "_request");
                Assert.Equal(state.Message, message.Text);
                Harness.Type(form, "_holder", "Δοκιμαστική ΑΕ");
                Harness.Type(form, "_email", "info@dokimastiki.example");
                request.PerformClick();
                // Waits for the request button to be enabled again, which happens only when the
                // attempt has finished.
                await Harness.Until(() => request.Enabled && message.Text.StartsWith(NoConnection), 40, () => message.Text);
                Harness.Type(form, "_key", "AAAA-BBBB-CCCC");
                Harness.Get<Button>(form, "_activate").PerformClick();
                await Harness.Until(() => request.Enabled && message.Text.StartsWith(NoConnection), 40, () => message.Text);
                Assert.False(form.Result.Ok);
                // A failed activation must not overwrite the stored key file.
                Assert.Equal(stored, File.ReadAllText(s.Paths.LicenseFile));
            }

            // The main window opens even though the licence state is not Ok.
            using var main = new MainForm(s);
            main.Show();
            var page = Harness.Get<Panel>(main, "_myDataPage");
            Assert.True(page.Visible && page.Parent.Visible);
            Assert.Equal("myDATA", Harness.Get<Label>(main, "_crumbSection").Text);

            // The licence line opens the dialog; a renewal that the server does not give keeps the licence state.
            var before = s.License;
            string said = null;
            // Queued before the click that opens the dialog. A timeout is swallowed, so the dialog
            // still closes with Cancel and the assertion below reports what was shown.
            Dialogs.Expect(async f =>
            {
                var message = Harness.Get<Label>(f, "_message");
                Harness.Type(f, "_key", "AAAA-BBBB-CCCC");
                Harness.Get<Button>(f, "_activate").PerformClick();
                try { await Harness.Until(() => message.Text.StartsWith(NoConnection), 40); }
                catch (TimeoutException) { }
                said = message.Text;
                f.DialogResult = DialogResult.Cancel;
            });
            Harness.Call(Harness.Get<Label>(main, "_licenseLine"), "OnClick", EventArgs.Empty);
            Assert.StartsWith(NoConnection, said);
            // Same reference: the failed renewal assigned no new licence object.
            Assert.Same(before, s.License);
        });
    }
}
