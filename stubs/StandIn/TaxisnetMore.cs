using System.Net;
using System.Text.Json.Nodes;

namespace StandIn;

internal static partial class Taxisnet
{
    private static partial async Task<bool> Extra(HttpListenerContext ctx, string path, JsonObject me)
    {
        await Task.CompletedTask;
        return false;
    }
}
