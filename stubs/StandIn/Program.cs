// Stand-in server for the program's outside services, on loopback only. The program reaches it
// through MYDATADOCS_SERVICES=http://127.0.0.1:PORT/: a request for https://HOST/PATH arrives here
// as /HOST/PATH, and the first path segment picks the service. Every answer is worked out from
// data.json (or the file given with --data), read again on each request so that edits show at once.
//
//   dotnet StandIn.dll [--port 8790] [--data data.json] [--mail folder] [--smtp-tls P] [--smtp-starttls P] [--stdin watch]
//
// With "--stdin watch" it ends when its standard input closes, so a process that starts it with a
// pipe (the tests) takes it along when that process ends, however it ends.
//
// SMTP (SmtpServer package): implicit TLS on PORT+1 and STARTTLS on PORT+2 (or the ports given; the
// program connects to this machine on the port of its e-mail settings), both requiring a login
// from data.json "smtp" users; every message is written as a .eml file to the mail folder (default
// "mail" beside the data file). The TLS certificate is the one stubs/smtp-cert.sh makes and trusts on
// this machine ($MYDATADOCS_STANDIN_CERT, default ~/.mydatadocs-standin/smtp.pfx); without it the
// SMTP part does not start.
//
// Services:
//   mydatapi.aade.gr/myDATA/, mydataapidev.aade.gr/
//                        myDATA RequestDocs / RequestTransmittedDocs from
//                        data.json "mydata": the two headers must match a company (401 otherwise);
//                        RequestDocs gives the invoices whose counterpart is the company,
//                        RequestTransmittedDocs those it issued; dateFrom/dateTo filter the issue
//                        date; pageSize invoices a page, continued with nextPartitionKey/nextRowKey.
//                        A date "M-1/05" is day 5 of the previous month (relative to today). An
//                        invoice's "cancelledByMark" shows in it and in cancelledInvoicesDoc, a
//                        "cancellationMark" in cancelledInvoicesDoc only.
//   www1.gsis.gr/wsaade/RgWsPublic2/RgWsPublic2
//                        GSIS RgWsPublic2 rgWsPublic2AfmMethod (SOAP 1.2) from
//                        data.json "gsis": users (user name, password) and registry (ΑΦΜ → name).
//   einvoice.provider.example
//                        the providers' PDF links of the invoices in data.json ("url"): /pdf/…
//                        answers a PDF of that invoice, /html/… an HTML viewer page, /broken/… an
//                        HTTP 500; a link that no invoice has is 404.
//   www1.aade.gr/taxisnet/
//                        TAXISnet, from data.json "taxisnet": users with password, ΑΦΜ and data.
//                        POST login (form username, password): 302 to home with a session
//                        cookie, 401 for wrong codes. Behind it (401 without the cookie):
//                        GET requests/user?afm=… selects the ΑΦΜ (403 when it is not the user's);
//                        GET requests/list gives the user's requests as JSON (caseNumber,
//                        subject, category, status, submitted, updated, messageText, answerText).
//                        GET reports/months?year=Y: [{"month": M, "file": true|false}] for the
//                        months offered ("reports": {"Y": {"M": file}}); a month not listed is not
//                        offered. GET reports/pdf?year=Y&month=M: that month's PDF (404 without file).
//                        GET debts/free?afm=… and debts/settled?afm=…: the AADE debt pages as HTML
//                        ("debts"): <span class="afm">, a <table class="debts"> with a header row
//                        (Είδος οφειλής or Ρύθμιση, [Ρυθμιζόμενο Ποσό Βασικής], Ποσό, Ημ/νία λήξης,
//                        Ταυτότητα οφειλής); the settlements page carries id="displayArrangement" and
//                        a <table class="installments" data-for="code"> per settlement.
//   www.e-efka.gov.gr/keao/debts?amka=…|ame=…
//                        KEAO debts as JSON ({"agencies": [...], "items": [{agency, title, amount,
//                        due, paymentCode, regulated, installments}]}) from the user's "keao",
//                        behind the same TAXISnet session; 404 for another ΑΜΚΑ/ΑΜΕ.
//                        A date "D+10" is ten days from today.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = 8790;
var dataPath = Path.Combine(AppContext.BaseDirectory, "data.json");
string mail = null;
int? smtpTls = null, smtpStartTls = null;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--data") dataPath = Path.GetFullPath(args[i + 1]);
    else if (args[i] == "--mail") mail = Path.GetFullPath(args[i + 1]);
    else if (args[i] == "--smtp-tls") smtpTls = int.Parse(args[i + 1]);
    else if (args[i] == "--smtp-starttls") smtpStartTls = int.Parse(args[i + 1]);
    else if (args[i] == "--stdin" && args[i + 1] == "watch") _ = Task.Run(() => { Console.In.ReadToEnd(); Environment.Exit(0); });
}

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"stand-in listening on http://127.0.0.1:{port}/ (data {dataPath})");
Console.WriteLine(await StandIn.Smtp.StartAsync(smtpTls ?? port + 1, smtpStartTls ?? port + 2, dataPath,
    mail ?? Path.Combine(Path.GetDirectoryName(dataPath)!, "mail")));

while (true)
{
    var ctx = await listener.GetContextAsync();
    _ = Task.Run(async () =>
    {
        try { await StandIn.Services.Handle(ctx, dataPath); }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            try { await StandIn.Http.Send(ctx, 500, "text/plain", ex.Message); } catch { }
        }
    });
}

namespace StandIn
{
    internal static class Http
    {
        public static async Task Send(HttpListenerContext ctx, int status, string type, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            await SendBytes(ctx, status, type, bytes);
        }

        public static async Task SendBytes(HttpListenerContext ctx, int status, string type, byte[] bytes)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }

        public static Task Json(HttpListenerContext ctx, int status, JsonNode body) =>
            Send(ctx, status, "application/json; charset=utf-8", body.ToJsonString());

        public static async Task<string> Body(HttpListenerContext ctx)
        {
            using var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            return await r.ReadToEndAsync();
        }
    }

    internal static partial class Services
    {
        public static async Task Handle(HttpListenerContext ctx, string dataPath)
        {
            var path = ctx.Request.Url!.AbsolutePath;
            var parts = path.TrimStart('/').Split('/', 2);
            var host = parts[0].ToLowerInvariant();
            var rest = "/" + (parts.Length > 1 ? parts[1] : "");
            var data = JsonNode.Parse(await File.ReadAllTextAsync(dataPath))!.AsObject();
            Console.WriteLine($"{ctx.Request.HttpMethod} {host}{rest}");
            switch (host)
            {
                case "mydatapi.aade.gr" when rest.StartsWith("/myDATA/"):
                    await MyData.Handle(ctx, rest.Substring("/myDATA".Length), data["mydata"]!.AsObject());
                    break;
                case "www1.gsis.gr" when rest == "/wsaade/RgWsPublic2/RgWsPublic2":
                    await Gsis.Handle(ctx, data["gsis"]!.AsObject());
                    break;
                case "www1.aade.gr" when rest.StartsWith("/taxisnet/"):
                    await Taxisnet.Handle(ctx, rest.Substring("/taxisnet".Length), data["taxisnet"]!.AsObject());
                    break;
                case "www.e-efka.gov.gr" when rest.StartsWith("/keao/"):
                    await Taxisnet.Keao(ctx, rest.Substring("/keao".Length), data["taxisnet"]!.AsObject());
                    break;
                case "einvoice.provider.example":
                    await Provider(ctx, "https://" + host + rest, data["mydata"]!["invoices"]!.AsArray());
                    break;
                case "mydataapidev.aade.gr":
                    await MyData.Handle(ctx, rest, data["mydata"]!.AsObject());
                    break;
                default:
                    await Http.Send(ctx, 404, "text/plain", "unknown service " + host);
                    break;
            }
        }

        private static async Task Provider(HttpListenerContext ctx, string url, JsonArray invoices)
        {
            var inv = invoices.FirstOrDefault(i => (string)i!["url"] == url);
            if (inv == null) await Http.Send(ctx, 404, "text/plain", "Not Found");
            else if (url.Contains("/html/"))
                await Http.Send(ctx, 200, "text/html; charset=utf-8", $"<html><body><h1>Παραστατικό {inv["series"]}-{inv["aa"]}</h1><p>Προβολή στον πάροχο.</p></body></html>");
            else if (url.Contains("/broken/")) await Http.Send(ctx, 500, "text/plain", "Internal Server Error");
            else await Http.SendBytes(ctx, 200, "application/pdf", Pdf($"Invoice {inv["series"]}-{inv["aa"]} MARK {inv["mark"]}"));
        }

        /// <summary>A one-page PDF with one line of ASCII text, with a correct cross-reference table.</summary>
        public static byte[] Pdf(string line)
        {
            var text = $"BT /F1 14 Tf 72 760 Td ({line}) Tj ET";
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                $"<< /Length {text.Length} >>\nstream\n{text}\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            };
            var sb = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (var i = 0; i < objects.Length; i++)
            {
                offsets.Add(sb.Length);
                sb.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            var xref = sb.Length;
            sb.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            foreach (var o in offsets) sb.Append($"{o:D10} 00000 n \n");
            sb.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(sb.ToString());
        }
    }
}
