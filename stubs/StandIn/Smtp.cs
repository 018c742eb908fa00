/*
 * Runs an SMTP server with the SmtpServer package that checks logins against data.json. It only
 * writes each message to a .eml file, with an X-Envelope-To line added in front, and relays
 * nothing on as a mail server would.
 */
using System.Buffers;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace StandIn;

/// <summary>An SMTP server on loopback with TLS on both kinds of port and a user/password check.</summary>
internal static class Smtp
{
    public static async Task<string> StartAsync(int tls, int startTls, string dataPath, string folder)
    {
        var certPath = Environment.GetEnvironmentVariable("MYDATADOCS_STANDIN_CERT")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mydatadocs-standin", "smtp.pfx");
        if (!File.Exists(certPath)) return $"smtp not started: no certificate at {certPath} (run stubs/smtp-cert.sh)";
        var cert = X509CertificateLoader.LoadPkcs12FromFile(certPath, "");
        Directory.CreateDirectory(folder);
        var options = new SmtpServerOptionsBuilder()
            .ServerName("localhost")
            .Endpoint(b => b.Endpoint(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, tls)).IsSecure(true)
                .AuthenticationRequired(true).AllowUnsecureAuthentication(false).Certificate(cert))
            .Endpoint(b => b.Endpoint(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, startTls)).IsSecure(false)
                .AuthenticationRequired(true).AllowUnsecureAuthentication(false).Certificate(cert))
            .Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(new Store(folder));
        services.Add(new Users(dataPath));
        var server = new SmtpServer.SmtpServer(options, services);
        _ = server.StartAsync(CancellationToken.None);
        await Task.Delay(200);
        return $"smtp on 127.0.0.1:{tls} (TLS) and :{startTls} (STARTTLS), mail to {folder}";
    }

    private sealed class Store(string folder) : MessageStore
    {
        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
            ReadOnlySequence<byte> buffer, CancellationToken ct)
        {
            var name = Path.Combine(folder, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.eml");
            // The envelope recipients come first, so that Bcc (which is not in the headers) can be seen.
            var envelope = "X-Envelope-To: " + string.Join(", ", transaction.To.Select(t => t.User + "@" + t.Host)) + "\r\n";
            await File.WriteAllBytesAsync(name, System.Text.Encoding.ASCII.GetBytes(envelope).Concat(buffer.ToArray()).ToArray(), ct);
            Console.WriteLine("smtp: stored " + name);
            return SmtpResponse.Ok;
        }
    }

    private sealed class Users(string dataPath) : UserAuthenticator
    {
        public override Task<bool> AuthenticateAsync(ISessionContext context, string user, string password, CancellationToken ct)
        {
            var data = JsonNode.Parse(File.ReadAllText(dataPath))!;
            return Task.FromResult(data["smtp"]!["users"]!.AsArray().Any(u => (string)u!["user"] == user && (string)u["password"] == password));
        }
    }
}
