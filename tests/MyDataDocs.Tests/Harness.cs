using System.Diagnostics;
using System.Reflection;
using MyDataDocs.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MyDataDocs.Tests;

/// <summary>Runs a test body on its own UI thread with a WinForms message loop, answers the
/// dialogs that the program opens with the handlers the test queued, and starts the stand-in
/// server once for the whole run.</summary>
internal static class Harness
{
    private static readonly object StartLock = new();
    private static string _services;
    /// <summary>Kept for the run: its standard input is the pipe whose end ends the stand-in.</summary>
    private static Process _standIn;

    public static string RepoRoot
    {
        get
        {
            var d = new DirectoryInfo(Path.GetDirectoryName(typeof(Harness).Assembly.Location));
            while (d != null && !Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent;
            return d?.FullName ?? throw new InvalidOperationException("repository root not found");
        }
    }

    /// <summary>Starts the stand-in on a free port with a copy of its data file and points the
    /// program at it (MYDATADOCS_SERVICES). Gives the data file copy, which a test may edit.</summary>
    public static string StandIn()
    {
        lock (StartLock)
        {
            if (_services != null) return DataFile;
            var dll = Directory.GetFiles(Path.Combine(RepoRoot, "stubs", "StandIn", "bin"), "StandIn.dll", SearchOption.AllDirectories).First();
            DataFile = Path.Combine(Temp(), "data.json");
            File.Copy(Path.Combine(RepoRoot, "stubs", "StandIn", "data.json"), DataFile);
            var port = new Random().Next(20000, 40000);
            // The stand-in ends when its standard input closes: this pipe stays open while the run lives.
            var p = _standIn = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {port} --data \"{DataFile}\" --stdin watch")
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });
            var ready = _standIn.StandardOutput.ReadLine();
            if (ready == null || !ready.Contains("listening")) throw new InvalidOperationException("stand-in did not start: " + p.StandardError.ReadToEnd());
            p.StandardOutput.ReadToEndAsync();
            p.StandardError.ReadToEndAsync();
            _services = $"http://127.0.0.1:{port}/";
            SmtpPort = port + 1;
            Environment.SetEnvironmentVariable(ServiceRouting.Variable, _services);
            // The Explorer stand-in, as the start command puts it on PATH.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoRoot, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            return DataFile;
        }
    }

    public static string DataFile { get; private set; }

    /// <summary>The stand-in's SMTP port with implicit TLS; the next one is STARTTLS.</summary>
    public static int SmtpPort { get; private set; }

    /// <summary>Where the stand-in's SMTP server writes what it receives.</summary>
    public static string MailFolder => Path.Combine(Path.GetDirectoryName(DataFile), "mail");

    public static string Temp()
    {
        var d = Path.Combine(Path.GetTempPath(), "mdd-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>Services as Program creates them, on a data folder of the test's own.</summary>
    public static AppServices Services(string root = null) => AppServices.Create(root ?? Temp());

    private static Control _ui;

    /// <summary>One UI thread for the whole run: WinForms on Mono keeps to the thread that first used it.</summary>
    private static Control UiThread()
    {
        lock (StartLock)
        {
            if (_ui != null) return _ui;
            var ready = new ManualResetEventSlim();
            var t = new Thread(() =>
            {
                _ui = new Control();
                _ui.CreateControl();
                var driver = new System.Windows.Forms.Timer { Interval = 40 };
                driver.Tick += (_, _) => Dialogs.Poll();
                driver.Start();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.Wait();
            return _ui;
        }
    }

    public static void Run(Func<Task> body)
    {
        var ui = UiThread();
        var done = new TaskCompletionSource<bool>();
        static void CloseAll()
        {
            foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
            Dialogs.Reset();
        }
        ui.BeginInvoke(new Action(async () =>
        {
            try { await body(); done.TrySetResult(true); }
            catch (Exception ex) { done.TrySetException(ex); }
            finally { CloseAll(); }
        }));
        if (!done.Task.Wait(TimeSpan.FromSeconds(120)))
        {
            var open = string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => $"{f.GetType().Name} «{f.Text}»"));
            var said = string.Join(" | ", Dialogs.Messages);
            // The dialogs of a test that hangs are closed, so neither the next tests nor the run's end wait on them.
            ui.BeginInvoke(new Action(CloseAll));
            throw new TimeoutException("test body did not finish; open: " + open + "; messages: " + said);
        }
        done.Task.GetAwaiter().GetResult();
    }

    public static void Run(Action body) => Run(() => { body(); return Task.CompletedTask; });

    /// <summary>Pumps messages until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, int seconds = 30, Func<string> state = null)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not met " + state?.Invoke());
            await Task.Delay(20);
        }
    }

    public static T Get<T>(object o, string field) =>
        (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(o);

    public static object Call(object o, string method, params object[] args) =>
        o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(o, args);

    public static void Type(object form, string field, string text) => Get<TextBox>(form, field).Text = text;

    /// <summary>Answers Mono's file dialog: the path in the file-name box, then Save or Open.</summary>
    public static void ChooseFile(Form f, string path)
    {
        var controls = f.Controls.Cast<Control>().ToList();
        controls.Last(c => c.GetType() == typeof(ComboBox)).Text = path;
        ((Button)controls.First(c => c is Button && (c.Text == "Save" || c.Text == "Open"))).PerformClick();
    }
}

/// <summary>The modal dialogs a test expects, answered in order. A message box is recorded in
/// Messages and closed with the queued answer.</summary>
internal static class Dialogs
{
    private static readonly Queue<Action<Form>> Pending = new();
    private static readonly HashSet<Form> Seen = new();
    public static readonly List<string> Messages = new();

    public static void Expect(Action<Form> answer) { lock (Pending) Pending.Enqueue(answer); }

    /// <summary>A message box answered with the given result.</summary>
    public static void ExpectMessage(DialogResult answer = DialogResult.OK) => Expect(f => f.DialogResult = answer);

    public static void Reset() { lock (Pending) { Pending.Clear(); Seen.Clear(); Messages.Clear(); } }

    public static void Poll()
    {
        foreach (var f in Application.OpenForms.Cast<Form>().ToList())
        {
            // BeginInvoke needs the window handle; a dialog still being created waits for the next tick.
            if (!f.Modal || !f.Visible || !f.IsHandleCreated || Seen.Contains(f)) continue;
            Action<Form> next;
            lock (Pending)
            {
                if (Pending.Count == 0) continue;
                next = Pending.Dequeue();
            }
            Seen.Add(f);
            if (f.GetType().Name.Contains("MessageBox")) Messages.Add(MessageText(f));
            // Answered outside the tick, so a dialog that the answer opens gets ticks of its own.
            f.BeginInvoke(new Action(() => next(f)));
        }
    }

    private static string MessageText(Form f) =>
        string.Join(" ", f.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
            .Where(x => x.FieldType == typeof(string)).Select(x => x.GetValue(f) as string).Where(s => s != null));
}
