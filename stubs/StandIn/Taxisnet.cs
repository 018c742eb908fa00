/*
 * Keeps TAXISnet sessions in memory with no expiry, so a cookie keeps working until this process
 * ends, whereas real TAXISnet sessions time out.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json.Nodes;
using System.Web;

namespace StandIn;

/// <summary>The TAXISnet login and the services behind it (see the top of Program.cs).</summary>
internal static partial class Taxisnet
{
    private const string Cookie = "TXSESSION";
    private static readonly ConcurrentDictionary<string, string> Sessions = new();

    public static async Task Handle(HttpListenerContext ctx, string path, JsonObject data)
    {
        var users = data["users"]!.AsArray().Select(u => u!.AsObject()).ToList();
        if (path == "/login" && ctx.Request.HttpMethod == "POST")
        {
            var form = HttpUtility.ParseQueryString(await Http.Body(ctx));
            var user = users.FirstOrDefault(u => (string)u["user"] == form["username"] && (string)u["password"] == form["password"]);
            if (user == null)
            {
                await Http.Send(ctx, 401, "text/html; charset=utf-8", "<form><input name='username'><input name='password' type='password'></form>");
                return;
            }
            var id = Guid.NewGuid().ToString("N");
            Sessions[id] = (string)user["user"]!;
            ctx.Response.AppendHeader("Set-Cookie", $"{Cookie}={id}; Path=/; HttpOnly");
            ctx.Response.Redirect("/www1.aade.gr/taxisnet/home");
            ctx.Response.Close();
            return;
        }
        var me = User(ctx, users);
        if (me == null)
        {
            await Http.Send(ctx, 401, "text/plain", "login required");
            return;
        }
        var q = ctx.Request.QueryString;
        switch (path)
        {
            case "/home":
                await Http.Send(ctx, 200, "text/html; charset=utf-8", "<html><body>TAXISnet</body></html>");
                break;
            case "/requests/user":
                if (q["afm"] != (string)me["afm"]) await Http.Send(ctx, 403, "text/plain", "forbidden");
                else await Http.Json(ctx, 200, new JsonObject { ["afm"] = (string)me["afm"], ["user"] = (string)me["user"] });
                break;
            case "/requests/list":
                await Http.Json(ctx, 200, me["requests"]?.DeepClone() ?? new JsonArray());
                break;
            default:
                if (!await ReportsOrDebts(ctx, path, me)) await Http.Send(ctx, 404, "text/plain", "Not Found");
                break;
        }
    }

    private static JsonObject User(HttpListenerContext ctx, List<JsonObject> users)
    {
        var session = ctx.Request.Cookies[Cookie]?.Value;
        return session != null && Sessions.TryGetValue(session, out var name) ? users.First(u => (string)u["user"] == name) : null;
    }

    /// <summary>The debts and monthly reports paths; false when the path is none of them.</summary>
    private static partial Task<bool> ReportsOrDebts(HttpListenerContext ctx, string path, JsonObject me);
}
