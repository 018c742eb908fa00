using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MyDataDocs.App;

namespace MyDataDocs.Core;

/// <summary>What the program shares with every window: paths, settings, clients, log, redactor,
/// the one HttpClient and the licence.</summary>
public sealed class AppServices
{
    public const string MyDataProd = "https://mydatapi.aade.gr/myDATA/";
    public const string MyDataDev = "https://mydataapidev.aade.gr/";

    private AppServices(AppPaths paths)
    {
        Paths = paths;
        Redactor = new Redactor();
        Log = new FileLog(paths.LogFile, Redactor);
        SettingsStore = new SettingsStore(paths.SettingsFile);
        Clients = new ClientStore(paths.ClientsFile);
        Http = new HttpClient(ServiceRouting.Wrap(new HttpClientHandler())) { Timeout = TimeSpan.FromSeconds(100) };
        Settings = SettingsStore.Load();
        License = LicenseState.None;
    }

    /// <summary>Builds the services on the data folder (by default the user's application data\Edition.DataFolder)
    /// and registers the stored secrets with the redactor.</summary>
    public static AppServices Create(string root = null)
    {
        var s = new AppServices(new AppPaths(root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Edition.DataFolder)));
        s.Redactor.Register(s.Settings.GsisUsername, s.Settings.GsisPassword, s.Settings.Email.Password);
        try
        {
            foreach (var c in s.Clients.Load()) s.Redactor.Register(c.SubscriptionKey, c.TaxisPassword, c.Amka);
        }
        catch (Exception) { } // MainForm reports an unreadable list itself.
        return s;
    }

    public AppPaths Paths { get; }
    public AppSettings Settings { get; set; }
    public SettingsStore SettingsStore { get; }
    public ClientStore Clients { get; }
    public ILog Log { get; }
    public Redactor Redactor { get; }
    public HttpClient Http { get; }
    public LicenseState License { get; set; }

    /// <summary>The client's myDATA connection, on the test or the production service as the settings say.</summary>
    public MyDataClient MyData(ClientInfo c) =>
        new(Http, Settings.UseDevEndpoint ? MyDataDev : MyDataProd, c.UserId, c.SubscriptionKey, Log);

    public AfmNameResolver NameResolver() => new(new GsisClient(Http, Settings.GsisUsername, Settings.GsisPassword));
}

/// <summary>Where the program keeps its files, all under one data folder.</summary>
public sealed class AppPaths
{
    public AppPaths(string root)
    {
        Root = root;
        Directory.CreateDirectory(root);
    }

    public string Root { get; }
    public string ClientsFile => Path.Combine(Root, "clients.json");
    public string SettingsFile => Path.Combine(Root, "settings.json");
    public string LicenseFile => Path.Combine(Root, "license.json");
    public string LogFile => Path.Combine(Root, "log.txt");
    public string RequestsFile => Path.Combine(Root, "requests.json");
    public string DebtsFile => Path.Combine(Root, "debts.json");
    public string SentLogFile => Path.Combine(Root, "sent.json");
    public string DebtsPdfFolder => Path.Combine(Root, "Οφειλές PDF");
    public string WebViewDataFolder => Path.Combine(Root, "WebView2");
}

public interface ILog
{
    void Info(string message);
    void Error(string context, Exception ex);
}

/// <summary>Appends dated lines to the log file, with every registered secret masked.</summary>
public sealed class FileLog : ILog
{
    private readonly string _path;
    private readonly Redactor _redactor;
    private readonly object _lock = new();

    public FileLog(string path, Redactor redactor) { _path = path; _redactor = redactor; }

    public void Info(string message) => Write("INFO  " + message);

    public void Error(string context, Exception ex) => Write($"ERROR {context}: {ex.GetType().Name}: {ex.Message}");

    private void Write(string line)
    {
        try
        {
            lock (_lock) File.AppendAllText(_path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {_redactor.Redact(line)}{Environment.NewLine}");
        }
        catch (IOException) { } // A log that cannot be written must not stop the work.
    }
}

/// <summary>Masks the codes and passwords the program knows of before a text is shown or logged.</summary>
public sealed class Redactor
{
    private readonly HashSet<string> _secrets = new();
    private readonly object _lock = new();

    /// <summary>Blank and very short values are skipped: masking them would garble ordinary text.</summary>
    public void Register(params string[] secrets)
    {
        lock (_lock)
            foreach (var s in secrets ?? Array.Empty<string>())
                if (s != null && s.Trim().Length >= 4) _secrets.Add(s.Trim());
    }

    public string Redact(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        lock (_lock)
            foreach (var s in _secrets.OrderByDescending(x => x.Length))
                text = text.Replace(s, "•••");
        return text;
    }
}

/// <summary>Encrypts secrets at rest for the current Windows user (DPAPI).</summary>
internal static class Secret
{
    private const string Prefix = "dpapi:";

    public static string Protect(string plain) => string.IsNullOrEmpty(plain) ? "" :
        Prefix + Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));

    public static string Unprotect(string stored) => stored == null || !stored.StartsWith(Prefix) ? stored ?? "" :
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored.Substring(Prefix.Length)), null, DataProtectionScope.CurrentUser));
}

internal static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Writes through a temporary file so a crash never leaves half a file.</summary>
    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, Options));
        if (File.Exists(path)) File.Delete(path);
        File.Move(tmp, path);
    }
}

/// <summary>A JSON file holding one object. Load never throws: a missing or unreadable file gives a new T.</summary>
public sealed class JsonDataStore<T> where T : new()
{
    private readonly string _path;

    public JsonDataStore(string path) => _path = path;

    public T Load()
    {
        try
        {
            return File.Exists(_path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(_path), Json.Options) ?? new T() : new T();
        }
        catch (Exception) { return new T(); }
    }

    public void Save(T value) => Json.Write(_path, value);
}

/// <summary>Settings file; the GSIS and SMTP passwords are stored encrypted.</summary>
public sealed class SettingsStore
{
    private readonly string _path;

    public SettingsStore(string path) => _path = path;

    public AppSettings Load()
    {
        if (!File.Exists(_path)) return new AppSettings();
        var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), Json.Options) ?? new AppSettings();
        s.GsisPassword = Secret.Unprotect(s.GsisPassword);
        s.Email.Password = Secret.Unprotect(s.Email.Password);
        return s;
    }

    public void Save(AppSettings s)
    {
        var copy = JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(s, Json.Options), Json.Options);
        copy.GsisPassword = Secret.Protect(s.GsisPassword);
        copy.Email.Password = Secret.Protect(s.Email.Password);
        Json.Write(_path, copy);
    }
}

/// <summary>The client list; the myDATA key, the TAXISnet password and the ΑΜΚΑ are stored encrypted.</summary>
public sealed class ClientStore
{
    private readonly string _path;

    public ClientStore(string path) => _path = path;

    public List<ClientInfo> Load()
    {
        if (!File.Exists(_path)) return new List<ClientInfo>();
        var list = JsonSerializer.Deserialize<List<ClientInfo>>(File.ReadAllText(_path), Json.Options) ?? new List<ClientInfo>();
        foreach (var c in list)
        {
            c.SubscriptionKey = Secret.Unprotect(c.SubscriptionKey);
            c.TaxisPassword = Secret.Unprotect(c.TaxisPassword);
            c.Amka = Secret.Unprotect(c.Amka);
        }
        return list;
    }

    public void Save(List<ClientInfo> clients) => Json.Write(_path, clients.Select(c =>
    {
        var x = c.Clone();
        x.SubscriptionKey = Secret.Protect(c.SubscriptionKey);
        x.TaxisPassword = Secret.Protect(c.TaxisPassword);
        x.Amka = Secret.Protect(c.Amka);
        return x;
    }).ToList());
}

/// <summary>
/// Points every outside service at one address when MYDATADOCS_SERVICES is set: a request for
/// https://HOST/PATH?Q goes to MYDATADOCS_SERVICES + HOST/PATH?Q. Unset, the real addresses are used.
/// </summary>
public sealed class ServiceRouting : DelegatingHandler
{
    public const string Variable = "MYDATADOCS_SERVICES";
    private readonly Uri _base;

    private ServiceRouting(HttpMessageHandler inner, Uri @base) : base(inner) => _base = @base;

    public static HttpMessageHandler Wrap(HttpMessageHandler inner)
    {
        var v = Environment.GetEnvironmentVariable(Variable);
        return string.IsNullOrWhiteSpace(v) ? inner : new ServiceRouting(inner, new Uri(v.TrimEnd('/') + "/"));
    }

    /// <summary>The SMTP server to connect to: this machine (the services' host) when the setting is there.
    /// A loopback address is named "localhost", the name TLS certificates on this machine carry.</summary>
    public static string SmtpHost(string host)
    {
        var v = Environment.GetEnvironmentVariable(Variable);
        if (string.IsNullOrWhiteSpace(v)) return host;
        var routed = new Uri(v).Host;
        return System.Net.IPAddress.TryParse(routed, out var ip) && System.Net.IPAddress.IsLoopback(ip) ? "localhost" : routed;
    }

    /// <summary>The address a real one is sent to (unchanged when it is already the routed one).</summary>
    public Uri Route(Uri u) => u.Host == _base.Host && u.Port == _base.Port ? u
        : new Uri(_base, u.Host + u.PathAndQuery);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        request.RequestUri = Route(request.RequestUri);
        return base.SendAsync(request, ct);
    }
}
