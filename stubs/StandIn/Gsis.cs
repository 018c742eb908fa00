/*
 * Looks up an ΑΦΜ in data.json and answers with a record that has only afm, onomasia, a nil
 * commer_title and a deactivation_flag fixed at 1. The real RgWsPublic2 response also gives the
 * tax office, the address, the caller's own record and a table of activities.
 */
using System.Net;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;

namespace StandIn;

/// <summary>GSIS RgWsPublic2, with the service's error records (wrong codes, ΑΦΜ not found, bad ΑΦΜ).</summary>
internal static class Gsis
{
    private static readonly XNamespace Env = "http://www.w3.org/2003/05/soap-envelope";
    private static readonly XNamespace Srv = "http://rgwspublic2/RgWsPublic2Service";
    private static readonly XNamespace Typ = "http://rgwspublic2/RgWsPublic2";
    private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
    private static int _seq = 100000000;

    public static async Task Handle(HttpListenerContext ctx, JsonObject data)
    {
        var body = await Http.Body(ctx);
        if (ctx.Request.HttpMethod != "POST" || !(ctx.Request.ContentType ?? "").StartsWith("application/soap+xml"))
        {
            await Fault(ctx, "env:Sender", "SOAP 1.2 POST expected");
            return;
        }
        XDocument doc;
        try { doc = XDocument.Parse(body); }
        catch (XmlException ex)
        {
            await Fault(ctx, "env:Sender", ex.Message);
            return;
        }
        string local(string name) => doc.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();
        var user = local("Username");
        var password = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Password")?.Value;
        var afm = local("afm_called_for") ?? "";
        string error = null;
        if (string.IsNullOrEmpty(user)) error = "RG_WS_PUBLIC_TOKEN_USERNAME_NOT_DEFINED";
        else if (!data["users"]!.AsArray().Any(u => (string)u!["user"] == user && (string)u["password"] == password))
            error = "RG_WS_PUBLIC_TOKEN_USERNAME_NOT_AUTHENTICATED";
        else if (!ValidAfm(afm)) error = "RG_WS_PUBLIC_WRONG_AFM";
        else if (data["registry"]![afm] == null) error = "RG_WS_PUBLIC_TAXPAYER_NF";

        XElement nil(string name) => new(Typ + name, new XAttribute(Xsi + "nil", "true"));
        var record = new XElement(Typ + "rg_ws_public2_result_rtType",
            new XElement(Typ + "call_seq_id", Interlocked.Increment(ref _seq)),
            error == null
                ? new XElement(Typ + "error_rec", nil("error_code"), nil("error_descr"))
                : new XElement(Typ + "error_rec", new XElement(Typ + "error_code", error), new XElement(Typ + "error_descr", Describe(error))),
            error == null
                ? new XElement(Typ + "basic_rec", new XElement(Typ + "afm", afm), new XElement(Typ + "deactivation_flag", 1),
                    new XElement(Typ + "onomasia", (string)data["registry"]![afm]), nil("commer_title"))
                : new XElement(Typ + "basic_rec", nil("afm"), nil("onomasia")));
        var envelope = new XElement(Env + "Envelope", new XAttribute(XNamespace.Xmlns + "env", Env), new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
            new XElement(Env + "Header"),
            new XElement(Env + "Body", new XElement(Srv + "rgWsPublic2AfmMethodResponse",
                new XAttribute("xmlns", Typ), new XAttribute(XNamespace.Xmlns + "srvc", Srv),
                new XElement(Srv + "result", record))));
        await Http.Send(ctx, 200, "application/soap+xml; charset=utf-8", envelope.ToString());
    }

    private static string Describe(string code) => code switch
    {
        "RG_WS_PUBLIC_TOKEN_USERNAME_NOT_DEFINED" => "Δεν δόθηκε όνομα χρήστη",
        "RG_WS_PUBLIC_TOKEN_USERNAME_NOT_AUTHENTICATED" => "Λάθος συνδυασμός χρήστη/κωδικού πρόσβασης",
        "RG_WS_PUBLIC_WRONG_AFM" => "Ο ΑΦΜ για τον οποίο ζητούνται πληροφορίες δεν είναι έγκυρος",
        _ => "Ο ΑΦΜ για τον οποίο ζητούνται πληροφορίες δεν ανήκει σε έγκυρο ΑΦΜ του μητρώου",
    };

    private static bool ValidAfm(string afm)
    {
        if (afm.Length != 9 || !afm.All(char.IsAsciiDigit) || afm == "000000000") return false;
        var sum = 0;
        for (var i = 0; i < 8; i++) sum += (afm[i] - '0') << (8 - i);
        return sum % 11 % 10 == afm[8] - '0';
    }

    private static Task Fault(HttpListenerContext ctx, string code, string reason) =>
        Http.Send(ctx, 500, "application/soap+xml; charset=utf-8", new XElement(Env + "Envelope",
            new XAttribute(XNamespace.Xmlns + "env", Env),
            new XElement(Env + "Body", new XElement(Env + "Fault",
                new XElement(Env + "Code", new XElement(Env + "Value", code)),
                new XElement(Env + "Reason", new XElement(Env + "Text", reason))))).ToString());
}
