/*
 * Pages through the data.json invoices of the company that the two headers pick. Each invoice
 * comes back with one detail line, currency EUR, branch 0, and a vatCategory of 7 when the VAT is
 * zero and 1 otherwise. The real myDATA service returns the lines, currency and categories as the
 * invoice was sent.
 */
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace StandIn;

/// <summary>myDATA RequestDocs and RequestTransmittedDocs: the two headers pick the company, the answer is
/// a RequestedDoc XML page with a continuation token, and errors come as the service gives them.</summary>
internal static class MyData
{
    private static readonly XNamespace Inv = "http://www.aade.gr/myDATA/invoice/v1.0";
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    public static async Task Handle(HttpListenerContext ctx, string path, JsonObject data)
    {
        if (path is not ("/RequestDocs" or "/RequestTransmittedDocs"))
        {
            await Http.Send(ctx, 404, "text/plain; charset=utf-8", "Not Found");
            return;
        }
        var user = ctx.Request.Headers["aade-user-id"];
        var key = ctx.Request.Headers["Ocp-Apim-Subscription-Key"];
        var company = data["companies"]!.AsArray().FirstOrDefault(c => (string)c!["user"] == user && (string)c["key"] == key);
        if (user == null || company == null)
        {
            await Http.Send(ctx, 401, "text/plain; charset=utf-8", "Unauthorized");
            return;
        }
        var q = ctx.Request.QueryString;
        if (q["mark"] == null || !long.TryParse(q["mark"], out var mark))
        {
            await Http.Send(ctx, 400, "text/plain; charset=utf-8", "mark is required");
            return;
        }
        DateTime? from = null, to = null;
        foreach (var (name, set) in new (string, Action<DateTime>)[] { ("dateFrom", d => from = d), ("dateTo", d => to = d) })
        {
            if (q[name] == null) continue;
            if (!DateTime.TryParseExact(q[name], "dd/MM/yyyy", C, DateTimeStyles.None, out var d))
            {
                await Http.Send(ctx, 400, "text/plain; charset=utf-8", "bad " + name);
                return;
            }
            set(d);
        }
        // One date alone means that single day.
        from ??= to; to ??= from;
        var afm = (string)company["afm"];
        var own = path == "/RequestTransmittedDocs";
        var all = data["invoices"]!.AsArray().Select(i => i!.AsObject())
            .Where(i => (string)i[own ? "issuer" : "counterpart"] == afm && long.Parse((string)i["mark"]!) > mark)
            .Where(i => from == null || Date(i) >= from && Date(i) <= to)
            .OrderBy(i => long.Parse((string)i["mark"]!)).ToList();

        var size = (int?)data["pageSize"] ?? 100;
        var start = 0;
        if (q["nextPartitionKey"] != null)
        {
            var at = all.FindIndex(i => (string)i["mark"] == q["nextRowKey"]);
            if (q["nextPartitionKey"] != "P" || at < 0)
            {
                await Http.Send(ctx, 400, "text/plain; charset=utf-8", "unknown continuation keys");
                return;
            }
            start = at + 1;
        }
        var page = all.Skip(start).Take(size).ToList();
        var root = new XElement(Inv + "RequestedDoc",
            new XAttribute(XNamespace.Xmlns + "icls", "https://www.aade.gr/myDATA/incomeClassificaton/v1.0"),
            new XAttribute(XNamespace.Xmlns + "ecls", "https://www.aade.gr/myDATA/expensesClassificaton/v1.0"));
        if (start + size < all.Count)
            root.Add(new XElement(Inv + "continuationToken",
                new XElement(Inv + "nextPartitionKey", "P"), new XElement(Inv + "nextRowKey", (string)page[^1]["mark"])));
        root.Add(new XElement(Inv + "invoicesDoc", page.Select(Invoice)));
        // "cancelledByMark" shows in the invoice and in the cancellations; "cancellationMark" in the cancellations only.
        string cancellation(JsonObject i) => (string)(i["cancelledByMark"] ?? i["cancellationMark"]);
        var cancelled = page.Where(i => cancellation(i) != null).ToList();
        if (cancelled.Count > 0)
            root.Add(new XElement(Inv + "cancelledInvoicesDoc", cancelled.Select(i => new XElement(Inv + "cancelledInvoice",
                new XElement(Inv + "invoiceMark", (string)i["mark"]), new XElement(Inv + "cancellationMark", cancellation(i)),
                new XElement(Inv + "cancellationDate", Date(i).ToString("yyyy-MM-dd", C))))));
        await Http.Send(ctx, 200, "application/xml; charset=utf-8", new XDocument(new XDeclaration("1.0", "utf-8", null), root).ToString());
    }

    /// <summary>"yyyy-MM-dd", or "M-n/dd": day dd of the month n months before this one.</summary>
    public static DateTime Date(JsonObject i)
    {
        var s = (string)i["date"]!;
        if (!s.StartsWith("M")) return DateTime.ParseExact(s, "yyyy-MM-dd", C);
        var parts = s.Substring(1).Split('/');
        var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(int.Parse(parts[0]));
        return first.AddDays(int.Parse(parts[1]) - 1);
    }

    private static string Money(decimal d) => d.ToString("0.00", C);

    private static XElement Invoice(JsonObject i)
    {
        decimal net = (decimal)i["net"]!, vat = (decimal)i["vat"]!, withheld = (decimal?)i["withheld"] ?? 0;
        XElement party(string name, string afm) => new(Inv + name, new XElement(Inv + "vatNumber", afm),
            new XElement(Inv + "country", afm.Length == 9 && afm.All(char.IsDigit) ? "GR" : afm.Substring(0, 2)), new XElement(Inv + "branch", 0));
        // The uid is the mark padded with zeros to 40 characters, whereas myDATA computes it as a
        // hash of the issuer and header fields.
        return new XElement(Inv + "invoice",
            new XElement(Inv + "uid", ((string)i["mark"]!).PadLeft(40, '0')),
            new XElement(Inv + "mark", (string)i["mark"]),
            i["cancelledByMark"] == null ? null : new XElement(Inv + "cancelledByMark", (string)i["cancelledByMark"]),
            party("issuer", (string)i["issuer"]!),
            party("counterpart", (string)i["counterpart"]!),
            new XElement(Inv + "invoiceHeader",
                new XElement(Inv + "series", (string)i["series"]), new XElement(Inv + "aa", (string)i["aa"]),
                new XElement(Inv + "issueDate", Date(i).ToString("yyyy-MM-dd", C)), new XElement(Inv + "invoiceType", (string)i["type"]),
                new XElement(Inv + "currency", "EUR")),
            new XElement(Inv + "invoiceDetails", new XElement(Inv + "lineNumber", 1), new XElement(Inv + "netValue", Money(net)),
                new XElement(Inv + "vatCategory", vat == 0 ? 7 : 1), new XElement(Inv + "vatAmount", Money(vat)),
                withheld == 0 ? null : new XElement(Inv + "withheldAmount", Money(withheld))),
            new XElement(Inv + "invoiceSummary",
                new XElement(Inv + "totalNetValue", Money(net)), new XElement(Inv + "totalVatAmount", Money(vat)),
                new XElement(Inv + "totalWithheldAmount", Money(withheld)), new XElement(Inv + "totalFeesAmount", "0.00"),
                new XElement(Inv + "totalStampDutyAmount", "0.00"), new XElement(Inv + "totalOtherTaxesAmount", "0.00"),
                new XElement(Inv + "totalDeductionsAmount", "0.00"), new XElement(Inv + "totalGrossValue", Money(net + vat - withheld))),
            i["url"] == null ? null : new XElement(Inv + "downloadingInvoiceUrl", (string)i["url"]));
    }
}
