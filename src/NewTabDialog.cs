/*
 * Collects the settings for a new session in a modal dialog: a name, an agent from QuickAgents, a
 * custom command, a remote-control flag, and, for Pro, a working folder and a permission mode. The
 * constructor lays out the controls at positions scaled from 96 dpi. It wires the agent list so
 * that choosing an agent turns the command box and remote checkbox on or off. It also blocks OK
 * while the name is empty. After ShowDialog returns OK, callers read the public properties, which
 * return neutral values for controls that do not apply.
 */
namespace memo_gallebex3;

/// <summary>새 세션: 이름·종류·명령, Pro면 작업 폴더·권한 모드까지.</summary>
internal sealed class NewTabDialog : Form
{
    // (값, 라벨) — BuildCmd가 아는 에이전트. 편집 바 ＋ 세션 ▾ 목록과 이 창의 종류 목록.
    public static readonly (string, string)[] QuickAgents =
    [
        ("gallebex", "Gallebex Code"), ("codex", "Codex CLI"), ("gemini", "Gemini CLI"),
        ("copilot", "GitHub Copilot"), ("opencode", "OpenCode"), ("qwen", "Qwen Code"),
        ("custom", "직접 입력 명령"),
    ];

    /// <summary>
    /// Fill colour of the OK button.
    /// </summary>
    private static readonly Color Accent = Color.FromArgb(37, 99, 235);

    private readonly float _sc;   // DPI 배율(96dpi 기준)
    /// <summary>
    /// Scales a 96-dpi layout value; at 144 dpi _sc is 1.5, so S(24) gives 36.
    /// </summary>
    private int S(int v) => (int)Math.Round(v * _sc);

    private readonly TextBox _name, _custom, _dir;
    private readonly ComboBox _agent, _mode;
    private readonly CheckBox _remote;
    private readonly bool _pro;
    private readonly string _defMode;

    public string TabName => _name.Text.Trim();
    /// <summary>
    /// An index of -1 (no selection) is clamped to 0, so the first agent is returned.
    /// </summary>
    public string Agent => QuickAgents[Math.Max(0, _agent.SelectedIndex)].Item1;
    /// <summary>
    /// Empty for every agent except "custom", even if text was typed before switching.
    /// </summary>
    public string Custom => Agent == "custom" ? _custom.Text.Trim() : "";
    /// <summary>
    /// Non-Pro users always get an empty folder, whatever the box holds.
    /// </summary>
    public string WorkDir => _pro ? _dir.Text.Trim() : "";
    /// <summary>
    /// Without Pro this returns the mode passed to the constructor unchanged, even if it is not
    /// listed in MainForm.PermModes.
    /// </summary>
    public string Mode => _pro && _mode.SelectedIndex >= 0 ? MainForm.PermModes[_mode.SelectedIndex].Item1 : _defMode;
    /// <summary>
    /// Requires Enabled as well as Checked, so a stale check from another agent never counts.
    /// </summary>
    public bool Remote => _remote.Enabled && _remote.Checked;

    public NewTabDialog(string name, string mode, int dpi, bool isPro)
    {
        _sc = dpi / 96f; _pro = isPro; _defMode = mode;
        Text = "새 세션";
        FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; BackColor = Color.White;
        Font = new Font("맑은 고딕", 9.75f); AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(S(400), S(436));

        void Cap(string text, int y) => Controls.Add(new Label { Text = text, AutoSize = true, Location = new Point(S(24), S(y)), ForeColor = Color.Gray });
        TextBox Box(string text, int y, int w = 352)
        {
            // A multiline box with no word wrap still shows one line at a fixed height of 27.
            var b = new TextBox { Text = text, Multiline = true, WordWrap = false, Bounds = new Rectangle(S(24), S(y), S(w), S(27)) };
            Controls.Add(b);
            return b;
        }
        ComboBox Combo(int y, IEnumerable<string> items)
        {
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(S(24), S(y), S(352), S(27)) };
            foreach (string s in items) c.Items.Add(s);
            Controls.Add(c);
            return c;
        }

        Cap("세션 이름", 20);
        _name = Box(name, 42);
        _name.SelectAll();
        Cap("종류", 82);
        _agent = Combo(104, QuickAgents.Select(a => a.Item2));
        Cap("실행할 명령 (직접 입력일 때)", 144);
        _custom = Box("", 166);
        _remote = new CheckBox { Text = "원격 제어 켜기 (--remote-control)", AutoSize = true, Location = new Point(S(24), S(206)) };
        Controls.Add(_remote);

        // 작업 폴더 · 권한 모드 = Pro 기능 — 무료면 잠가 둔다.
        Cap(Pro.Label("작업 폴더"), 244);
        _dir = Box("", 266, 262);
        var browse = new Button { Text = "찾아보기", Bounds = new Rectangle(S(294), S(266), S(82), S(27)), FlatStyle = FlatStyle.System };
        browse.Click += (_, _) =>
        {
            using var f = new FolderBrowserDialog { SelectedPath = _dir.Text };
            if (f.ShowDialog(this) == DialogResult.OK) _dir.Text = f.SelectedPath;
        };
        Controls.Add(browse);
        Cap(Pro.Label("권한 모드"), 306);
        _mode = Combo(328, MainForm.PermModes.Select(m => m.Item2));
        // An unknown mode gives FindIndex -1, which is clamped to the first permission mode.
        _mode.SelectedIndex = Math.Max(0, Array.FindIndex(MainForm.PermModes, m => m.Item1 == mode));
        // For non-Pro users these stay visible but locked; WorkDir and Mode ignore them anyway.
        _dir.Enabled = browse.Enabled = _mode.Enabled = isPro;

        var ok = new Button
        {
            Text = "만들기", Bounds = new Rectangle(S(24), S(380), S(150), S(36)), FlatStyle = FlatStyle.Flat, BackColor = Accent,
            ForeColor = Color.White, Font = new Font("맑은 고딕", 10f, FontStyle.Bold), Cursor = Cursors.Hand, DialogResult = DialogResult.OK
        };
        ok.FlatAppearance.BorderSize = 0;
        Controls.Add(ok);
        var cancel = new Button { Text = "취소", Bounds = new Rectangle(S(184), S(380), S(90), S(36)), FlatStyle = FlatStyle.System, DialogResult = DialogResult.Cancel };
        Controls.Add(cancel);
        AcceptButton = ok; CancelButton = cancel;
        // 이름이 비면 닫지 않는다.
        FormClosing += (_, e) =>
        {
            // Only an OK close with a blank trimmed name is stopped; Cancel and the window's close
            // button always go through.
            if (DialogResult != DialogResult.OK || TabName.Length > 0) return;
            // Resetting DialogResult to None keeps the modal dialog open so the user can fix the
            // name.
            e.Cancel = true; DialogResult = DialogResult.None; _name.Focus();
        };

        // 종류에 따라: 명령은 직접 입력만, 원격 제어는 Gallebex만.
        _agent.SelectedIndexChanged += (_, _) =>
        {
            _custom.Enabled = Agent == "custom";
            // The chained assignment sets both flags to the same value, so choosing gallebex
            // enables the box and checks it, and any other agent clears it.
            _remote.Enabled = _remote.Checked = Agent == "gallebex";
        };
        // The handler above is wired first, so this change from -1 to 0 runs it and sets the
        // initial enabled states.
        _agent.SelectedIndex = 0;
    }
}
