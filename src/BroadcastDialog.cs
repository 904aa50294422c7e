/*
 * Modal dialog that collects one message and a set of target sessions, which the caller reads
 * through Message and SelectedIds after an OK result. Every size and position goes through S,
 * which scales 96-dpi design pixels by the DPI passed in, because automatic scaling is turned off.
 */
namespace memo_gallebex3;

/// <summary>여러 세션에 한 메시지 보내기.</summary>
internal sealed class BroadcastDialog : Form
{
    private static readonly Color Accent = Color.FromArgb(37, 99, 235);

    private readonly float _sc;   // DPI 배율(96dpi 기준)
    /// <summary>
    /// S rounds v times the scale. At 144 dpi the scale is 1.5, so S(24) is 36 and S(372) is 558.
    /// </summary>
    private int S(int v) => (int)Math.Round(v * _sc);

    private readonly TextBox _msg;
    private readonly List<CheckBox> _checks = [];

    public string Message => _msg.Text;
    /// <summary>
    /// Ids come from each check box's Tag, in the order the tabs were enumerated. Disabled boxes
    /// start unchecked and cannot be ticked, so sessions that are not ready are left out.
    /// </summary>
    public List<string> SelectedIds => _checks.Where(c => c.Checked).Select(c => (string)c.Tag).ToList();

    public BroadcastDialog(IEnumerable<(string Id, string Name, bool Ready)> tabs, int dpi)
    {
        _sc = dpi / 96f;
        Text = "여러 AI에게 보내기";
        FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; BackColor = Color.White;
        Font = new Font("맑은 고딕", 9.75f); AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(S(420), S(420));

        Controls.Add(new Label { Text = "보낼 메시지", AutoSize = true, Location = new Point(S(24), S(20)), ForeColor = Color.Gray });
        // 여러 줄 — Enter는 줄바꿈이라 AcceptButton 없음.
        _msg = new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Bounds = new Rectangle(S(24), S(42), S(372), S(130)) };
        Controls.Add(_msg);

        Controls.Add(new Label { Text = "받을 세션", AutoSize = true, Location = new Point(S(24), S(188)), ForeColor = Color.Gray });
        var list = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BorderStyle = BorderStyle.FixedSingle,
            Bounds = new Rectangle(S(24), S(210), S(372), S(132)), Padding = new Padding(S(4))
        };
        // 준비 안 된 세션은 고를 수 없다.
        foreach (var (id, name, ready) in tabs)
        {
            // A ready session starts checked. One that is not ready gets a suffix and is unchecked
            // and disabled, so the user cannot select it.
            var c = new CheckBox { Text = ready ? name : name + "  (준비 중)", Tag = id, Checked = ready, Enabled = ready, AutoSize = true };
            _checks.Add(c);
            list.Controls.Add(c);
        }
        Controls.Add(list);

        // DialogResult on the buttons closes the dialog as OK or Cancel without a click handler,
        // and Escape maps to Cancel through CancelButton.
        var ok = new Button
        {
            Text = "보내기", Bounds = new Rectangle(S(24), S(362), S(120), S(36)), FlatStyle = FlatStyle.Flat, BackColor = Accent,
            ForeColor = Color.White, Font = new Font("맑은 고딕", 10f, FontStyle.Bold), Cursor = Cursors.Hand, DialogResult = DialogResult.OK
        };
        ok.FlatAppearance.BorderSize = 0;
        Controls.Add(ok);
        var cancel = new Button { Text = "취소", Bounds = new Rectangle(S(154), S(362), S(90), S(36)), FlatStyle = FlatStyle.System, DialogResult = DialogResult.Cancel };
        Controls.Add(cancel);
        CancelButton = cancel;
    }
}
