using System.Net;
using System.Text.Json.Nodes;

namespace StandIn;

internal static partial class Taxisnet
{
    private static partial async Task<bool> Extra(HttpListenerContext ctx, string path, JsonObject me)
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
        }
        return false;
    }
}
