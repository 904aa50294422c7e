// Stand-in for Microsoft's Edge WebView2 control (Windows only), part 1 of 3, so the app runs under Mono:
// the WinForms control. It renders no web content: it paints its page's text, which Text mirrors (on the
// term page the terminal's text and a last line with the last other message the app posted; elsewhere
// the address). On the term page it plays the page: "ready" once loaded and shown and "r" on resize, with
// columns and rows from a fixed 8×17 px cell; "focus" on a click or focus, "blur" when the keyboard
// leaves; "i" for keys and every typed character; "nav" for the keys the page hands to the app; "paste"
// for Ctrl+V; "copy" for Ctrl+C over a selection. Tests drive it through TypeText, PressKey, ClickPage
// and LeavePage; the messages reach the app later, on the UI thread.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    static readonly Size Cell = new(8, 17);
    bool _ready, _focus; // ready posted for this page; page has the keyboard
    int _cols, _rows;

    public WebView2() { DoubleBuffered = true; ResizeRedraw = true; }

    public CoreWebView2 CoreWebView2 { get; private set; } = null!;
    public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
    public override string Text { get => CoreWebView2?.Text ?? ""; set { } }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        CoreWebView2 ??= new(this);
        return Task.CompletedTask;
    }

    // ---- the page's side, callable by tests ----
    internal void TypeText(string s) => CoreWebView2?.Send(new { k = "i", d = s });

    /// <summary>Sends what a terminal sends for the key; false when the page does not take it.</summary>
    internal bool PressKey(Keys k)
    {
        var sel = CoreWebView2?.Term?.GetSelection() ?? "";
        if (k == (Keys.Control | Keys.V)) { CoreWebView2?.Send(new { k = "paste" }); return true; }
        if (k == (Keys.Control | Keys.C) && sel != "") { CoreWebView2?.Send(new { k = "copy", text = sel }); return true; }
        if (NavOf(k) is { } nav) { CoreWebView2?.Send(nav); return true; }
        string? d = k switch
        {
            Keys.Enter => "\r",
            Keys.Back => "\x7f",
            Keys.Tab => "\t",
            Keys.Shift | Keys.Tab => "\x1b[Z",
            Keys.Escape => "\x1b",
            Keys.Up => "\x1b[A",
            Keys.Down => "\x1b[B",
            Keys.Right => "\x1b[C",
            Keys.Left => "\x1b[D",
            _ when (k & Keys.Modifiers) == Keys.Control && (k & Keys.KeyCode) is >= Keys.A and <= Keys.Z
                => ((char)(k - Keys.Control - Keys.A + 1)).ToString(), // Ctrl+C → \x03
            _ => null,
        };
        if (d != null) TypeText(d);
        return d != null;
    }

    /// <summary>The page's navOf: a key it hands to the app as a "nav" message, else null.</summary>
    static object? NavOf(Keys k)
    {
        Keys code = k & Keys.KeyCode;
        return (k & Keys.Modifiers, code) switch
        {
            (Keys.Control, Keys.Tab) => new { k = "nav", a = "next" },
            (Keys.Control | Keys.Shift, Keys.Tab) => new { k = "nav", a = "prev" },
            (Keys.Control, Keys.D0) => new { k = "nav", a = "last" },
            (Keys.Control, >= Keys.D1 and <= Keys.D9) => new { k = "nav", a = "idx", n = code - Keys.D0 },
            (Keys.Alt, Keys.Left or Keys.Right or Keys.Up or Keys.Down) => new { k = "nav", a = "dir", d = code.ToString().ToLowerInvariant() },
            (Keys.Alt, Keys.Z) => new { k = "nav", a = "zoom" },
            (Keys.Control | Keys.Shift, Keys.D) => new { k = "nav", a = "dup" },
            (Keys.Control | Keys.Shift, Keys.L) => new { k = "nav", a = "preset" },
            (Keys.None, Keys.F2) => new { k = "nav", a = "rename" },
            _ => null,
        };
    }

    internal void ClickPage() { _focus = false; Focus(); HasKeyboard(true); }
    internal void LeavePage() => HasKeyboard(false);

    void HasKeyboard(bool on)
    {
        if (_focus == on) return;
        _focus = on;
        CoreWebView2?.Send(new { k = on ? "focus" : "blur" });
    }

    internal void PageLoaded() { _ready = false; TryReady(); }

    void TryReady()
    {
        if (_ready || CoreWebView2?.Term == null || !Visible) return;
        _ready = true;
        Fit("ready");
    }

    void Fit(string k)
    {
        int c = Math.Max(2, Width / Cell.Width), r = Math.Max(1, Height / Cell.Height);
        if (k == "r" && c == _cols && r == _rows) return;
        _cols = c; _rows = r;
        CoreWebView2.Send(new { k, c, r });
    }

    // ---- WinForms plumbing ----
    protected override bool IsInputKey(Keys keyData) => (keyData & Keys.Alt) == 0 || NavOf(keyData) != null;
    protected override bool IsInputChar(char charCode) => true; // all typing goes to the page, not to menu mnemonics
    protected override void OnKeyDown(KeyEventArgs e) { base.OnKeyDown(e); if (!e.Handled && PressKey(e.KeyData)) e.Handled = e.SuppressKeyPress = true; }
    protected override void OnKeyPress(KeyPressEventArgs e) { base.OnKeyPress(e); if (!e.Handled && !char.IsControl(e.KeyChar)) TypeText(e.KeyChar.ToString()); }
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); ClickPage(); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); if (MouseButtons == MouseButtons.None) HasKeyboard(true); } // a click says it itself
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); LeavePage(); }
    protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); TryReady(); }
    protected override void OnResize(EventArgs e) { base.OnResize(e); if (_ready && CoreWebView2?.Term != null) Fit("r"); else TryReady(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var lines = Text.Split('\n');
        var tail = lines.Skip(Math.Max(0, lines.Length - Math.Max(1, Height / Cell.Height)));
        TextRenderer.DrawText(e.Graphics, string.Join("\n", tail), Font, ClientRectangle, ForeColor, TextFormatFlags.NoPrefix);
    }
}
