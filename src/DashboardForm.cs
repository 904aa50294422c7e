/*
 * Non-modal list of sessions showing name, state, agent and folder. It pulls the tab list through
 * the _tabs delegate on each RefreshRows, and it reports a chosen row through _pick on a
 * double-click, Enter or the button. Rows are updated in place, so the selection survives each
 * refresh.
 */
namespace memo_gallebex3;

/// <summary>에이전트 보기: 세션별 상태·종류·폴더. 열어 둔 동안 MainForm이 RefreshRows로 갱신.</summary>
internal sealed class DashboardForm : Form
{
    private static readonly Color Accent = Color.FromArgb(37, 99, 235);

    private readonly float _sc;   // DPI 배율(96dpi 기준)
    private int S(int v) => (int)Math.Round(v * _sc);

    private readonly Func<IReadOnlyList<TabInfo>> _tabs;
    private readonly Action<TabInfo> _pick;
    private readonly ListView _list;

    public DashboardForm(Func<IReadOnlyList<TabInfo>> tabs, Action<TabInfo> pick, int dpi)
    {
        _sc = dpi / 96f; _tabs = tabs; _pick = pick;
        Text = "에이전트 보기";
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; BackColor = Color.White;
        Font = new Font("맑은 고딕", 9.75f); AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(S(600), S(320));
        MinimumSize = new Size(S(360), S(200));

        _list = new ListView
        {
            View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
            HeaderStyle = ColumnHeaderStyle.Nonclickable, BorderStyle = BorderStyle.None,
            Bounds = new Rectangle(S(12), S(12), S(576), S(248)),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        _list.Columns.Add("세션", S(150));
        _list.Columns.Add("상태", S(80));
        _list.Columns.Add("에이전트", S(120));
        _list.Columns.Add("폴더", S(220));
        _list.DoubleClick += (_, _) => Pick();
        _list.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; Pick(); } };
        Controls.Add(_list);

        var go = new Button
        {
            Text = "이동", Bounds = new Rectangle(S(12), S(272), S(120), S(36)), FlatStyle = FlatStyle.Flat, BackColor = Accent,
            ForeColor = Color.White, Font = new Font("맑은 고딕", 10f, FontStyle.Bold), Cursor = Cursors.Hand,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left
        };
        go.FlatAppearance.BorderSize = 0;
        go.Click += (_, _) => Pick();
        Controls.Add(go);

        RefreshRows();
        // The first row is selected at the start, so the button works without a click.
        if (_list.Items.Count > 0) _list.Items[0].Selected = true;
    }

    private void Pick()
    {
        // Does nothing when no row is selected. The row's Tag is the TabInfo that RefreshRows
        // stored there.
        if (_list.SelectedItems.Count > 0) _pick((TabInfo)_list.SelectedItems[0].Tag);
    }

    /// <summary>바뀐 칸만 고친다 — 선택(TabInfo 기준)은 그대로.</summary>
    public void RefreshRows()
    {
        var tabs = _tabs();
        // The selected TabInfo is remembered by reference before the rows are rewritten.
        var sel = _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag : null;
        while (_list.Items.Count > tabs.Count) _list.Items.RemoveAt(_list.Items.Count - 1);
        for (int i = 0; i < tabs.Count; i++)
        {
            var t = tabs[i];
            // HookState 1 shows as working, 3 as waiting for permission and anything else as idle.
            // The agent column shows the display name from NewTabDialog.QuickAgents, or the raw
            // agent id when there is no match, because FirstOrDefault on a tuple yields a null
            // Item2.
            string[] cells =
            [
                t.Name,
                t.HookState switch { 1 => "작업 중", 3 => "권한 대기", _ => "대기" },
                NewTabDialog.QuickAgents.FirstOrDefault(a => a.Item1 == t.Agent).Item2 ?? t.Agent,
                t.WorkDir
            ];
            // Rows are reused by position and only missing ones are added, after the extra rows
            // have been trimmed above. With 3 rows and 5 tabs, rows 0–2 are rewritten and two are
            // appended.
            var it = i < _list.Items.Count ? _list.Items[i] : _list.Items.Add(new ListViewItem(cells));
            it.Tag = t;
            // Only cells whose text changed are written.
            for (int c = 0; c < cells.Length; c++)
                if (it.SubItems[c].Text != cells[c]) it.SubItems[c].Text = cells[c];
            // The selection is reapplied only when a row was selected before, and it moves to the
            // row that now holds the same TabInfo.
            if (sel != null && it.Selected != (t == sel)) it.Selected = t == sel;
        }
    }
}
