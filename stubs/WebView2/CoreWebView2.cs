// Stand-in for Microsoft's Edge WebView2 control (Windows only), part 2 of 3, so the app runs under Mono:
// the core object and its small types, with only the members the app calls. It renders no web content.
// It keeps a navigation history and raises SourceChanged and NavigationCompleted after each navigation,
// on the UI thread. A page of a mapped virtual host whose file exists (term.html) is played by the
// stand-in (TermText plus the control's input); a missing file shows as not found; any other address
// only shows itself. Scripts run in Jint against `term` on the term page only. Settings are stored only.
using System.Text.Json;
using Jint;
using View = Microsoft.Web.WebView2.WinForms.WebView2;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

public sealed class CoreWebView2Environment
{
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder)
        => Task.FromResult(new CoreWebView2Environment());
}

public sealed class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool IsPinchZoomEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
}

public sealed class CoreWebView2WebMessageReceivedEventArgs(string message) : EventArgs
{
    public string TryGetWebMessageAsString() => message;
}

public sealed class CoreWebView2SourceChangedEventArgs : EventArgs;
public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs;

public sealed class CoreWebView2
{
    readonly View _view;
    readonly SynchronizationContext _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
    readonly Dictionary<string, string> _hosts = new(StringComparer.OrdinalIgnoreCase);
    readonly List<string> _history = [];
    int _pos = -1, _nav;
    string _loaded = "", _page = ""; // loaded address; text of a page other than term
    string? _last;                   // last message posted other than "o"
    Engine? _js;
    internal TermText? Term;         // set while the term page is loaded

    internal CoreWebView2(View view) => _view = view;

    public CoreWebView2Settings Settings { get; } = new();
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    public string Source => _pos < 0 ? "about:blank" : _history[_pos];
    public bool CanGoBack => _pos > 0;
    public bool CanGoForward => _pos < _history.Count - 1;

    /// <summary>What the pane shows, and the control's Text.</summary>
    internal string Text => Term == null ? _page : Term + (_last == null ? "" : "\n" + _last);

    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        => _hosts[hostName] = folderPath;

    public void Navigate(string uri)
    {
        var u = new Uri(uri); // a bad address throws here
        _history.RemoveRange(_pos + 1, _history.Count - _pos - 1);
        _history.Add(u.AbsoluteUri);
        _pos++;
        Load();
    }

    public void GoBack() { if (CanGoBack) { _pos--; Load(); } }
    public void GoForward() { if (CanGoForward) { _pos++; Load(); } }
    public void Reload() { if (_pos >= 0) Load(); }

    // Loads Source later on the UI thread, as WebView2 does; a newer navigation cancels an older one.
    void Load()
    {
        int id = ++_nav;
        Ui(() =>
        {
            if (id != _nav) return;
            var src = Source;
            bool changed = src != _loaded;
            _loaded = src; _last = null; _js = null; Term = null; _page = src;
            var u = new Uri(src);
            if (_hosts.TryGetValue(u.Host, out var dir))
            {
                if (File.Exists(Path.Combine(dir, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/')))) Term = new();
                else _page = "404 Not Found: " + src;
            }
            _view.Invalidate();
            if (changed) SourceChanged?.Invoke(this, new());
            NavigationCompleted?.Invoke(this, new());
            _view.PageLoaded();
        });
    }

    /// <summary>The page's side: "o" is written to the terminal, "pastetext" is typed, the rest is shown as is.</summary>
    public void PostWebMessageAsString(string webMessageAsString)
    {
        if (Term == null) return;
        try
        {
            using var doc = JsonDocument.Parse(webMessageAsString);
            var r = doc.RootElement;
            string? k = r.TryGetProperty("k", out var kk) && kk.ValueKind == JsonValueKind.String ? kk.GetString() : null;
            if (k == "o") { Term.Write(Convert.FromBase64String(r.GetProperty("d").GetString() ?? "")); _view.Invalidate(); return; }
            if (k == "pastetext") Send(new { k = "i", d = (r.GetProperty("text").GetString() ?? "").Replace("\r\n", "\r").Replace('\n', '\r') });
            if (k == "focusterm") _view.Focus();
        }
        catch { }
        _last = webMessageAsString;
        _view.Invalidate();
    }

    /// <summary>Runs the script in Jint; answers its result as JSON, "null" for undefined or an error.</summary>
    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        string res;
        try
        {
            _js ??= Term == null ? new Engine() : new Engine().SetValue("term", Term);
            var j = new Jint.Native.Json.JsonSerializer(_js).Serialize(_js.Evaluate(javaScript));
            res = j.IsString() ? j.AsString() : "null";
        }
        catch { res = "null"; }
        _view.Invalidate();
        return Task.FromResult(res);
    }

    /// <summary>A page message to the app (term page only), raised later on the UI thread.</summary>
    internal void Send(object msg)
    {
        if (Term == null) return;
        var s = JsonSerializer.Serialize(msg);
        Ui(() => WebMessageReceived?.Invoke(this, new(s)));
    }

    void Ui(Action a) => _ui.Post(_ => { if (!_view.IsDisposed) a(); }, null);
}
