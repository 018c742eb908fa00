/*
 * Builds the debt pages with only a heading, the ΑΦΜ span and the debt and installment tables, far
 * less markup than the real AADE pages carry.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn;

internal static partial class Taxisnet
{
    private static readonly CultureInfo El = CultureInfo.GetCultureInfo("el-GR");

    private static partial async Task<bool> ReportsOrDebts(HttpListenerContext ctx, string path, JsonObject me)
    {
        var q = ctx.Request.QueryString;
        switch (path)
        {
            case "/reports/months":
                var year = me["reports"]?[q["year"] ?? ""]?.AsObject();
                await Http.Json(ctx, 200, new JsonArray((year ?? new JsonObject())
                    .Select(kv => (JsonNode)new JsonObject { ["month"] = int.Parse(kv.Key), ["file"] = (bool)kv.Value! }).ToArray()));
                return true;
            case "/reports/pdf":
                var file = me["reports"]?[q["year"] ?? ""]?[q["month"] ?? ""];
                if (file == null || !(bool)file) await Http.Send(ctx, 404, "text/plain", "no file");
                else await Http.SendBytes(ctx, 200, "application/pdf", Services.Pdf($"Monthly report {q["month"]}/{q["year"]} {me["afm"]}"));
                return true;
            case "/debts/free":
            case "/debts/settled":
                if (q["afm"] != (string)me["afm"]) await Http.Send(ctx, 403, "text/plain", "forbidden");
                else await Http.Send(ctx, 200, "text/html; charset=utf-8", DebtsPage((string)me["afm"]!, path.EndsWith("settled"),
                    me["debts"]?[path.EndsWith("settled") ? "settled" : "free"]?.AsArray() ?? new JsonArray()));
                return true;
        }
        return false;
    }

    public static async Task Keao(HttpListenerContext ctx, string path, JsonObject data)
    {
        var me = User(ctx, data["users"]!.AsArray().Select(u => u!.AsObject()).ToList());
        var keao = me?["keao"];
        var q = ctx.Request.QueryString;
        if (me == null) await Http.Send(ctx, 401, "text/plain", "login required");
        else if (path != "/debts") await Http.Send(ctx, 404, "text/plain", "Not Found");
        else if (keao == null || !((q["amka"] != null && q["amka"] == (string)keao["amka"]) || (q["ame"] != null && q["ame"] == (string)keao["ame"])))
            await Http.Send(ctx, 404, "text/plain", "unknown ΑΜΚΑ/ΑΜΕ");
        else
        {
            var items = keao["items"]!.AsArray().Select(i =>
            {
                var x = i!.DeepClone().AsObject();
                x["due"] = Day((string)x["due"]!);
                return (JsonNode)x;
            }).ToArray();
            await Http.Json(ctx, 200, new JsonObject { ["agencies"] = keao["agencies"]!.DeepClone(), ["items"] = new JsonArray(items) });
        }
    }

    /// <summary>"D+n" is n days from today; anything else stays as written.</summary>
    private static string Day(string s) =>
        s.StartsWith("D") ? DateTime.Today.AddDays(int.Parse(s.Substring(1))).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : s;

    private static string DebtsPage(string afm, bool settled, JsonArray debts)
    {
        string cell(string tag, string v) => $"<{tag}>{WebUtility.HtmlEncode(v)}</{tag}>";
        string money(JsonNode n) => ((decimal)n!).ToString("#,##0.00", El);
        var html = new StringBuilder($"<html><head><meta charset=\"utf-8\"></head><body{(settled ? " id=\"displayArrangement\"" : "")}>");
        html.Append($"<h1>{(settled ? "Ρυθμίσεις οφειλών" : "Οφειλές εκτός ρύθμισης")}</h1><p>ΑΦΜ: <span class=\"afm\">{afm}</span></p>");
        html.Append("<table class=\"debts\"><tr>");
        var head = settled
            ? new[] { "Ρύθμιση", "Ρυθμιζόμενο Ποσό Βασικής", "Ποσό", "Ημ/νία λήξης", "Ταυτότητα οφειλής" }
            : new[] { "Είδος οφειλής", "Ποσό", "Ημ/νία λήξης", "Ταυτότητα οφειλής" };
        html.Append(string.Concat(head.Select(h => cell("th", h)))).Append("</tr>");
        foreach (var d in debts)
        {
            html.Append("<tr>").Append(cell("td", (string)d!["title"]!));
            if (settled) html.Append(cell("td", money(d["base"])));
            html.Append(cell("td", money(d["amount"]))).Append(cell("td", Day((string)d["due"]!))).Append(cell("td", (string)d["code"]!)).Append("</tr>");
        }
        html.Append("</table>");
        foreach (var d in debts.Where(d => d!["installments"] != null))
        {
            var rows = d!["installments"]!.AsArray().Select(r => r!.AsObject()).ToList();
            if (rows.Count == 0) continue;
            html.Append($"<table class=\"installments\" data-for=\"{WebUtility.HtmlEncode((string)d["code"]!)}\"><tr>")
                .Append(string.Concat(rows[0].Select(kv => cell("th", kv.Key)))).Append("</tr>");
            foreach (var r in rows) html.Append("<tr>").Append(string.Concat(r.Select(kv => cell("td", Day((string)kv.Value!))))).Append("</tr>");
            html.Append("</table>");
        }
        return html.Append("</body></html>").ToString();
    }
}
