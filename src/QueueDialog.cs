/*
 * Lets the user pick one session and write a multi-line message to be sent to it later. The caller
 * passes the sessions, the currently selected id and whether the app is online. The online flag
 * only changes the status banner and the OK button's wording; both outcomes return OK. After the
 * dialog closes, callers read Message, TargetSessionId and TargetName, which come from the combo
 * box index mapped back into the stored session array.
 */
namespace memo_gallebex3;

/// <summary>나중에 보내기: 세션 하나에 보낼 메시지를 큐에 넣는다.</summary>
internal sealed class QueueDialog : Form
{
    private static readonly Color Accent = Color.FromArgb(37, 99, 235);

    private readonly float _sc;   // DPI 배율(96dpi 기준)
    private int S(int v) => (int)Math.Round(v * _sc);

    /// <summary>
    /// The combo box items are added in this array's order, so a combo index is also an index here.
    /// </summary>
    private readonly (string SessionId, string Name)[] _sessions;
    private readonly ComboBox _target;
    private readonly TextBox _msg;

    public string Message => _msg.Text;
    /// <summary>
    /// Returns an empty string when nothing is selected, which happens when the session list was
    /// empty.
    /// </summary>
    public string TargetSessionId => _target.SelectedIndex < 0 ? "" : _sessions[_target.SelectedIndex].SessionId;
    public string TargetName => _target.SelectedIndex < 0 ? "" : _sessions[_target.SelectedIndex].Name;

    public QueueDialog(IEnumerable<(string SessionId, string Name)> sessions, string selectedSessionId, bool online, int dpi)
    {
        _sc = dpi / 96f;
        // Turned into an array once, so later lookups by combo index always refer to the same
        // order.
        _sessions = sessions.ToArray();
        Text = "나중에 보내기";
        FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; BackColor = Color.White;
        Font = new Font("맑은 고딕", 9.75f); AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(S(420), S(360));

        Controls.Add(new Label
        {
            Text = online ? "● 온라인 — 바로 보내요" : "● 오프라인 — 온라인이 되면 보내요", AutoSize = true,
            Location = new Point(S(24), S(20)), Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold),
            ForeColor = online ? Color.FromArgb(26, 127, 55) : Color.FromArgb(153, 85, 0)
        });

        Controls.Add(new Label { Text = "받을 세션", AutoSize = true, Location = new Point(S(24), S(58)), ForeColor = Color.Gray });
        _target = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(S(24), S(80), S(372), S(27)) };
        foreach (var s in _sessions) _target.Items.Add(s.Name);
        // An unknown id makes FindIndex return -1, so the first session is picked; an empty list
        // leaves the selection at -1.
        if (_sessions.Length > 0) _target.SelectedIndex = Math.Max(0, Array.FindIndex(_sessions, s => s.SessionId == selectedSessionId));
        Controls.Add(_target);

        Controls.Add(new Label { Text = "메시지", AutoSize = true, Location = new Point(S(24), S(122)), ForeColor = Color.Gray });
        // 여러 줄 — Enter는 줄바꿈이라 AcceptButton 없음.
        _msg = new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Bounds = new Rectangle(S(24), S(144), S(372), S(140)) };
        Controls.Add(_msg);

        var ok = new Button
        {
            Text = online ? "보내기" : "보관하기", Bounds = new Rectangle(S(24), S(302), S(120), S(36)), FlatStyle = FlatStyle.Flat, BackColor = Accent,
            ForeColor = Color.White, Font = new Font("맑은 고딕", 10f, FontStyle.Bold), Cursor = Cursors.Hand, DialogResult = DialogResult.OK
        };
        ok.FlatAppearance.BorderSize = 0;
        Controls.Add(ok);
        var cancel = new Button { Text = "취소", Bounds = new Rectangle(S(154), S(302), S(90), S(36)), FlatStyle = FlatStyle.System, DialogResult = DialogResult.Cancel };
        Controls.Add(cancel);
        // Escape closes as Cancel; OK must be clicked, because Enter inserts a line break.
        CancelButton = cancel;
        // Puts the caret in the message box so the user can type at once.
        ActiveControl = _msg;
    }
}
