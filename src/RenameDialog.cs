/*
 * Shows a reusable modal prompt for one line of text, such as a new name, an address or a
 * workspace name. The window title, the label and the starting text come from the caller. Its
 * layout is scaled from 96 dpi. NewName returns the trimmed text after the dialog closes.
 */
namespace memo_gallebex3;

/// <summary>한 줄 입력 (이름 바꾸기 · 주소 · 워크스페이스 이름).</summary>
internal sealed class RenameDialog : Form
{
    private static readonly Color Accent = Color.FromArgb(37, 99, 235);

    private readonly float _sc;   // DPI 배율(96dpi 기준)
    private int S(int v) => (int)Math.Round(v * _sc);

    private readonly TextBox _box;

    /// <summary>
    /// Unlike the new-session dialog, nothing stops OK with blank text, so callers may receive an
    /// empty string.
    /// </summary>
    public string NewName => _box.Text.Trim();

    public RenameDialog(string text, string title, string prompt, int dpi)
    {
        _sc = dpi / 96f;
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; BackColor = Color.White;
        Font = new Font("맑은 고딕", 9.75f); AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(S(380), S(160));

        Controls.Add(new Label { Text = prompt, AutoSize = true, Location = new Point(S(24), S(20)), ForeColor = Color.Gray });
        _box = new TextBox
        {
            Text = text, Multiline = true, WordWrap = false, // Win11 TextBox 세로 가운데 정렬 픽스
            Bounds = new Rectangle(S(24), S(42), S(332), S(27))
        };
        Controls.Add(_box);
        // Pre-selects the starting text so that typing replaces it.
        _box.SelectAll();

        var ok = new Button
        {
            Text = "확인", Bounds = new Rectangle(S(24), S(98), S(120), S(36)), FlatStyle = FlatStyle.Flat, BackColor = Accent,
            ForeColor = Color.White, Font = new Font("맑은 고딕", 10f, FontStyle.Bold), Cursor = Cursors.Hand, DialogResult = DialogResult.OK
        };
        ok.FlatAppearance.BorderSize = 0;
        Controls.Add(ok);
        var cancel = new Button { Text = "취소", Bounds = new Rectangle(S(154), S(98), S(90), S(36)), FlatStyle = FlatStyle.System, DialogResult = DialogResult.Cancel };
        Controls.Add(cancel);
        // Enter accepts and Escape cancels without touching the mouse.
        AcceptButton = ok; CancelButton = cancel;
    }
}
