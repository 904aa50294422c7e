/*
 * Builds the launch command line for each session and manages where sessions appear, either as one
 * selected tab or as panes on a grid of cells. Each TabInfo stores its grid cell (Col, Row,
 * ColSpan, RowSpan, Placed). The placement methods write these values and RelayoutView turns them
 * into pixel bounds through CellRect. Shared state is _cur (the active tab), _focused, _zoom,
 * _lastCurId and _layoutActive. The navigation methods send focus through GoTo, which calls
 * SwitchTo in tab mode and SetCur in grid mode. Most changes end with SaveLayout and ScheduleCover
 * so the layout is kept and the view is redrawn.
 */
using System.Text;

namespace memo_gallebex3;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Agents with their own CLI return early. Any other Agent value, including an empty one, falls
    /// through and gets the argument string for Program.GallebexExe. Each argument in sb begins with
    /// a space, so sb can be appended directly after the executable or command name.
    /// </summary>
    private static string BuildCmd(TabInfo t)
    {
        switch (t.Agent)
        {
            case "codex":    return AutoInstall("codex",    "@openai/codex",         "codex");
            case "gemini":   return AutoInstall("gemini",   "@google/gemini-cli",    "gemini");
            case "copilot":  return AutoInstall("copilot",  "@github/copilot",       "copilot");
            case "opencode": return AutoInstall("opencode", "opencode-ai",           "opencode");
            case "qwen":     return AutoInstall("qwen",     "@qwen-code/qwen-code",  "qwen");
            // A blank custom command falls back to a plain cmd.exe shell.
            case "custom":   return string.IsNullOrWhiteSpace(t.Custom) ? "cmd.exe" : t.Custom;
        }
        var bundled = false;
        // A failed existence check counts as not bundled.
        try { bundled = File.Exists(Program.GallebexExe); } catch { }
        var sb = new StringBuilder();
        // Only these four mode names add a --permission-mode flag. Any other value gives null, and
        // the CLI's own default applies.
        string? mode = t.Mode switch
        {
            "accept-edits" => "acceptEdits",
            "plan"         => "plan",
            "auto"         => "auto",
            "bypass"       => "bypassPermissions",
            _              => null,
        };
        if (mode != null) sb.Append(" --permission-mode ").Append(mode);
        if (t.Remote) sb.Append(" --remote-control \"").Append(t.Name).Append('"');
        if (!string.IsNullOrWhiteSpace(t.SessionId))
        {
            // An existing transcript for the id is resumed. Otherwise the id is passed as
            // --session-id, so a new session still gets the stored id and can be resumed on a
            // later run.
            if (SessionExists(t.SessionId)) sb.Append(" --resume \"").Append(t.SessionId).Append('"');
            else sb.Append(" --session-id \"").Append(t.SessionId).Append('"');
        }
        sb.Append(" --settings \"").Append(Program.GallebexSettingsPath).Append('"');
        // Lookup order is the bundled executable first, then a command found by NpmCmdExists run
        // under cmd /k, and finally the command built by InstallGallebexCmd.
        if (bundled)
            return "\"" + Program.GallebexExe + "\"" + sb;
        if (NpmCmdExists("gallebex"))
            return $"cmd /k gallebex{sb}";
        return InstallGallebexCmd(sb.ToString());
    }

    private static bool SessionExists(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return false;
        try
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gallebex", "projects");
            // Searches every project folder recursively for "<id>.jsonl". Any I/O error returns
            // false, so BuildCmd starts a fresh session with that id instead of failing.
            return Directory.Exists(root) && Directory.EnumerateFiles(root, sessionId + ".jsonl", SearchOption.AllDirectories).Any();
        }
        catch { return false; }
    }

    // ---------- tab switching ----------
    private void SwitchTo(string id)
    {
        // An unknown id is ignored. This lets stale ids from menus or the tab strip arrive here
        // without harm.
        var t = _tabs.FirstOrDefault(x => x.Id == id);
        if (t == null) return;
        // Records the previous tab only when the tab actually changes, so NavLast can jump back to
        // it.
        if (_cur != null && !ReferenceEquals(_cur, t)) _lastCurId = _cur.Id;
        t.Alert = false;
        // Switching to single-tab view leaves grid mode, zoom and edit mode, so the tab strip
        // flags and the edit bar are reset together with them.
        _zoom = null;
        _cur = t;
        _layoutActive = false;
        _editMode = false;
        _editBar.Visible = false;
        _tabStrip.LayoutActive = false;
        _tabStrip.EditActive = false;
        _tabStrip.Select(id);
        RelayoutView();
        UpdateTitle();
        RefreshPermChecks();
        _focused = t;
        ScheduleCover();
        // After the relayout, the tab's view is told to give keyboard focus to its terminal.
        PostTo(t, "{\"k\":\"focusterm\"}");
    }

    /// <summary>
    /// A lighter form of SwitchTo used inside the grid. It changes the current tab without leaving
    /// layout mode and without relayout. Every band is invalidated so the old and new current pane
    /// redraw their highlight.
    /// </summary>
    private void SetCur(TabInfo t)
    {
        if (ReferenceEquals(_cur, t)) return;
        if (_cur != null) _lastCurId = _cur.Id;
        _cur = t;
        if (!_layoutActive) _tabStrip.Select(t.Id);
        UpdateTitle();
        RefreshPermChecks();
        foreach (var o in _tabs) o.Band?.Invalidate();
    }

    // ---------- multi-screen navigation ----------

    private void GoTo(TabInfo t)
    {
        if (_layoutActive)
        {
            // When a pane is zoomed, the zoom follows the target, so navigating while zoomed shows
            // the new pane full size.
            if (_zoom != null) _zoom = t;
            t.Alert = false;
            SetCur(t);
            _focused = t;
            RelayoutView();
            ScheduleCover();
            PostTo(t, "{\"k\":\"focusterm\"}");
        }
        else SwitchTo(t.Id);
    }

    private void NavStep(int dir)
    {
        if (_tabs.Count < 2 || _cur is null) return;
        var i = _tabs.IndexOf(_cur);
        // The double modulo wraps in both directions. For example, with 4 tabs at index 0 and dir
        // -1, the result is ((-1 % 4) + 4) % 4 = 3, the last tab.
        GoTo(_tabs[((i + dir) % _tabs.Count + _tabs.Count) % _tabs.Count]);
    }

    private void NavIndex(int n)
    {
        // n is 1-based, so n = 1 selects the first tab.
        if (n < 1 || n > _tabs.Count) return;
        GoTo(_tabs[n - 1]);
    }

    private void NavLast()
    {
        var t = _tabs.FirstOrDefault(x => x.Id == _lastCurId);
        // Because GoTo updates _lastCurId on each change, calling this again returns to the tab it
        // came from.
        if (t != null && !ReferenceEquals(t, _cur)) GoTo(t);
    }

    // Move focus to the nearest pane in a direction, by grid position from the current pane.
    private void NavDirection(string d)
    {
        // Works only on the unzoomed grid. Distances are measured between pane centres in cell
        // units.
        if (!_layoutActive || _cur is null || _zoom != null) return;
        var cx = _cur.Col + _cur.ColSpan / 2f;
        var cy = _cur.Row + _cur.RowSpan / 2f;
        TabInfo? best = null;
        float bestScore = float.MaxValue;
        foreach (var t in _tabs)
        {
            if (ReferenceEquals(t, _cur)) continue;
            float tx = t.Col + t.ColSpan / 2f, ty = t.Row + t.RowSpan / 2f;
            float dx = tx - cx, dy = ty - cy;
            bool ok = d switch
            {
                "up" => dy < -0.01f,
                "down" => dy > 0.01f,
                "left" => dx < -0.01f,
                "right" => dx > 0.01f,
                _ => false,
            };
            // The 0.01 margin excludes panes whose centre lines up with the current one on the
            // axis of movement.
            if (!ok) continue;
            bool vertical = d == "up" || d == "down";
            // Distance along the direction of travel weighs four times the sideways offset, so a
            // pane straight ahead beats a diagonal one. For example, from centre (0.5, 0.5) moving
            // right, a pane at (1.5, 0.5) scores 4 and one at (1.5, 1.5) scores 5.
            float score = vertical ? (Math.Abs(dy) * 4 + Math.Abs(dx))
                                    : (Math.Abs(dx) * 4 + Math.Abs(dy));
            if (score < bestScore) { bestScore = score; best = t; }
        }
        if (best != null) GoTo(best);
    }

    private void ToggleZoom()
    {
        // Outside the grid, the first call only enters grid view, and a second call zooms.
        if (!_layoutActive) { EnterGridView(); return; }
        if (_editMode) return;
        var t = _focused ?? _cur;
        if (t == null) return;
        // Toggles between zooming the focused pane, or the current one, and no zoom.
        _zoom = _zoom == null ? t : null;
        RelayoutView();
        ScheduleCover();
        FlashStatus(_zoom != null ? $"'{t.Name}' 확대 — Alt+Z 복귀" : "배치 복귀");
    }

    private void OpenPreviewFor(TabInfo parent)
    {
        if (IsBrowser(parent)) return;
        // Reuse the existing preview pane for this parent.
        var existing = _tabs.FirstOrDefault(x => x.Agent == "preview" && x.ParentName == parent.Name);
        if (existing != null) { GoTo(existing); FlashStatus($"'{parent.Name}' 미리보기로 이동"); return; }
        // The method returns without opening anything when either Pro.Gate or GateNewSession
        // returns false.
        if (!Pro.Gate(this, "로컬 웹 미리보기",
            "개발 중인 localhost 화면을 세션 바로 옆 패널로 띄우는 기능이에요.\n" +
            "코드를 고치면서 결과를 같은 화면에서 볼 수 있습니다.", RealDpi())) return;
        if (!GateNewSession()) return;
        // Enters the grid first so the preview is placed beside the existing panes instead of in
        // hidden tab mode.
        if (!_layoutActive) EnterGridView();
        // A preview tab stores its URL in Custom, starts at localhost:3000 and takes the parent's
        // colour index.
        var pt = NewTab($"{parent.Name} 미리보기", "auto", false, "", "", "preview", "http://localhost:3000", parent.Name, parent.ColorIndex);
        _zoom = null;
        PlaceNew(pt);
        RelayoutView();
        _focused = pt;
        ScheduleCover();
        SaveLayout();
        FlashStatus($"'{parent.Name}' 미리보기 열림 — 주소창에서 포트 바꿀 수 있어요 (기본 localhost:3000)");
    }

    private void DuplicateTab()
    {
        var src = _cur;
        if (src == null) return;
        if (!GateNewSession()) return;
        // Copies the source's mode, remote flag, folder, agent, custom command and parent link.
        // The session id is left blank, so the copy is a new session.
        var nt = NewTab(DefaultTabName(), src.Mode, src.Remote, "", src.WorkDir, src.Agent, src.Custom, src.ParentName, src.ParentColor);
        // In tab mode the copy stays unplaced. EnterGridView places it later with its pass over
        // unplaced tabs.
        if (_layoutActive) { _zoom = null; PlaceNew(nt); RelayoutView(); _focused = nt; ScheduleCover(); }
        SaveLayout();
        FlashStatus($"'{src.Name}' 복제 — 같은 폴더에서 새 세션");
    }

    private void CyclePreset()
    {
        if (!_layoutActive) EnterGridView();
        _zoom = null;
        _editMode = false;
        _editBar.Visible = false;
        // Cycles through presets 0 → 1 → 2 → 0. ClampPanes then keeps every result inside the
        // grid.
        _presetIdx = (_presetIdx + 1) % 3;
        string name;
        switch (_presetIdx)
        {
            case 0: AutoTile(); name = "균등 타일"; break;
            case 1: MainStack(true); name = "메인 + 오른쪽 스택"; break;
            default: MainStack(false); name = "메인 + 아래 스택"; break;
        }
        ClampPanes();
        RelayoutView();
        SaveLayout();
        FlashStatus($"레이아웃: {name}");
    }

    // 메인 + 스택: the focused/current tank becomes the big pane; the rest stack beside it.
    private void MainStack(bool vertical)
    {
        // The main pane is the focused tab, then the current one, then the first tab.
        var main = _focused ?? _cur ?? _tabs.FirstOrDefault();
        if (main == null) return;
        var rest = _tabs.Where(t => !ReferenceEquals(t, main)).ToList();
        // A single tab fills the whole grid.
        if (rest.Count == 0) { main.Col = 0; main.Row = 0; main.ColSpan = _gridCols; main.RowSpan = _gridRows; main.Placed = true; return; }
        if (vertical)
        {
            // The main pane takes about 62% of the columns and leaves at least one column for the
            // stack. For example, with 4 columns, 4 × 0.62 = 2.48 rounds to 2, and the stack uses
            // columns 2–3.
            int mainCols = Math.Max(1, Math.Min(_gridCols - 1, (int)Math.Round(_gridCols * 0.62)));
            main.Col = 0; main.Row = 0; main.ColSpan = mainCols; main.RowSpan = _gridRows;
            var rows = Partition(_gridRows, Math.Min(rest.Count, _gridRows));
            for (int i = 0; i < rest.Count; i++)
            {
                // When there are more stacked tabs than grid rows, all the extra tabs go into the
                // last band.
                var bucket = rows[Math.Min(i, rows.Length - 1)];
                rest[i].Col = mainCols; rest[i].ColSpan = _gridCols - mainCols;
                rest[i].Row = bucket.start; rest[i].RowSpan = bucket.size;
                rest[i].Placed = true;
            }
        }
        else
        {
            int mainRows = Math.Max(1, Math.Min(_gridRows - 1, (int)Math.Round(_gridRows * 0.62)));
            main.Col = 0; main.Row = 0; main.ColSpan = _gridCols; main.RowSpan = mainRows;
            var cols = Partition(_gridCols, Math.Min(rest.Count, _gridCols));
            for (int i = 0; i < rest.Count; i++)
            {
                var bucket = cols[Math.Min(i, cols.Length - 1)];
                rest[i].Row = mainRows; rest[i].RowSpan = _gridRows - mainRows;
                rest[i].Col = bucket.start; rest[i].ColSpan = bucket.size;
                rest[i].Placed = true;
            }
        }
        main.Placed = true;
    }

    private void ChangeBrowserUrl()
    {
        var t = _cur;
        if (t == null || !IsBrowser(t)) { FlashStatus("브라우저 탭에서만 쓸 수 있어요"); return; }
        using var dlg = new RenameDialog(t.Custom, "브라우저 주소", "URL:", RealDpi());
        if (dlg.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dlg.NewName)) return;
        var url = dlg.NewName.Trim();
        if (!url.Contains("://")) url = "http://" + url;
        t.Custom = url;
        // A navigation error is swallowed, and the new URL is still stored and saved.
        try { t.View?.CoreWebView2?.Navigate(url); } catch { }
        SaveLayout();
    }

    private void RenameCurrent()
    {
        RenameTab(_cur);
    }

    private void RenameTab(TabInfo? t)
    {
        if (t == null) return;
        using var dlg = new RenameDialog(t.Name, "이름 바꾸기", "세션 이름:", RealDpi());
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // A blank name or an unchanged name leaves the tab untouched and unsaved.
        if (string.IsNullOrWhiteSpace(dlg.NewName) || dlg.NewName == t.Name) return;
        t.Name = dlg.NewName;
        // The tab strip item has its own copy of the title and must be updated along with
        // TabInfo.Name.
        t.Item.Title = dlg.NewName;
        RebuildTabStrip();
        UpdateTitle();
        t.Band?.Invalidate();
        _tabStrip.Invalidate();
        SaveLayout();
    }

    private void TogglePin(string? id)
    {
        var t = _tabs.FirstOrDefault(x => x.Id == id);
        if (t == null) return;
        t.Pinned = !t.Pinned;
        // Like Title, the strip item's Pinned flag mirrors the tab and is what the strip draws.
        t.Item.Pinned = t.Pinned;
        _tabStrip.Invalidate();
        t.Band?.Invalidate();
        SaveLayout();
    }

    private void CloseTab(string id, bool confirm = true, bool save = true)
    {
        var t = _tabs.FirstOrDefault(x => x.Id == id);
        if (t == null) return;
        if (confirm)
        {
            // The dialog defaults to No (Button2), so pressing Enter does not close a session by
            // accident.
            var busyNote = BusyNow(t) ? "\n\n⚠ 지금 작업 중이에요 — 닫으면 진행 중인 작업이 중단됩니다." : "";
            if (MessageBox.Show(this, $"'{t.Name}' 세션을 닫을까요?{busyNote}", "탭 닫기",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
        }
        // Clears every reference to the tab before disposing its controls, so later relayout or
        // navigation never reaches a disposed pane.
        if (ReferenceEquals(_focused, t)) _focused = null;
        if (ReferenceEquals(_zoom, t)) _zoom = null;
        if (_lastCurId == id) _lastCurId = null;
        _queue.RemoveAll(q => q.SessionId == t.SessionId);   // drop queued messages for this model's session
        SaveQueue();
        UpdateNetLabel();
        try { t.Pty?.Dispose(); } catch { }
        // Each control is removed from _content before it is disposed. Each step has its own try,
        // so a failure in one still lets the others run.
        try { if (t.View != null) { _content.Controls.Remove(t.View); t.View.Dispose(); } } catch { }
        try { if (t.Band != null) { _content.Controls.Remove(t.Band); t.Band.Dispose(); } } catch { }
        try { if (t.Bar != null) { _content.Controls.Remove(t.Bar); t.Bar.Dispose(); } } catch { }
        // The index is taken before removal and picks the new current tab.
        int idx = _tabs.IndexOf(t);
        _tabs.Remove(t);
        if (_tabs.Count == 0)
        {
            _cur = null; _focused = null; _lastCurId = null;
            RebuildTabStrip(); RelayoutView(); UpdateTitle();
            RefreshPermChecks();
            _stateLbl.Text = "○ 세션 없음 — ＋ 또는 Ctrl+T로 새 세션";
            _stateLbl.ForeColor = C(0x9a, 0xa0, 0xa6);
            // With no sessions left, the status text above is set with _flashUntil at the largest
            // long value.
            _flashUntil = long.MaxValue;
            if (save) SaveLayout();
            ScheduleCover();
            return;
        }
        if (ReferenceEquals(_cur, t))
        {
            _cur = _tabs[Math.Max(0, idx - 1)];
            UpdateTitle();
            RefreshPermChecks();
        }
        RebuildTabStrip();
        RelayoutView();
        if (save) SaveLayout();
        ScheduleCover();
    }

    private void OnTabExited(TabInfo t)
    {
        // CloseTab removes the tab from _tabs first, so an exit that follows a user close is
        // ignored here.
        if (!_tabs.Contains(t)) return;   // closed via ✕ — nothing to do
        // CLI early-death guard: binary missing or instant crash → keep the tab and explain.
        bool agentCli = t.Agent is "codex" or "gemini" or "copilot" or "opencode" or "qwen" or "custom";
        // A CLI agent that exits within 5000 ms of StartTick is treated as a failed launch. The
        // tab stays open and shows a warning instead of vanishing.
        if (agentCli && Environment.TickCount64 - t.StartTick < 5000)
        {
            t.Pty = null;   // exit already happened — nothing to dispose
            var msg = "\r\n\r\n  \u001b[93m⚠ 이 CLI가 예기치 않게 종료됐어요.\u001b[0m\r\n\r\n" +
                      "  · 처음 실행이라면 로그인이 필요할 수 있어요.\r\n" +
                      "  · 이 앱 터미널과 호환 문제가 있을 수도 있어요(조사 중).\r\n" +
                      "  · 명령 프롬프트에서 직접 실행해 상태를 확인해 보세요.\r\n\r\n" +
                      "  탭은 그대로 두었어요 — 필요하면 ✕로 닫으세요.\r\n";
            try { PostTo(t, "{\"k\":\"o\",\"d\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(msg)) + "\"}"); } catch { }
            return;
        }
        CloseTab(t.Id, confirm: false);
    }

    private void RebuildTabStrip()
    {
        // In grid mode no tab is passed as selected.
        _tabStrip.SetTabs(_tabs.Select(t => t.Item), _layoutActive ? null : _cur?.Id);
    }

    private void UpdateTitle()
    {
        // The base title depends on the theme. CoverTitleTag adds its suffix in both themes.
        var baseTitle = _design.Dark
            ? (_cur is null ? "콘솔" : _cur.Name)
            : (_cur is null ? "메모" : $"{_cur.Name} - 메모");
        Text = baseTitle + CoverTitleTag();
    }

    // ---------- layout control (Alt+W) ----------
    private void EnterGridView()
    {
        _layoutActive = true;
        _tabStrip.LayoutActive = true;
        _zoom = null;
        // AutoTile runs only when no tab has a position yet. Otherwise the saved arrangement is
        // kept and only new tabs are fitted in.
        if (_tabs.All(t => !t.Placed)) AutoTile();
        else foreach (var t in _tabs.Where(t => !t.Placed)) PlaceNew(t);
        RelayoutView();
        _tabStrip.Invalidate();
        UpdateTitle();
        SaveLayout();
        _focused = _cur;
        ScheduleCover();
    }

    private void ToggleLayoutEdit()
    {
        if (!_layoutActive) EnterGridView();
        _zoom = null;
        _editMode = !_editMode;
        _editBar.Visible = _editMode;
        if (_editMode)
        {
            // De-blur the bar when the window crossed a DPI boundary while hidden.
            if (RealDpi() != _editBarDpi) { BuildEditBar(); _editBar.BackColor = _design.EditBarBg; RecolorEditBar(_editBar.Controls); }
            UpdateSteppers();
        }
        _tabStrip.EditActive = _editMode;
        _tabStrip.Invalidate();
        RelayoutView();
        ScheduleCover();
    }

    private void SetGrid(int cols, int rows)
    {
        // Both dimensions are clamped to the range 1–20. Panes are then clamped so none extends
        // past the new edges.
        _gridCols = Math.Max(1, Math.Min(20, cols));
        _gridRows = Math.Max(1, Math.Min(20, rows));
        ClampPanes();
        UpdateSteppers();
        RelayoutView();
        SaveLayout();
    }

    private void UpdateSteppers()
    {
        // Labels that are null are skipped.
        if (_colVal != null) _colVal.Text = _gridCols.ToString();
        if (_rowVal != null) _rowVal.Text = _gridRows.ToString();
    }

    private void ClampPanes()
    {
        foreach (var t in _tabs)
        {
            // Spans are bounded first, then positions, so each pane fits. For example, if the grid
            // shrinks to 3 columns, a pane at Col 2 with ColSpan 2 keeps span 2 and moves to Col
            // 1.
            t.ColSpan = Math.Min(Math.Max(1, t.ColSpan), _gridCols);
            t.RowSpan = Math.Min(Math.Max(1, t.RowSpan), _gridRows);
            t.Col = Math.Clamp(t.Col, 0, _gridCols - t.ColSpan);
            t.Row = Math.Clamp(t.Row, 0, _gridRows - t.RowSpan);
        }
    }

    // ---------- smart auto-split ----------
    // A new panel reuses a large enough empty area; otherwise the largest pane is halved,
    // side by side when it spans two or more columns, else stacked. If that pane is a
    // single cell, a free cell is used or the grid grows by a row. No full rearrangement.
    private void PlaceNew(TabInfo nt)
    {
        var others = _tabs.Where(p => !ReferenceEquals(p, nt) && p.Placed).ToList();
        if (others.Count == 0)
        {
            nt.Col = 0; nt.Row = 0; nt.ColSpan = _gridCols; nt.RowSpan = _gridRows; nt.Placed = true;
            return;
        }
        // Host pane = largest area among the placed panes.
        TabInfo host = others[0];
        // Ties keep the earliest pane in tab order, because only a strictly larger area replaces
        // the host.
        int hostScore = host.ColSpan * host.RowSpan;
        foreach (var o in others)
        {
            int sc = o.ColSpan * o.RowSpan;
            if (sc > hostScore) { host = o; hostScore = sc; }
        }
        // True largest contiguous empty rectangle — unoccupied space left behind by the
        // user (e.g. deleting a tank) is reused instead of growing the grid. Only when it's
        // at least half the host's area; then the new pane takes the whole rectangle.
        var (ec, er, ew, eh, earea) = LargestEmptyRect(nt);
        // Empty space is reused only if it is at least half the host's area. For example, a host
        // of 2×2 = 4 accepts a free area of 2.
        if (earea > 0 && earea * 2 >= hostScore)
        {
            nt.Col = ec; nt.Row = er; nt.ColSpan = ew; nt.RowSpan = eh; nt.Placed = true;
            return;
        }
        // A 1×1 host cannot be split, so a free single cell is found instead.
        if (host.ColSpan < 2 && host.RowSpan < 2) { PlaceNewCell(nt); return; }
        if (host.ColSpan >= 2)
        {
            // split side by side
            int newCols = host.ColSpan / 2, keepCols = host.ColSpan - newCols;
            nt.Row = host.Row; nt.RowSpan = host.RowSpan;
            nt.Col = host.Col + keepCols; nt.ColSpan = newCols;
            host.ColSpan = keepCols;
        }
        else
        {
            // split stacked
            int newRows = host.RowSpan / 2, keepRows = host.RowSpan - newRows;
            nt.Col = host.Col; nt.ColSpan = host.ColSpan;
            nt.Row = host.Row + keepRows; nt.RowSpan = newRows;
            host.RowSpan = keepRows;
        }
        nt.Placed = true;
    }

    // Largest all-free rectangle in the grid (excluding one pane), by simple enumeration —
    // grids are small (≤20×20) and this only runs on a new tab. Lets a new panel reuse
    // space the user freed by deleting a panel, without disturbing the rest.
    private (int col, int row, int w, int h, int area) LargestEmptyRect(TabInfo? exclude)
    {
        var occ = new bool[_gridCols, _gridRows];
        foreach (var t in _tabs)
        {
            if (ReferenceEquals(t, exclude) || !t.Placed) continue;
            // Cells are bounds-checked, so a pane lying partly outside the grid marks only its
            // in-grid cells.
            for (int r = t.Row; r < t.Row + t.RowSpan && r < _gridRows; r++)
                for (int c = t.Col; c < t.Col + t.ColSpan && c < _gridCols; c++)
                    if (c >= 0 && r >= 0) occ[c, r] = true;
        }
        int bestCol = 0, bestRow = 0, bestW = 0, bestH = 0, best = 0;
        for (int r0 = 0; r0 < _gridRows; r0++)
            for (int c0 = 0; c0 < _gridCols; c0++)
            {
                if (occ[c0, r0]) continue;
                // Every free top-left cell is grown in height and then in width. Each candidate
                // rectangle is checked cell by cell.
                for (int h = 1; r0 + h <= _gridRows; h++)
                    for (int w = 1; c0 + w <= _gridCols; w++)
                    {
                        bool free = true;
                        for (int r = r0; r < r0 + h && free; r++)
                            for (int c = c0; c < c0 + w && free; c++)
                                if (occ[c, r]) { free = false; }
                        // Once a width hits an occupied cell, every wider rectangle of the same
                        // height also contains it, so the width loop stops.
                        if (!free) break;
                        int area = w * h;
                        // Ties keep the first rectangle found in row-major order. A full grid
                        // returns an area of 0.
                        if (area > best) { best = area; bestCol = c0; bestRow = r0; bestW = w; bestH = h; }
                    }
            }
        return (bestCol, bestRow, bestW, bestH, best);
    }

    // Every pane already min-sized: find a free cell; if the grid is full, add a row.
    private void PlaceNewCell(TabInfo nt)
    {
        var occupied = new HashSet<(int c, int r)>();
        foreach (var t in _tabs)
        {
            if (ReferenceEquals(t, nt) || !t.Placed) continue;
            for (int r = t.Row; r < t.Row + t.RowSpan; r++)
                for (int c = t.Col; c < t.Col + t.ColSpan; c++)
                    occupied.Add((c, r));
        }
        // The first free cell in row-major order is used.
        for (int r = 0; r < _gridRows; r++)
            for (int c = 0; c < _gridCols; c++)
                if (!occupied.Contains((c, r)))
                {
                    nt.Col = c; nt.Row = r; nt.ColSpan = 1; nt.RowSpan = 1; nt.Placed = true;
                    return;
                }
        // Grid full of 1×1 cells — grow by one row (auto-extension rule).
        _gridRows += 1;
        UpdateSteppers();
        nt.Col = 0; nt.Row = _gridRows - 1; nt.ColSpan = 1; nt.RowSpan = 1; nt.Placed = true;
    }

    // Partition <total cells> into <parts> contiguous segments as evenly as possible.
    private static (int start, int size)[] Partition(int total, int parts)
    {
        // parts must be at least 1. The first total % parts segments get one extra cell. For
        // example, 5 cells in 3 parts gives (0,2), (2,2), (4,1).
        int baseSize = total / parts, extra = total % parts;
        var buckets = new (int start, int size)[parts];
        int acc = 0;
        for (int i = 0; i < parts; i++)
        {
            int s = baseSize + (i < extra ? 1 : 0);
            buckets[i] = (acc, s);
            acc += s;
        }
        return buckets;
    }

    // Tile all tabs evenly over the grid, row-major, so 5 tabs → 3 cols × 2 rows (3+2).
    // The grid grows if it is too small; manual spans/sizes are replaced.
    private void AutoTile()
    {
        int n = _tabs.Count;
        if (n == 0) return;
        // Uses a near-square layout: columns = ceil(sqrt n), rows = ceil(n / columns).
        int cols = (int)Math.Ceiling(Math.Sqrt(n));
        int rows = (int)Math.Ceiling((double)n / cols);
        if (_gridCols < cols) _gridCols = cols;
        if (_gridRows < rows) _gridRows = rows;
        // Each band is a run of grid rows.
        var rowBands = Partition(_gridRows, rows);   // each grid row band gets its width
        int idx = 0;
        for (int r = 0; r < rows; r++)
        {
            int remaining = n - idx;
            int inRow = Math.Min(cols, remaining);
            // A short last row is spread over the full width, so its panes come out wider. For
            // example, on a 6×4 grid with 5 tabs, the first row gets spans of 2, 2, 2 and the
            // second row gets 3, 3.
            var rowCells = Partition(_gridCols, inRow);   // this band's cells share the width
            for (int c = 0; c < inRow; c++)
            {
                var t = _tabs[idx];
                t.Col = rowCells[c].start; t.ColSpan = rowCells[c].size;
                t.Row = rowBands[r].start; t.RowSpan = rowBands[r].size;
                t.Placed = true;
                idx++;
            }
        }
        UpdateSteppers();
    }

    // ---------- layout placement ----------
    private Rectangle CellRect(int c, int r, int cs, int rs)
    {
        int cw = _content.ClientSize.Width, ch = _content.ClientSize.Height;
        float cellW = (float)cw / _gridCols, cellH = (float)ch / _gridRows;
        // A 3-pixel inset on every side leaves 6-pixel gutters between panes, and each size is at
        // least 20. For example, at width 1000 with 3 columns, cell 1 gets x = 336 and w = 327.
        int x = (int)(c * cellW) + 3, y = (int)(r * cellH) + 3;
        int w = (int)((c + cs) * cellW) - x - 3, h = (int)((r + rs) * cellH) - y - 3;
        return new Rectangle(x, y, Math.Max(20, w), Math.Max(20, h));
    }

    private TabInfo? PaneAt(Point p)
    {
        // The first pane in tab order wins where panes overlap. A point in a gutter returns null.
        foreach (var t in _tabs)
            if (CellRect(t.Col, t.Row, t.ColSpan, t.RowSpan).Contains(p)) return t;
        return null;
    }

    // Swap grid positions of two tanks.
    private void SwapCells(TabInfo a, TabInfo b)
    {
        (a.Col, b.Col) = (b.Col, a.Col);
        (a.Row, b.Row) = (b.Row, a.Row);
        (a.ColSpan, b.ColSpan) = (b.ColSpan, a.ColSpan);
        (a.RowSpan, b.RowSpan) = (b.RowSpan, a.RowSpan);
    }
}
