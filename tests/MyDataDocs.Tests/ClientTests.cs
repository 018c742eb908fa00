/*
 * Drives the company dialog of MainForm over a temporary data folder, first with bad input and
 * then with a valid company, and checks that adding a second company is refused and that the
 * subscription key is not stored in plain text. A second run builds new services on the same
 * folder, which acts as a restart, then renames and deletes the kept company. Each dialog or
 * message answer is queued with Dialogs before the click that opens it.
 */
using MyDataDocs.App;
using MyDataDocs.Core;

namespace MyDataDocs.Tests;

public class ClientTests
{
    /// <summary>
    /// Types the four fields and presses the accept button; the three calls inside one handler need
    /// a refused entry to leave the dialog open for the next try.
    /// </summary>
    private static void Fill(Form f, string name, string afm, string user, string key)
    {
        Harness.Type(f, "_name", name);
        Harness.Type(f, "_afm", afm);
        Harness.Type(f, "_user", user);
        Harness.Type(f, "_key", key);
        f.AcceptButton.PerformClick();
    }

    [Fact]
    public void ACompanyIsCheckedSavedEncryptedKeptAfterRestartEditedAndDeleted()
    {
        var root = Harness.Temp();
        Harness.Run(() =>
        {
            var s = Harness.Services(root);
            using var main = new MainForm(s);
            main.Show();
            Dialogs.Expect(f =>
            {
                Fill(f, "", "094014201", "demo", "key-1");                       // no name
                Fill(f, "Δοκιμαστική ΑΕ", "094014202", "demo", "secret-key-1");  // a wrong check digit: not kept
                Fill(f, "Δοκιμαστική ΑΕ", "094014201", "demo", "secret-key-1");
            });
            Dialogs.ExpectMessage();
            // The two answers go in order to the missing-name message and the check-digit warning;
            // No there turns the wrong ΑΦΜ down, so only the third entry is saved.
            Dialogs.ExpectMessage(DialogResult.No);
            Harness.Get<UiButton>(main, "_add").PerformClick();
            // Business keeps one company: the add button hides, and adding says so.
            Assert.False(Harness.Get<UiButton>(main, "_add").Visible);
            Dialogs.ExpectMessage();
            // AddClient is invoked by reflection because the add button is no longer shown to
            // click.
            Harness.Call(main, "AddClient");
            Assert.Equal(3, Dialogs.Messages.Count);
            Assert.Contains("Συμπλήρωσε επωνυμία", Dialogs.Messages[0]);
            Assert.Contains("Ο ΑΦΜ δεν φαίνεται σωστός", Dialogs.Messages[1]);
            Assert.Contains("είναι για μία εταιρεία", Dialogs.Messages[2]);
        });
        // The raw clients.json must not contain the key text, so the key is saved encrypted yet
        // loads back as plain text after the restart.
        Assert.DoesNotContain("secret-key-1", File.ReadAllText(Path.Combine(root, "clients.json")));

        Harness.Run(() =>
        {
            var s = Harness.Services(root);   // a restart
            var kept = Assert.Single(s.Clients.Load());
            Assert.Equal(("Δοκιμαστική ΑΕ", "094014201", "secret-key-1"), (kept.Name, kept.Afm, kept.SubscriptionKey));
            using var main = new MainForm(s);
            main.Show();
            Dialogs.Expect(f => { Harness.Type(f, "_name", "Νέα Επωνυμία ΑΕ"); f.AcceptButton.PerformClick(); });
            Harness.Get<ToolStripMenuItem>(main, "_miEdit").PerformClick();
            var edited = Assert.Single(s.Clients.Load());
            // The same Id after the rename shows that editing updates the company in place instead
            // of adding a second one.
            Assert.Equal((kept.Id, "Νέα Επωνυμία ΑΕ"), (edited.Id, edited.Name));

            // Yes confirms the delete question.
            Dialogs.ExpectMessage(DialogResult.Yes);
            Harness.Get<ToolStripMenuItem>(main, "_miDelete").PerformClick();
            Assert.Empty(s.Clients.Load());
        });
    }
}
