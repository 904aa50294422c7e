/*
 * Modal editor for the memo shown while the screen is covered, read back through DecoyText after
 * an OK result. Incoming text is first normalised to \n and then widened to \r\n for the TextBox,
 * so mixed input such as "a\r\nb\nc" becomes "a\r\nb\r\nc" without doubling \r, and DecoyText
 * turns it back into \n.
 */
namespace memo_gallebex3;

/// <summary>가림막(위장 화면)에 보일 메모 글 편집.</summary>
internal sealed class DecoyEditDialog : Form
{
    private static readonly Color Accent = Color.FromArgb(37, 99, 235);

    private readonly float _sc;   // DPI 배율(96dpi 기준)
    private int S(int v) => (int)Math.Round(v * _sc);

    private readonly TextBox _box;

    // 저장은 \n 줄바꿈 (웹 페이지가 그대로 쓴다).
    public string DecoyText => _box.Text.Replace("\r\n", "\n");

    public DecoyEditDialog(string text, int dpi)
    {
        _sc = dpi / 96f;
        Text = "가림막 메모 편집";
        FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; BackColor = Color.White;
        Font = new Font("맑은 고딕", 9.75f); AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(S(420), S(380));

        Controls.Add(new Label { Text = "화면을 가릴 때 보일 메모", AutoSize = true, Location = new Point(S(24), S(20)), ForeColor = Color.Gray });
        // 여러 줄 — Enter는 줄바꿈이라 AcceptButton 없음.
        _box = new TextBox
        {
            Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"), Multiline = true, AcceptsReturn = true,
            ScrollBars = ScrollBars.Vertical, Bounds = new Rectangle(S(24), S(42), S(372), S(262))
        };
        Controls.Add(_box);
        Shown += (_, _) => _box.Select(_box.TextLength, 0);   // 전체 선택 해제 — 한 글자에 다 지워지지 않게

        // OK and Cancel close the dialog through DialogResult, and Escape cancels through
        // CancelButton.
        var ok = new Button
        {
            Text = "저장", Bounds = new Rectangle(S(24), S(322), S(120), S(36)), FlatStyle = FlatStyle.Flat, BackColor = Accent,
            ForeColor = Color.White, Font = new Font("맑은 고딕", 10f, FontStyle.Bold), Cursor = Cursors.Hand, DialogResult = DialogResult.OK
        };
        ok.FlatAppearance.BorderSize = 0;
        Controls.Add(ok);
        var cancel = new Button { Text = "취소", Bounds = new Rectangle(S(154), S(322), S(90), S(36)), FlatStyle = FlatStyle.System, DialogResult = DialogResult.Cancel };
        Controls.Add(cancel);
        CancelButton = cancel;
    }
}
