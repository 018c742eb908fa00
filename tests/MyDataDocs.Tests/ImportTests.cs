/*
 * Drives the client import wizard against the server started by Harness.StandIn, and checks
 * ClientImport's rules without any window. The first test saves the wizard's template, fills five
 * rows that each hit one case, and reopens the file. It then waits for the wizard's background
 * check, turns updates on, imports, and reads the saved list back through the program's store.
 * Dialogs are answered from the queue in the order they open, so each Expect comes before the
 * click that opens its dialog.
 */
using ClosedXML.Excel;
using MyDataDocs.App;
using MyDataDocs.Core;

namespace MyDataDocs.Tests;

public class ImportTests
{
    /// <summary>The wizard with MainForm.ImportClients' callback: apply to clones, save, then keep them.</summary>
    private static ImportWizard Wizard(AppServices s, List<ClientInfo> clients) => new(s, clients.ToList(), rows =>
    {
        // Apply works on clones, so the caller's ClientInfo objects stay as they were; the import
        // reaches the test only through s.Clients.Save, which is why the assertions read it back
        // with Load.
        var draft = clients.Select(c => c.Clone()).ToList();
        ClientImport.Apply(rows, draft);
        s.Clients.Save(draft);
        return true;
    });

    [Fact]
    public void TheTemplateFilledWithFiveRowsIsCheckedAgainstMyDataAndImportedIntoTheSavedList()
    {
        Harness.Run(async () =>
        {
            Harness.StandIn();
            var s = Harness.Services();
            s.Settings.UseDevEndpoint = true;
            // Its ΑΦΜ is repeated by the third sheet row, which therefore matches this client:
            // Skip while updates are off, Update once they are on.
            var existing = new ClientInfo { Name = "Παλιά Επωνυμία", Afm = "094014201", UserId = "demo", SubscriptionKey = "demo-key-1" };
            var clients = new List<ClientInfo> { existing };
            s.Clients.Save(clients);
            var wizard = Wizard(s, clients);
            wizard.Show();

            var path = Path.Combine(Harness.Temp(), "pelates.xlsx");
            // Two dialogs in order: the save dialog takes the path, then the follow-up question is
            // answered No.
            Dialogs.Expect(f => Harness.ChooseFile(f, path));
            Dialogs.ExpectMessage(DialogResult.No);   // open it in Excel?
            ((UiButton)GsisTests.Find(wizard, c => c is UiButton && c.Text == "⬇  Κατέβασμα template…")).PerformClick();
            using (var wb = new XLWorkbook(path))
            {
                var ws = wb.Worksheet(1);
                Assert.Equal("ΑΦΜ|Επωνυμία|myDATA χρήστης|myDATA κλειδί|TAXISnet χρήστης|TAXISnet κωδικός|Email",
                    string.Join("|", ws.Row(1).CellsUsed().Select(c => c.GetString())));
                // Writes values from column 1 on; cells past the given values stay empty, which
                // the update row and the TAXISnet-only row rely on.
                void row(int n, params string[] v) { for (var i = 0; i < v.Length; i++) ws.Cell(n, i + 1).Value = v[i]; }
                row(2, "090165560", "Δεύτερη ΟΕ", "second", "second-key-2", "", "", "info@deuteri.example");
                row(3, "094014201", "Νέα Επωνυμία ΑΕ");   // an update of the name only
                row(4, "123456789", "Λάθος ΑΦΜ ΕΠΕ", "x", "y");
                row(5, "094014213", "Λάθος Κλειδί ΙΚΕ", "demo", "wrong");
                row(6, "094014237", "Μόνο Taxis ΙΚΕ", "", "", "tritaxis", "taxis-pass-3");
                wb.Save();
            }

            Dialogs.Expect(f => Harness.ChooseFile(f, path));
            Harness.Get<UiButton>(wizard, "_open").PerformClick();
            var rows = () => Harness.Get<List<ImportRow>>(wizard, "_rows");
            // Five rows means the sheet was read; _checkCts back at null is taken as the end of
            // the background check, so the myDATA results asserted below are final. r[0] to r[4]
            // are sheet rows 2 to 6.
            await Harness.Until(() => rows().Count == 5 && Harness.Get<CancellationTokenSource>(wizard, "_checkCts") == null, 60);
            var r = rows();
            Assert.Equal((ImportAction.New, MyDataCheck.Ok, true), (r[0].Action, r[0].MyDataCheck, r[0].WillImport));
            Assert.Equal((ImportAction.Skip, false), (r[1].Action, r[1].WillImport));
            Assert.Equal((ImportStatus.Error, "Λάθος ΑΦΜ"), (r[2].Status, r[2].StatusText));
            Assert.Equal((MyDataCheck.NotOk, ImportStatus.Error), (r[3].MyDataCheck, r[3].Status));
            Assert.Equal((ImportStatus.Ok, "χωρίς myDATA"), (r[4].Status, r[4].StatusText));

            // Ticking update starts the check again, hence the second wait; r still holds the same
            // ImportRow objects, so r[1] shows the new action.
            Harness.Get<CheckBox>(wizard, "_update").Checked = true;
            await Harness.Until(() => Harness.Get<CancellationTokenSource>(wizard, "_checkCts") == null, 60);
            Assert.Equal((ImportAction.Update, true), (r[1].Action, r[1].WillImport));

            // First the confirmation, answered Yes, then the result message, so the confirmation
            // ends up second to last in Messages.
            Dialogs.ExpectMessage(DialogResult.Yes);
            Dialogs.ExpectMessage();
            Harness.Get<UiButton>(wizard, "_import").PerformClick();
            Assert.DoesNotContain("δεν ελέγχθηκαν", Dialogs.Messages[Dialogs.Messages.Count - 2]);
            // The two new clients are sheet rows 2 and 6 and the one update is row 3; rows 4 and 5
            // carry errors and are left out.
            Assert.Contains("Έγινε: 2 νέοι, 1 ενημερώσεις.", Dialogs.Messages.Last());
            var saved = s.Clients.Load();
            // The existing client plus the two new ones, which follow it in sheet order.
            Assert.Equal(3, saved.Count);
            // The update keeps the existing Id and key, because row 3 filled only ΑΦΜ and name.
            Assert.Equal((existing.Id, "Νέα Επωνυμία ΑΕ", "demo-key-1"), (saved[0].Id, saved[0].Name, saved[0].SubscriptionKey));
            Assert.Equal(("Μόνο Taxis ΙΚΕ", "taxis-pass-3", false), (saved[2].Name, saved[2].TaxisPassword, saved[2].HasMyData));
            Assert.Equal(("Δεύτερη ΟΕ", "second-key-2", "info@deuteri.example"), (saved[1].Name, saved[1].SubscriptionKey, saved[1].Emails));
            Assert.False(File.Exists(path) && Harness.Get<CheckBox>(wizard, "_deleteFile").Checked);
        });
    }

    [Fact]
    public void ValidateFindsHalfPairsDuplicatesAndBadCodes_AndAWrongFileIsRefusedInGreek()
    {
        // The defaults give every row a full myDATA pair and no TAXISnet codes, so each row below
        // breaks one rule only.
        ImportRow row(int n, string afm, string user = "u", string key = "k", string taxis = "", string pass = "", string mail = "") =>
            new() { RowNumber = n, Afm = afm, Name = "Α", UserId = user, SubscriptionKey = key, TaxisUsername = taxis, TaxisPassword = pass, Email = mail };
        // A half myDATA pair, a half TAXISnet pair, one bad address next to a good one, and a
        // repeat of the previous row's ΑΦΜ.
        var rows = new List<ImportRow>
        {
            row(2, "094014225", key: ""), row(3, "094014237", taxis: "t"), row(4, "094014249", mail: "ok@x.example, όχι-email"),
            row(5, "094014249"),
        };
        ClientImport.Validate(rows, new List<ClientInfo>(), false);
        Assert.Equal("Μισοί κωδικοί myDATA", rows[0].StatusText);
        Assert.Equal("Μισοί κωδικοί TAXISnet", rows[1].StatusText);
        Assert.Equal((ImportStatus.Warning, true), (rows[2].Status, rows[2].WillImport));
        Assert.Contains("όχι-email", rows[2].StatusText);
        Assert.Equal("Ο ΑΦΜ υπάρχει ήδη στη γραμμή 4", rows[3].StatusText);
        // Of the first two rows only the second has a non-empty secret, its key k; the empty key
        // and empty password add nothing.
        Assert.Equal(new[] { "k" }, ClientImport.Secrets(rows.Take(2)));

        var notExcel = Path.Combine(Harness.Temp(), "clients.xlsx");
        File.WriteAllText(notExcel, "ΑΦΜ;Επωνυμία");
        // A text file with an .xlsx name is refused with an InvalidDataException whose message is
        // in Greek.
        Assert.Contains("δεν είναι βιβλίο Excel", Assert.Throws<InvalidDataException>(() => ClientImport.Read(notExcel, false)).Message);
    }
}
