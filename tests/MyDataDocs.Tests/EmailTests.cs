using MimeKit;
using MyDataDocs.App;
using MyDataDocs.Core;

namespace MyDataDocs.Tests;

public class EmailTests
{
    private const string Office = "office@logistirio.example";

    /// <summary>The messages the stand-in received since the given count, read back.</summary>
    private static List<(string Envelope, MimeMessage Message)> Received(int skip) =>
        Directory.GetFiles(Harness.MailFolder, "*.eml").OrderBy(f => f).Skip(skip).Select(f =>
        {
            // Each file is read as text for its envelope line and as bytes for MimeKit. The files
            // are taken in name order after the first skip files.
            var text = File.ReadAllText(f);
            using var stream = new MemoryStream(File.ReadAllBytes(f));
            // The envelope is everything before the first newline.
            return (text.Substring(0, text.IndexOf('\n')), MimeMessage.Load(stream));
        }).ToList();

    private static int Count() => Directory.Exists(Harness.MailFolder) ? Directory.GetFiles(Harness.MailFolder, "*.eml").Length : 0;

    /// <summary>
    /// BccMe makes the sender's own address join the recipients, as the envelope check further down
    /// expects.
    /// </summary>
    internal static EmailSettings Account(int port, SmtpSecurity security = SmtpSecurity.Ssl, string password = "mail-pass-1") => new()
    {
        Host = "smtp.logistirio.example", Port = port, Security = security, User = Office, Password = password,
        FromName = "Λογιστικό Γραφείο", FromEmail = Office, BccMe = true, Signature = "Γιάννης Λογιστής",
    };

    [Fact]
    public void TheSettingsTestMailArrivesOverBothTlsKindsAndARefusedLoginIsShownInWords()
    {
        Harness.StandIn();
        // Each case gives a port, a security list index, a password and the expected message. The
        // second case pairs the next port with the other security choice.
        var cases = new[] { (Harness.SmtpPort, 0, "mail-pass-1", "Στάλθηκε στο " + Office), (Harness.SmtpPort + 1, 1, "mail-pass-1", "Στάλθηκε"),
                            (Harness.SmtpPort, 0, "wrong", "δεν δέχτηκε το όνομα χρήστη ή τον κωδικό") };
        foreach (var (port, security, password, expected) in cases)
            Harness.Run(() =>
            {
                var before = Count();
                var s = Harness.Services();
                Dialogs.Expect(f =>
                {
                    Harness.Get<RadioButton>(f, "_other").Checked = true;
                    Harness.Type(f, "_fromEmail", Office);
                    Harness.Type(f, "_host", "smtp.logistirio.example");
                    Harness.Get<ComboBox>(f, "_security").SelectedIndex = security;
                    Harness.Get<NumericUpDown>(f, "_port").Value = port;
                    Harness.Type(f, "_user", Office);
                    Harness.Type(f, "_pass", password);
                    ((Button)GsisTests.Find(f, c => c is Button && c.Text.StartsWith("Δοκιμαστικό"))).PerformClick();
                });
                Form settings = null;
                // The result message is answered OK, and its owner, the settings form, is
                // cancelled, so EditSettings returns false.
                Dialogs.Expect(m => { m.DialogResult = DialogResult.OK; settings = m.Owner; if (settings != null) settings.DialogResult = DialogResult.Cancel; });
                Assert.False(EmailReviewForm.EditSettings(null, s));
                Assert.Contains(expected, Assert.Single(Dialogs.Messages));
                // A refused login must leave no new file behind.
                if (password == "wrong") Assert.Equal(before, Count());
                else Assert.Equal("MyDataDocs Business — δοκιμαστικό email", Received(before).Single().Message.Subject);
            });
    }

    /// <summary>Answers the review form: «Αποστολή», yes, the result, then closes it.</summary>
    private static void SendFromReview(Action<List<OutgoingEmail>> look = null)
    {
        // The form is kept so the final answer can close it after the send.
        Form review = null;
        Dialogs.Expect(f =>
        {
            review = f;
            // The optional look sees the prepared mails before the send is pressed.
            look?.Invoke(Harness.Get<List<OutgoingEmail>>(f, "_mails"));
            Harness.Get<UiButton>(f, "_send").PerformClick();
        });
        Dialogs.ExpectMessage(DialogResult.Yes);
        // Yes confirms the send, and this answers the result message and then closes the review
        // once sending has ended.
        Dialogs.Expect(m => { m.DialogResult = DialogResult.OK; CloseWhenSent(review); });
    }

    /// <summary>The review form refuses to close while its send is still finishing.</summary>
    private static void CloseWhenSent(Form review) => review.BeginInvoke(new Action(async () =>
    {
        // Polls the private _sending flag, because the form will not close until it is false.
        await Harness.Until(() => !Harness.Get<bool>(review, "_sending"));
        review.DialogResult = DialogResult.Cancel;
    }));

    [Fact]
    public void RequestAnswerMonthlyReportAndDebtsMailsArriveWithAttachmentsAndShowAsSentNextTime()
    {
        Harness.Run(async () =>
        {
            Harness.StandIn();
            var s = Harness.Services();
            s.Settings.Email = Account(Harness.SmtpPort);
            s.Settings.ReportsFolder = Harness.Temp();
            var clients = RequestsTests.TaxisCompanies();
            // Every company gets the same client address, which the envelope check below relies
            // on.
            clients.ForEach(c => c.Emails = "pelatis@etaireia.example");
            var before = Count();

            // The answer of a request, from «Αιτήματα ΑΑΔΕ».
            var (requests, host) = RequestsTests.Open(s, clients, x => new RequestsView(x));
            Harness.Get<UiButton>(requests, "_fetch").PerformClick();
            await Harness.Until(() => !requests.IsBusy, 60);
            var grid = Harness.Get<DataGridView>(requests, "_grid");
            // Selects the first answered request.
            grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(r => ((AadeRequest)r.Tag).IsAnswered).Cells[1];
            SendFromReview();
            Harness.Get<UiButton>(requests, "_email").PerformClick();
            var answer = Received(before).Single();
            // The client comes first in the envelope, then the sender as the blind copy.
            Assert.Equal("pelatis@etaireia.example, " + Office, answer.Envelope.Substring("X-Envelope-To: ".Length).Trim());   // Bcc to the sender
            Assert.Contains("Η βεβαίωση εκδόθηκε και βρίσκεται στη θυρίδα σας.", answer.Message.TextBody);
            Assert.EndsWith("Γιάννης Λογιστής", answer.Message.TextBody.Trim());
            // A second review is opened only to read its mails and is cancelled without sending.
            List<OutgoingEmail> again = null;
            Dialogs.Expect(f => { again = Harness.Get<List<OutgoingEmail>>(f, "_mails"); f.DialogResult = DialogResult.Cancel; });
            Harness.Get<UiButton>(requests, "_email").PerformClick();
            // The already-sent answer comes back unticked and its kind is marked as sent.
            Assert.Equal((false, "Απάντηση ΑΑΔΕ (έχει σταλεί)"), (again.Single().Selected, again.Single().Kind));
            host.Dispose();

            // The «Έως» month's report, from «Μηνιαία Ενημέρωση».
            var (monthly, mhost) = RequestsTests.Open(s, clients.Take(1).ToList(), x => new MonthlyReportsView(x));
            // Only the «Έως» month, 02/2025, is mailed, as the subject and the attachment name
            // show.
            Harness.Get<MaskedTextBox>(monthly, "_from").Text = "01/2025";
            Harness.Get<MaskedTextBox>(monthly, "_to").Text = "02/2025";
            Dialogs.ExpectMessage(DialogResult.No);
            var shown = Dialogs.Messages.Count;
            Harness.Get<UiButton>(monthly, "_start").PerformClick();
            // Waits until the run is over, its one extra message has been shown and no modal form
            // is holding the host.
            await Harness.Until(() => !monthly.IsBusy && Dialogs.Messages.Count == shown + 1 && mhost.CanFocus, 60);
            SendFromReview();
            Harness.Get<UiButton>(monthly, "_email").PerformClick();
            // Skipping one file leaves out the request answer sent earlier.
            var report = Received(before + 1).Single().Message;
            Assert.Equal("Δοκιμαστική ΑΕ — Μηνιαία Ενημέρωση 02/2025", report.Subject);
            Assert.Equal("02_2025.pdf", report.Attachments.Single().ContentDisposition.FileName);
            mhost.Dispose();

            // The debts mail of the draft panel, with a PDF per source; another company's row chosen
            // while it is sent does not take its place in the status or the sent log.
            clients[0].Ame = "1234567";
            clients[1].Emails = "deuteri@etaireia.example";
            // The ΑΜΕ brings in the ΚΕΑΟ debts, so the mail carries two PDFs, one per source.
            var (debts, dhost) = RequestsTests.Open(s, clients, x => new DebtsView(x));
            Harness.Get<UiButton>(debts, "_fetch").PerformClick();
            await Harness.Until(() => !debts.IsBusy, 60);
            var dgrid = Harness.Get<DataGridView>(debts, "_grid");
            dgrid.CurrentCell = dgrid.Rows[0].Cells[0];
            var attach = Harness.Get<Control>(debts, "_attach");
            // The draft's attachment list spans the panel width and has a height, so it is shown.
            Assert.True(attach.Width == attach.Parent.DisplayRectangle.Width && attach.Height > 0);   // the draft lists its PDFs
            Dialogs.ExpectMessage(DialogResult.Yes);
            Harness.Get<UiButton>(debts, "_send").PerformClick();
            // Another company's debt row is chosen while the send runs; the status and the log
            // must still name the first company.
            dgrid.CurrentCell = dgrid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["title"].Value == "Τέλη κυκλοφορίας 2025").Cells[0];
            var status = Harness.Get<Control>(debts, "_status");
            await Harness.Until(() => status.Text.StartsWith("✓"));
            Assert.Equal("✓ Στάλθηκε στο pelatis@etaireia.example", status.Text);
            // The sent log must hold nothing for the second company.
            Assert.False(new JsonDataStore<SentLog>(s.Paths.SentLogFile).Load().Clients.ContainsKey(clients[1].Id));
            var mail = Received(before + 2).Single().Message;
            Assert.Equal(2, mail.Attachments.Count());
            Assert.Contains("Τ.Ο. 9001234567", mail.TextBody);
            dhost.Dispose();
        });
    }

    [Fact]
    public void AMailGivenItsAddressAndSentAfterTheFirstSendCountsWithIt()
    {
        Harness.Run(() =>
        {
            Harness.StandIn();
            var s = Harness.Services();
            s.Settings.Email = Account(Harness.SmtpPort);
            // Two mails are composed, one with an address and one with an empty address.
            var mails = new[] { "pelatis@etaireia.example", "" }.Select(to => EmailComposer.RequestAnswer(s.Settings,
                new ClientInfo { Name = "Πελάτης " + to, Emails = to }, new AadeRequest { CaseNumber = "7", Subject = "Βεβαίωση", AnswerText = "Εγκρίθηκε" })).ToList();
            Form review = null;
            Dialogs.Expect(f => { review = f; Harness.Get<UiButton>(f, "_send").PerformClick(); });
            Dialogs.ExpectMessage(DialogResult.Yes);
            Dialogs.Expect(m =>
            {
                m.DialogResult = DialogResult.OK;
                // After the first send ends, the second row gets an address, is stored and ticked,
                // and is sent in a second round.
                review.BeginInvoke(new Action(async () =>
                {
                    await Harness.Until(() => !Harness.Get<bool>(review, "_sending"));
                    var grid = Harness.Get<DataGridView>(review, "_grid");
                    grid.CurrentCell = grid.Rows[1].Cells[1];
                    Harness.Type(review, "_to", "deuteri@etaireia.example");
                    Harness.Call(review, "Store");   // as leaving the address box does
                    grid.Rows[1].Cells[0].Value = true;
                    Harness.Get<UiButton>(review, "_send").PerformClick();
                }));
            });
            Dialogs.ExpectMessage(DialogResult.Yes);
            Dialogs.Expect(m => { m.DialogResult = DialogResult.OK; CloseWhenSent(review); });
            // Show returns 2, so the later send counts together with the first one.
            Assert.Equal(2, EmailReviewForm.Show(null, s, mails));
        });
    }

    [Fact]
    public void ComposedMailsFillTheirTemplateFieldsAndLogKeysAndApplyRerendersFromTheSameValues()
    {
        // An empty signature makes the body end with the sender's name.
        var s = new AppSettings { Email = { FromName = "Γραφείο", Signature = "" } };
        var c = new ClientInfo { Name = "Πελάτης ΑΕ", Afm = "094014201", Emails = "a@x.example, b@y.example" };
        var mail = EmailComposer.RequestAnswer(s, c, new AadeRequest { CaseNumber = "7", Subject = "Βεβαίωση", AnswerText = "Εγκρίθηκε" });
        // The comma-separated addresses are split and trimmed into the To list.
        Assert.Equal(new[] { "a@x.example", "b@y.example" }, mail.To);
        // The log key is "request:" followed by the case number.
        Assert.Equal(("Πελάτης ΑΕ — απάντηση ΑΑΔΕ: Βεβαίωση (ΑΙΤ 7)", "request:7"), (mail.Subject, mail.LogKeys.Single()));
        Assert.EndsWith("Γραφείο", mail.Body);   // no signature: the sender's name
        // Apply fills {ΑΦΜ}, {Αίτημα} and {Απάντηση} from the values kept when the mail was
        // composed. {Αίτημα} becomes "Βεβαίωση (ΑΙΤ 7)".
        mail.Apply(new EmailTemplate { Id = "x", Subject = "{ΑΦΜ} {Αίτημα}", Body = "{Απάντηση}" });
        Assert.Equal(("094014201 Βεβαίωση (ΑΙΤ 7)", "Εγκρίθηκε", "x"), (mail.Subject, mail.Body, mail.TemplateId));

        var log = new SentLog();
        var item = new DebtItem { Source = "ΑΑΔΕ", Title = "ΦΠΑ", Amount = 10, PaymentCode = "RF 1", IsNew = true };
        var debts = EmailComposer.Debts(s, c, new DebtsResult { Unregulated = { item } }, null, new() { "a.pdf" }, true, log);
        // The debt key is "debt:", the source and the code with its spaces removed, so "RF 1"
        // becomes "RF1".
        Assert.Equal(("debt:ΑΑΔΕ:RF1", "a.pdf"), (debts.LogKeys.Single(), debts.Attachments.Single()));
        log.Add(debts);
        // Once the debt is in the log, composing again gives null because nothing is left to send.
        Assert.Null(EmailComposer.Debts(s, c, new DebtsResult { Unregulated = { item } }, null, new(), true, log));   // already sent
        // The period value takes the MM/yyyy form.
        Assert.Equal("01/2025", EmailComposer.Monthly(s, c, new YearMonth(2025, 1), "r.pdf").Values["{Περίοδος}"]);
    }
}
