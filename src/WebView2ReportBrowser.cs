/*
 * Drives a monthly-reports web page inside an embedded WebView2 by injecting JavaScript and
 * reading its results back as JSON. A caller resets the session, logs in, opens the reports page,
 * reads and selects year and month options, then checks for and downloads the digital file.
 * EnsureOnReportsAsync returns the browser to the reports page when it has moved away. Navigation
 * waits go through _navDone, which the NavigationCompleted handler completes. A download sets
 * _download and _target together, so that either the DownloadStarting handler or the inline-PDF
 * response handler writes the file and ends the wait. All page access goes through EvalAsync,
 * which turns script failures and unreadable results into default values, so callers check for
 * false or null.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using MyDataDocs.Core;

namespace MyDataDocs.App;

/// <summary>
/// Χειρισμός της σελίδας «Μηνιαίες Αναφορές» της ΑΑΔΕ (TAXISnet) σε ενσωματωμένο
/// WebView2. Το UI της ΑΑΔΕ είναι AngularJS.
/// </summary>
internal sealed class WebView2ReportBrowser : IReportBrowser
{
    public const string LoginUrl = "https://www1.aade.gr/taxisnet/info/protected/home.htm";
    /// <summary>
    /// The part after #! is an AngularJS route, so moving to it from another route of the same page
    /// raises no NavigationCompleted; NavigateAsync allows for this.
    /// </summary>
    public const string ReportsUrl = "https://www1.aade.gr/saadeapps3/MonthlyReport/#!/arxiki";

    /// <summary>
    /// The year and month drop-downs are found by their ng-model attribute, not by id or position.
    /// </summary>
    private const string YearSelect = "select[ng-model='formdata.etos']";
    private const string MonthSelect = "select[ng-model='formdata.minas']";
    /// <summary>
    /// Compared with each element's text after whitespace is collapsed and trimmed, and quoted into
    /// error messages.
    /// </summary>
    private const string DigitalFileText = "Ψηφιακό αρχείο";

    private readonly WebView2 _wv;
    private readonly ILog _log;

    /// <summary>
    /// Replaced with a fresh source before each navigation and before the login click, so a
    /// completion from an earlier navigation cannot satisfy a newer wait.
    /// </summary>
    private TaskCompletionSource<bool>? _navDone;
    /// <summary>
    /// Set together with _target only for the span of one DownloadDigitalFileAsync call and cleared
    /// in its finally; both event handlers read the pair to tell whether a download is expected.
    /// </summary>
    private TaskCompletionSource<bool>? _download;
    private string? _target;

    private CoreWebView2 Core => _wv.CoreWebView2;

    /// <summary>
    /// PageTimeout bounds both a single navigation and each WaitForAsync polling loop.
    /// </summary>
    private static readonly TimeSpan PageTimeout = TimeSpan.FromSeconds(25);
    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Παύση μετά την αλλαγή έτους/μήνα πριν να κοιτάξουμε για το «Ψηφιακό αρχείο».
    /// </summary>
    private static readonly TimeSpan AfterSelect = TimeSpan.FromMilliseconds(2500);

    /// <summary>
    /// Private, so instances come only from CreateAsync, which initialises the control and wires
    /// the handlers first.
    /// </summary>
    private WebView2ReportBrowser(WebView2 wv, ILog log)
    {
        _wv = wv;
        _log = log;
    }

    public static async Task<WebView2ReportBrowser> CreateAsync(WebView2 wv, string dataFolder, ILog log)
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists, so repeated starts
            // reuse the same profile.
            Directory.CreateDirectory(dataFolder);
            // Φάκελος δεδομένων απομονωμένος.
            var env = await CoreWebView2Environment.CreateAsync(null, dataFolder);
            await wv.EnsureCoreWebView2Async(env);
        }
        catch (WebView2RuntimeNotFoundException ex)
        {
            // Only a missing runtime becomes a user-facing message; any other initialisation
            // failure propagates unchanged.
            throw new ReportBrowserException(
                "Λείπει το «Microsoft Edge WebView2 Runtime». " +
                "Κατέβασέ το δωρεάν από τη Microsoft (developer.microsoft.com/microsoft-edge/webview2) " +
                "και ξανάνοιξε το πρόγραμμα.", ex);
        }

        var b = new WebView2ReportBrowser(wv, log);
        var core = wv.CoreWebView2;
        // With password autosave and general autofill off, the browser profile keeps no saved
        // credentials or form entries.
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;

        // The null-conditional covers navigations that happen while no wait is pending, and
        // TrySetResult ignores any completion after the first.
        core.NavigationCompleted += (_, _) => b._navDone?.TrySetResult(true);
        core.DownloadStarting += b.OnDownloadStarting;
        // Popup windows would escape the embedded view. Keep all visible browsing
        // inside the embedded window and reapply the host allow-list.
        core.NewWindowRequested += (_, e) =>
        {
            // Marking the request handled stops WebView2 from opening its own window; a URL
            // outside the allow-list is simply dropped.
            e.Handled = true;
            if (IsAllowed(e.Uri))
                core.Navigate(e.Uri);
        };

        // Fallback: αν το download περάσει απ' έξω από τα `DownloadStarting` (π.χ. blob),
        // πάρε το PDF από την απάντηση.
        core.WebResourceResponseReceived += b.OnResponse;
        return b;
    }

    private static bool IsAllowed(string uri)
        => Uri.TryCreate(uri, UriKind.Absolute, out var u)
           && (u.Scheme == "blob" || u.Scheme == "data"
               || (u.Scheme == Uri.UriSchemeHttps
                   && (u.Host.EndsWith(".aade.gr", StringComparison.OrdinalIgnoreCase)
                       || u.Host.EndsWith(".gsis.gr", StringComparison.OrdinalIgnoreCase))));

    public async Task ResetSessionAsync(CancellationToken ct)
    {
        // Cookies are deleted directly first, then through the profile along with DOM and cache
        // storage. A failure of that second step is only logged, and the final blank page unloads
        // whatever page was open.
        Core.CookieManager.DeleteAllCookies();
        try
        {
            await Core.Profile.ClearBrowsingDataAsync(
                CoreWebView2BrowsingDataKinds.Cookies
                | CoreWebView2BrowsingDataKinds.AllDomStorage
                | CoreWebView2BrowsingDataKinds.CacheStorage);
        }
        catch (Exception ex)
        {
            _log.Error("Καθαρισμός session", ex);
        }
        await NavigateAsync("about:blank", ct);
    }

    public async Task<bool> LoginAsync(string username, string password, CancellationToken ct)
    {
        // Returns true only after a navigation has completed and the page shows no password field.
        // It throws when the page, the fields or the button are missing, and returns false when 20
        // seconds pass without confirmation.
        await NavigateAsync(LoginUrl, ct);
        if (!await WaitForAsync("!!document.querySelector(\"input[name='username']\")", PageTimeout, ct))
            throw new ReportBrowserException("Δεν φόρτωσε η σελίδα σύνδεσης του TAXISnet");

        // React controlled inputs — η απλή `value =` δεν παίρνει.
        var fill = $@"(() => {{
  const set = (name, v) => {{
    const el = document.querySelector(""input[name='"" + name + ""']"");
    if (!el) return false;
    const setter = Object.getOwnPropertyDescriptor(HTMLInputElement.prototype, 'value').set;
    setter.call(el, v);
    el.dispatchEvent(new Event('input', {{ bubbles: true }}));
    el.dispatchEvent(new Event('change', {{ bubbles: true }}));
    return true;
  }};
  return set('username', {Js(username)}) && set('password', {Js(password)});
}})()";
        // Js turns each credential into a quoted string literal, so quotes or backslashes arrive
        // intact. Calling the native value setter and then firing bubbling input and change events
        // lets the page's framework register the new values.
        if (!await EvalAsync<bool>(fill, ct))
            throw new ReportBrowserException("Δεν βρέθηκαν τα πεδία σύνδεσης");

        // Reset just before the click, so only a navigation that happens after this point can
        // complete it.
        _navDone = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Matches a button, submit input or link whose text contains the word once accents are
        // stripped by NFD normalisation and the text is upper-cased, so lower-case or accented
        // labels also match. If none is found, the password field's form is submitted directly.
        var clicked = await EvalAsync<bool>(
            @"(() => {
  const els = Array.from(document.querySelectorAll(""button, input[type='submit'], a""));
  const up = t => (t || '').normalize('NFD').replace(/[\u0300-\u036f]/g, '').toUpperCase();
  const b = els.find(e => up(e.innerText || e.textContent || e.value).includes('ΣΥΝΔΕΣΗ'));
  if (b) { b.click(); return true; }
  const f = document.querySelector(""input[name='password']"")?.form;
  if (f) { f.submit(); return true; }
  return false;
})()", ct);
        if (!clicked)
            throw new ReportBrowserException("Δεν βρέθηκε το κουμπί «ΣΥΝΔΕΣΗ»");

        // Επιβεβαίωση: ολοκληρώθηκε πλοήγηση και δεν υπάρχει πια πεδίο κωδικού.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        var navigated = false;
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            // Each 400 ms poll needs both a completed navigation and a fully loaded page without a
            // password input. A page that still shows one, such as a rejected login, keeps the
            // loop running until the deadline.
            navigated |= _navDone.Task.IsCompleted;
            if (navigated &&
                await EvalAsync<bool>("document.readyState === 'complete' && !document.querySelector(\"input[type='password']\")", ct))
                return true;
            await Task.Delay(400, ct);
        }
        return false;
    }

    public async Task OpenReportsAsync(CancellationToken ct)
    {
        await NavigateAsync(ReportsUrl, ct);
        // The page counts as loaded only once the year drop-down is rendered, not merely present
        // in the markup.
        if (!await WaitForAsync(Visible(YearSelect), PageTimeout, ct))
            throw new ReportBrowserException("Δεν φόρτωσαν οι Μηνιαίες Αναφορές (λίστα ετών)");
    }

    public Task<IReadOnlyList<SelectOption>> GetYearOptionsAsync(CancellationToken ct)
        => OptionsAsync(YearSelect, ct);

    public Task<IReadOnlyList<SelectOption>> GetMonthOptionsAsync(CancellationToken ct)
        => OptionsAsync(MonthSelect, ct);

    public Task SelectYearAsync(SelectOption o, CancellationToken ct) => SelectAsync(YearSelect, o, ct);
    public Task SelectMonthAsync(SelectOption o, CancellationToken ct) => SelectAsync(MonthSelect, o, ct);

    /// <summary>
    /// The double negation turns the found element, or null, into true or false.
    /// </summary>
    public Task<bool> HasDigitalFileAsync(CancellationToken ct)
        => EvalAsync<bool>("!!(" + FindDigitalFile + ")", ct);

    public async Task DownloadDigitalFileAsync(string path, CancellationToken ct)
    {
        // Removing the old file first means the later IsPdf check sees only what this download
        // wrote.
        if (File.Exists(path))
            File.Delete(path);

        _target = path;
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // WebView2 event handlers that complete this source.
        _download = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            // Clicks the nearest enclosing link or button, or the element itself when none
            // encloses it. Because FindDigitalFile skips elements whose child carries the same
            // text, a span inside a link is found first and the click then climbs back to the
            // link.
            var clicked = await EvalAsync<bool>(
                "(() => { const el = " + FindDigitalFile + "; if (!el) return false; (el.closest('a,button') || el).click(); return true; })()", ct);
            if (!clicked)
                throw new ReportBrowserException($"Δεν βρέθηκε το «{DigitalFileText}»");

            // The delay is tied to ct, so cancellation ends the wait early and the next line
            // raises it as OperationCanceledException.
            var finished = await Task.WhenAny(_download.Task, Task.Delay(DownloadTimeout, ct));
            ct.ThrowIfCancellationRequested();
            if (finished != _download.Task)
                throw new ReportBrowserException(
                    $"Το αρχείο δεν κατέβηκε μέσα σε {DownloadTimeout.TotalSeconds:0}″");
            await _download.Task; // ρίχνει την εξαίρεση αν η λήψη διακόπηκε

            // A completed download can still hold an HTML error page, so the file's first bytes
            // decide.
            if (!IsPdf(path))
            {
                try { File.Delete(path); } catch { }
                throw new ReportBrowserException("Η ΑΑΔΕ δεν έστειλε PDF");
            }
        }
        finally
        {
            // Cleared on every exit path, so later downloads are cancelled by OnDownloadStarting
            // and later responses are ignored by OnResponse.
            _download = null;
            _target = null;
        }
    }

    /// <summary>Επιστρέφει στις «Μηνιαίες Αναφορές» αν δεν είμαστε ήδη εκεί.</summary>
    public async Task<PageState> EnsureOnReportsAsync(CancellationToken ct)
    {
        // Returns OnPage when the address is already the reports page with the year drop-down
        // showing, and Navigated after a successful reopen. Any other error is logged and reported
        // as Failed, while cancellation is rethrown rather than turned into Failed.
        try
        {
            if ((Core.Source ?? "").Contains("/MonthlyReport", StringComparison.OrdinalIgnoreCase)
                && await EvalAsync<bool>(Visible(YearSelect), ct))
            {
                return PageState.OnPage;
            }
            await OpenReportsAsync(ct);
            return PageState.Navigated;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log.Error("Επιστροφή στις Μηνιαίες Αναφορές", ex);
            return PageState.Failed;
        }
    }

    /// <summary>
    /// Η ζητούμενη λήψη ανακατευθύνεται στη στόχευσή μας — ο χρήστης δεν ρωτιέται.
    /// Όταν καμία λήψη δεν έχει ζητηθεί, η λήψη ακυρώνεται.
    /// </summary>
    private void OnDownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
    {
        // Copied to a local so the StateChanged closure completes this download's source even
        // after the finally block has cleared the field.
        var tcs = _download;
        if (tcs == null || _target == null)
        {
            // Any download that starts outside DownloadDigitalFileAsync is cancelled.
            e.Cancel = true;
            return;
        }
        // Setting ResultFilePath and Handled saves straight to the target path without showing the
        // default download UI.
        e.ResultFilePath = _target;
        e.Handled = true;
        var op = e.DownloadOperation;
        // Η διακοπή σημαδεύεται ώστε να πέσει γρήγορα, όχι να κολλήσει 45″.
        op.StateChanged += (_, _) =>
        {
            // Other states, such as still in progress, are ignored; only completion or
            // interruption settles the wait.
            if (op.State == CoreWebView2DownloadState.Completed)
                tcs.TrySetResult(true);
            else if (op.State == CoreWebView2DownloadState.Interrupted)
                tcs.TrySetException(new ReportBrowserException($"Η λήψη διακόπηκε ({op.InterruptReason})"));
        };
    }

    /// <summary>
    /// Declared async void because it is an event handler. Every exception is caught and logged; a
    /// failed copy leaves the wait to the other path or to the 45-second timeout.
    /// </summary>
    private async void OnResponse(object? sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
    {
        var tcs = _download;
        var target = _target;
        // Acts only while a download is awaited and not yet settled, so responses seen during
        // ordinary browsing are ignored.
        if (tcs == null || target == null || tcs.Task.IsCompleted)
            return;
        try
        {
            var headers = e.Response.Headers;
            var type = headers.Contains("Content-Type") ? headers.GetHeader("Content-Type") : "";
            var disp = headers.Contains("Content-Disposition") ? headers.GetHeader("Content-Disposition") : "";
            // Μόνο inline PDF· το attachment το χειρίζεται το DownloadStarting.
            if (!type.Contains("application/pdf", StringComparison.OrdinalIgnoreCase)
                || disp.Contains("attachment", StringComparison.OrdinalIgnoreCase))
                return;
            using var stream = await e.Response.GetContentAsync();
            // Checked again after the await, because the DownloadStarting path may have finished
            // the download in the meantime.
            if (stream == null || tcs.Task.IsCompleted)
                return;
            // File.Create overwrites the target, and the source is completed only after the whole
            // body has been copied.
            using (var fs = File.Create(target))
                await stream.CopyToAsync(fs);
            tcs.TrySetResult(true);
        }
        catch (Exception ex)
        {
            _log.Error("Ανάγνωση PDF από τη σελίδα", ex);
        }
    }

    // ---------- helpers ----------

    private static bool IsPdf(string path)
    {
        // Reads the first five bytes and compares them with the ASCII header %PDF-. A missing
        // file, a file shorter than five bytes, or one that cannot be read counts as not a PDF.
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length < 5)
                return false;
            Span<byte> magic = stackalloc byte[5];
            using var fs = File.OpenRead(path);
            return fs.Read(magic) == 5 && magic.SequenceEqual("%PDF-"u8);
        }
        catch { return false; }
    }

    /// <summary>
    /// offsetParent is null for an element hidden by display:none, so a present but hidden
    /// drop-down yields false.
    /// </summary>
    private static string Visible(string selector)
        => $"(() => {{ const s = document.querySelector({Js(selector)}); return !!s && s.offsetParent !== null; }})()";

    /// <summary>
    /// Each option comes back as a [value, trimmed text] pair. Rows with an empty value or a value
    /// containing ? are dropped: ['2024', '2024'] is kept, ['?', ''] is not. A missing select or a
    /// failed script gives null.
    /// </summary>
    private async Task<IReadOnlyList<SelectOption>?> OptionsAsync(string selector, CancellationToken ct)
    {
        var json = $"(() => {{ const s = document.querySelector({Js(selector)}); return s ? " +
                   "Array.from(s.options).map(o => [o.value, o.textContent.trim()]) : null; })()";
        var raw = await EvalAsync<string[][]>(json, ct);
        return raw?
            .Where(r => r.Length == 2 && r[0].Length > 0 && !r[0].Contains("?")) // Missing data
            .Select(r => new SelectOption(r[0], r[1]))
            .ToList();
    }

    private async Task SelectAsync(string selector, SelectOption o, CancellationToken ct)
    {
        // Picks the option by exact value and fires a bubbling change event so the page reacts. A
        // missing select or value throws and names the option's label.
        var script = $@"(() => {{
  const s = document.querySelector({Js(selector)});
  if (!s) return false;
  const opt = Array.from(s.options).find(x => x.value === {Js(o.Value)});
  if (!opt) return false;
  s.value = opt.value;
  s.dispatchEvent(new Event('change', {{ bubbles: true }}));
  return true;
}})()";
        if (!await EvalAsync<bool>(script, ct))
            throw new ReportBrowserException($"Δεν επιλέχθηκε «{o.Label}» στη λίστα");
        await Task.Delay(AfterSelect, ct); // ng-show/disabled του Angular προλαβαίνει
    }

    private async Task NavigateAsync(string url, CancellationToken ct)
    {
        // A fresh source for each navigation means a completion left over from an earlier one
        // cannot end this wait.
        _navDone = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A URL that differs only in its #fragment stays in the same document, which raises no
        // NavigationCompleted; the caller's wait for the page's content follows.
        if (url.Contains("#") && (Core.Source ?? "").Split('#')[0] == url.Split('#')[0])
            _navDone.TrySetResult(true);
        Core.Navigate(url);
        // Throws after 25 seconds without completion; cancellation surfaces as
        // OperationCanceledException instead.
        var finished = await Task.WhenAny(_navDone.Task, Task.Delay(PageTimeout, ct));
        ct.ThrowIfCancellationRequested();
        if (finished != _navDone.Task)
            throw new ReportBrowserException("Η σελίδα της ΑΑΔΕ δεν απάντησε");
    }

    /// <summary>
    /// Evaluates the condition every 400 ms until it yields true or the timeout passes. A script
    /// error counts as false, because EvalAsync returns default.
    /// </summary>
    private async Task<bool> WaitForAsync(string jsCondition, TimeSpan timeout, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            if (await EvalAsync<bool>(jsCondition, ct))
                return true;
            await Task.Delay(400, ct);
        }
        return false;
    }

    /// <summary>
    /// ExecuteScriptAsync returns the script's result as JSON, with undefined reported as null.
    /// Script exceptions, a null result and JSON that does not fit T all yield default, which
    /// callers of the bool form see as false. Only cancellation propagates.
    /// </summary>
    private async Task<T?> EvalAsync<T>(string script, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        string res;
        try
        {
            res = await Core.ExecuteScriptAsync(script);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return default;
        }
        if (string.IsNullOrEmpty(res) || res == "null")
            return default;
        try
        {
            return JsonSerializer.Deserialize<T>(res);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    /// <summary>
    /// Produces a double-quoted JSON string literal, which is also a valid JavaScript string
    /// literal, for embedding values in scripts.
    /// </summary>
    private static string Js(string s) => JsonSerializer.Serialize(s);

    // Το πιο εσωτερικό ορατό στοιχείο με κείμενο ακριβώς «Ψηφιακό αρχείο».
    private static readonly string FindDigitalFile =
        "(() => {" +
        "  const norm = s => (s || '').replace(/\\s+/g, ' ').trim();" +
        $"  const all = Array.from(document.querySelectorAll('a, button, span, div, td, li, p'))" +
        $"    .filter(e => e.offsetParent !== null && norm(e.textContent) === {Js(DigitalFileText)});" +
        $"  return all.find(e => !Array.from(e.children).some(c => norm(c.textContent) === {Js(DigitalFileText)})) || null;" +
        "})()";
}
