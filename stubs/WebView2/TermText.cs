// Stand-in for Microsoft's Edge WebView2 control (Windows only), part 3 of 3, so the app runs under Mono:
// the text of the term page's terminal. A minimal model, not xterm.js: escape sequences are left out,
// \n starts a new line, \r goes to column 0, \b back one column, printable characters are written at
// the cursor; no wrapping, colours or cursor moves. Its public members are the page's global `term`
// as the app's scripts see it through Jint (getSelection → GetSelection, buffer.active → Buffer.Active).
using System.Text;

namespace Microsoft.Web.WebView2.Core;

internal sealed class TermText
{
    readonly List<StringBuilder> _lines = [new()];
    readonly Decoder _utf8 = Encoding.UTF8.GetDecoder();
    int _row, _col, _esc; // _esc: 0 text, 1 after ESC, 2 CSI, 3 OSC/DCS string, 4 skip one char
    string _sel = "";

    internal void Write(byte[] b)
    {
        var cs = new char[b.Length + 2];
        int n = _utf8.GetChars(b, 0, b.Length, cs, 0); // keeps a split UTF-8 sequence for the next chunk
        for (int i = 0; i < n; i++) Put(cs[i]);
    }

    void Put(char ch)
    {
        switch (_esc)
        {
            case 1: _esc = ch == '[' ? 2 : ch is ']' or 'P' or '_' or '^' or 'X' ? 3 : ch is '(' or ')' or '*' or '+' or '#' or '%' ? 4 : 0; return;
            case 2: if (ch is >= '@' and <= '~') _esc = 0; return;
            case 3: if (ch == '\a') _esc = 0; else if (ch == '\x1b') _esc = 4; return; // BEL or ESC \ ends it
            case 4: _esc = 0; return;
        }
        switch (ch)
        {
            case '\x1b': _esc = 1; return;
            case '\n':
                if (++_row == _lines.Count) _lines.Add(new());
                if (_lines.Count > 5000) { _lines.RemoveAt(0); _row--; } // scrollback cap
                _col = 0; return;
            case '\r': _col = 0; return;
            case '\b': if (_col > 0) _col--; return;
            case < ' ' or (>= '\x7f' and <= '\x9f'): return;
        }
        var l = _lines[_row];
        if (_col < l.Length) l[_col] = ch; else l.Append(' ', _col - l.Length).Append(ch);
        _col++;
    }

    public override string ToString() => string.Join("\n", _lines);

    // ---- `term` for scripts ----
    public string GetSelection() => _sel;
    public void SelectAll() => _sel = ToString();
    public void SelectLines(int start, int end) => _sel = string.Join("\n", _lines.Skip(start).Take(end - start + 1));
    public void ScrollToLine(int line) { } // nothing scrolls here
    public void Reset() { _lines.Clear(); _lines.Add(new()); _row = _col = _esc = 0; _sel = ""; }
    public TermText Buffer => this;
    public TermText Active => this;
    public int Length => _lines.Count;
    public Line? GetLine(int i) => i >= 0 && i < _lines.Count ? new(_lines[i].ToString()) : null;

    public sealed class Line(string text)
    {
        public string TranslateToString(bool trimRight = false) => trimRight ? text.TrimEnd() : text;
    }
}
