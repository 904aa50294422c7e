/*
 * 메뉴·타이머·핸들러가 부르는 나머지: 종료와 트레이, 편집 메뉴의 찾기·모두 선택, 보기 메뉴 토글,
 * 모델 선택, 창 위치 기억, 상태 바(FlashStatus·StatusTick), 가리기(ApplyCover), 편집 바 부품.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace memo_gallebex3;

/// <summary>
/// Sequential layout for the structure passed to FlashWindowEx. cbSize must hold its marshalled
/// size before the call.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FLASHWINFO
{
    public uint cbSize;
    public nint hwnd;
    public uint dwFlags;
    public uint uCount;
    public uint dwTimeout;
}

internal sealed partial class MainForm
{
    // ---------- 닫기 · 끝내기 ----------

    private void CloseCurrentTab() { if (_cur != null) CloseTab(_cur.Id, true); }

    /// <summary>
    /// Only a user close with CloseToTray set and no real exit under way becomes a hide. Any other
    /// close reason falls through to ReallyQuit, and the form then closes.
    /// </summary>
    private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // 닫기 = 트레이로 숨김 (세션 유지)
        if (!_reallyExit && _ui.CloseToTray && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            // The balloon is shown once per run, on the first hide.
            if (!_trayTipShown)
            {
                _trayTipShown = true;
                _tray?.ShowBalloonTip(3000, "메모", "트레이에서 계속 실행 중이에요 — 세션은 그대로예요", ToolTipIcon.Info);
            }
            return;
        }
        ReallyQuit(finalCleanup: false);
    }

    /// <summary>진짜 끝내기: 레이아웃 저장, 모든 세션 종료, 트레이 아이콘 제거, 후크 중지. finalCleanup이면 창도 닫는다.</summary>
    private void ReallyQuit(bool finalCleanup)
    {
        // _reallyExit is set first, so the Close below, which raises FormClosing again, is not
        // turned back into a hide.
        _reallyExit = true;
        // _tray is cleared at the end, so a second call, such as the one from the FormClosing that
        // Close raises, returns here without cleaning up twice.
        if (_tray == null) return;   // 이미 정리됨
        SaveLayout();
        // Each session is disposed inside its own try, so one failure does not stop the rest.
        foreach (var t in _tabs) { try { t.Pty?.Dispose(); } catch { } }
        _tray.Visible = false;
        _tray.Dispose();
        _tray = null;
        try { _hookSrv?.Stop(); } catch { }
        if (finalCleanup) Close();
    }

    // ---------- 편집 ----------

    private async void DoFind()
    {
        var core = _cur?.View?.CoreWebView2;
        if (core == null) return;
        // Reuses the rename dialog as a one-line prompt. Cancel or empty text does nothing.
        using var dlg = new RenameDialog("", "찾기", "찾을 내용:", RealDpi());
        if (dlg.ShowDialog(this) != DialogResult.OK || string.IsNullOrEmpty(dlg.NewName)) return;
        // 맨 아래(최근)부터 찾아 그 줄을 선택하고 스크롤
        string js = "(function(q){if(!term)return false;const b=term.buffer.active;for(let i=b.length-1;i>=0;i--){const l=b.getLine(i);" +
                    "if(l&&l.translateToString(true).indexOf(q)>=0){term.selectLines(i,i);term.scrollToLine(i);return true;}}return false;})(" + JsonSerializer.Serialize(dlg.NewName) + ")";
        // The search text is JSON-serialised into the script, so quotes and backslashes arrive as
        // a string literal. ExecuteScriptAsync returns the script result as JSON, so a match comes
        // back as the text true.
        try { if (await core.ExecuteScriptAsync(js) != "true") FlashStatus("'" + dlg.NewName + "' — 찾는 내용이 없어요"); }
        catch { }
    }

    private void DoSelectAll() => Exec(_cur, "term&&term.selectAll()");

    // ---------- 서식 · 보기 ----------

    private void ResetMyColor()
    {
        // Null means the default colour, and the skin message carries qc null to every terminal
        // pane.
        _ui.QuestionColor = null;
        SaveUi(); PostAll(SkinMsg());
        FlashStatus("내 질문 색 기본으로 — 새로 보내는 메시지부터 적용돼요");
    }

    private void ToggleCover()
    {
        _coverEnabled = !_coverEnabled;
        ApplyCover();
        FlashStatus(_coverEnabled ? "포커스 잃으면 가리기 켬" : "포커스 잃으면 가리기 끔");
    }

    private void ToggleNotify() { _ui.NotifyDone = !_ui.NotifyDone; SaveUi(); }

    private void ToggleCloseToTray() { _ui.CloseToTray = !_ui.CloseToTray; SaveUi(); }

    private void SetDecoy(bool on) { _ui.DecoyEnabled = on; SaveUi(); PostAll(DecoyMsg()); }

    /// <summary>현재 탭의 --remote-control을 켜고 끈다 — 저장하고 CLI를 다시 띄운다.</summary>
    private void ToggleRemotePreview()
    {
        var t = _cur;
        if (t == null) return;
        if (t.Agent != "gallebex") { FlashStatus("원격으로 보기는 Gallebex 세션에서만"); return; }
        t.Remote = !t.Remote;
        SaveLayout();
        // The CLI is restarted only when the tab has a running Pty.
        if (t.Pty != null) RestartPty(t);
        if (t.Remote) RemoteInfo();
    }

    private void ShowDashboard()
    {
        // Only one dashboard exists at a time, and a second request brings it to the front.
        // FormClosed clears _dash so that the next call builds a new one.
        if (_dash != null) { _dash.Activate(); return; }
        // The delegate reads _tabs on every refresh, so the dashboard sees tabs added later, and
        // StatusTick refreshes it while it is open.
        _dash = new DashboardForm(() => _tabs, GoTo, RealDpi());
        _dash.FormClosed += (_, _) => _dash = null;
        _dash.Show(this);
    }

    // ---------- 모델 ----------

    /// <summary>Gallebex 세션에 /model … 을 입력한다. 체크는 출력의 "Set model to"를 따른다.</summary>
    private void SelectModel(string value, string command)
    {
        var t = _cur;
        if (t == null || t.Pty == null) return;
        if (t.Agent != "gallebex") { FlashStatus("모델 선택은 Gallebex 세션에서만"); return; }
        InjectLine(t, command);
        // An empty value means the bare /model command, and the status then mentions the model
        // chooser.
        FlashStatus(value.Length > 0 ? "모델: " + value : "모델 선택창 (/model)");
    }

    private void PickModel() => SelectModel("", "/model");

    private void ShowLicenseDialog()
    {
        // Pro badges are refreshed after the dialog closes, whatever its result.
        using (var d = new LicenseDialog(RealDpi())) d.ShowDialog(this);
        RefreshProBadges();
    }

    // ---------- 창 위치 ----------

    private static string WindowFile => Path.Combine(Program.LocalDir, "window.txt");

    private void SaveWindowPlacement()
    {
        // When the window is minimized or maximized, RestoreBounds gives the normal-size
        // rectangle. The fifth field is 1 when the window is maximized.
        var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        try
        {
            File.WriteAllText(WindowFile, $"{b.X},{b.Y},{b.Width},{b.Height},{(WindowState == FormWindowState.Maximized ? 1 : 0)}");
            FlashStatus("창 위치·크기 기억함");
        }
        catch { }
    }

    private void RestoreWindow()
    {
        try
        {
            // Expects the five comma-separated integers written by SaveWindowPlacement. A missing
            // file or a non-numeric field throws during ToArray, before anything is changed.
            var v = File.ReadAllText(WindowFile).Split(',').Select(int.Parse).ToArray();
            StartPosition = FormStartPosition.Manual;
            // The state is set to normal before Bounds, so the bounds apply to the restored
            // window, and maximizing afterwards keeps them as the restore size.
            WindowState = FormWindowState.Normal;
            Bounds = new Rectangle(v[0], v[1], v[2], v[3]);
            if (v[4] == 1) WindowState = FormWindowState.Maximized;
        }
        catch { }   // 기억한 것이 없으면 그대로
    }

    /// <summary>WorkDir\.pasted 에 이미 있는 img_N 중 가장 큰 N.</summary>
    private static int ScanPasteSeq()
    {
        try
        {
            // Names are img_N, and [4..] drops the "img_" prefix, so img_12.png gives 12. A
            // non-numeric suffix counts as 0, an empty folder gives 0 through DefaultIfEmpty, and
            // a missing folder gives 0 through the catch.
            return Directory.GetFiles(Path.Combine(Program.WorkDir, ".pasted"), "img_*.png")
                .Select(f => int.TryParse(Path.GetFileNameWithoutExtension(f)[4..], out var n) ? n : 0)
                .DefaultIfEmpty(0).Max();
        }
        catch { return 0; }
    }

    /// <summary>편집 바의 ＋ 브라우저: 격자에 브라우저 칸을 놓는다.</summary>
    private void CreatePreviewPane(bool closeEditMode)
    {
        if (!GateNewSession()) return;
        if (!_layoutActive) EnterGridView();
        if (closeEditMode && _editMode) ToggleLayoutEdit();
        var t = NewTab("브라우저", "auto", false, "", "", "web");
        _zoom = null;
        PlaceNew(t);
        RelayoutView();
        _focused = t;
        ScheduleCover();
        SaveLayout();
    }

    // ---------- 상태 바 ----------

    /// <summary>상태 바에 몇 초간 메시지.</summary>
    private void FlashStatus(string msg)
    {
        _stateLbl.Text = msg;
        _stateLbl.ForeColor = _design.Dark ? _design.MenuFg : C(43, 43, 43);
        // StatusTick leaves the label alone for 4000 ms after this. Clearing _lastStateText makes
        // it repaint once the flash ends, even if the state text is unchanged.
        _flashUntil = Environment.TickCount64 + 4000;
        _lastStateText = null;
    }

    /// <summary>작업 중: 후크가 busy라고 했거나, 후크 없이 입력 없는 출력이 이어질 때.</summary>
    private static bool BusyNow(TabInfo t)
    {
        long now = Environment.TickCount64;
        // Hook state 1 is busy. With hook state 0, a tab is busy when output came within 1.5 s and
        // the last input is more than 1 s old, so output that closely follows typing is not
        // counted. For example, output 500 ms ago and input 3 s ago gives busy. States 2 and 3 are
        // never busy.
        return t.HookState == 1 || (t.HookState == 0 && now - t.LastOutputTick < 1500 && now - t.LastInputTick > 1000);
    }

    private void StatusTick()
    {
        PollLoginClipboard();
        long now = Environment.TickCount64;
        foreach (var t in _tabs)
        {
            bool busy = BusyNow(t);
            // BusyStart records the tick of each idle-to-busy change, for the elapsed seconds
            // shown below.
            if (busy && !t.WasBusy) t.BusyStart = now;
            // 앱이 비활성일 때 작업이 끝나면 알림
            if (!busy && t.WasBusy && !_appActive && _ui.NotifyDone)
            {
                // The alert fires once per busy-to-idle change, only while the app is inactive and
                // notifications are on.
                t.Alert = true;
                // cbSize carries the marshalled size of the structure, and a failing native call
                // is ignored.
                var fi = new FLASHWINFO { cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(), hwnd = Handle, dwFlags = 3 | 12, dwTimeout = 0 };
                try { FlashWindowEx(ref fi); } catch { }
                _tray?.ShowBalloonTip(4000, "메모", $"'{t.Name}' 작업이 끝났어요", ToolTipIcon.Info);
            }
            t.WasBusy = busy;
        }
        _dash?.RefreshRows();
        // While a flash message is live or no tab is current, the label is left as it is, but
        // dashboard rows are still refreshed above.
        if (now < _flashUntil || _cur is not TabInfo c) return;

        string text; Color color;
        // Cases are checked in order: browser, not connected, waiting for permission, busy, idle.
        // A tab that became busy 12,500 ms ago shows 12 seconds through integer division.
        if (IsBrowser(c)) { text = "🌐 " + (c.View?.CoreWebView2?.Source ?? c.Custom); color = C(112, 116, 122); }
        else if (c.Pty == null) { text = "◌ 연결 중…"; color = C(154, 160, 166); }
        else if (c.HookState == 3) { text = "⚠ 권한 확인 기다리는 중"; color = C(217, 119, 6); }
        else if (BusyNow(c)) { text = $"● 작업 중 · {(now - c.BusyStart) / 1000}초"; color = C(26, 115, 232); }
        else { text = "○ 대기 중"; color = C(26, 127, 55); }
        // The label is written only when the text or the colour differs from the last write.
        if (text == _lastStateText && color == _lastStateColor) return;
        _lastStateText = text; _lastStateColor = color;
        _stateLbl.Text = text;
        _stateLbl.ForeColor = color;
    }

    private static void PostTo(TabInfo t, string json)
    {
        // A missing view or core skips the post, and exceptions are swallowed.
        try { t.View?.CoreWebView2?.PostWebMessageAsString(json); } catch { }
    }

    /// <summary>모든 터미널 칸에 (브라우저 칸 제외).</summary>
    private void PostAll(string json)
    {
        foreach (var t in _tabs) if (!IsBrowser(t)) PostTo(t, json);
    }

    // ---------- 가리기 ----------

    private void ScheduleCover()
    {
        if (_coverTimer == null)
        {
            // The timer is created on first use and debounces. Each call restarts the 60 ms wait,
            // so a burst of calls applies the cover once, after the last one.
            _coverTimer = new System.Windows.Forms.Timer { Interval = 60 };
            _coverTimer.Tick += (_, _) => { _coverTimer.Stop(); ApplyCover(); };
        }
        _coverTimer.Stop();
        _coverTimer.Start();
    }

    /// <summary>
    /// 긴급 가림이면 전부, 포커스 가리기가 켜져 있으면 앱이 비활성이거나 포커스가 아닌 칸을 가린다.
    /// 자동 가리기는 횟수를 세고, 무료는 하루 Pro.FreeCoversPerDay번까지.
    /// </summary>
    private void ApplyCover()
    {
        // The daily counter resets when the stored day differs from today's local date.
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        if (_ui.CoverDay != today) { _ui.CoverDay = today; _ui.CoverCount = 0; }
        bool counted = false;
        foreach (var t in _tabs)
        {
            if (IsBrowser(t)) continue;
            // capped is recomputed for each tab because the count rises inside the loop, so once
            // the limit is reached partway through, later tabs are not auto-covered.
            bool capped = !License.IsPro && _ui.CoverCount >= Pro.FreeCoversPerDay;
            // A tab is auto-covered when covering is on, the cap is not reached, and the app is
            // inactive or the tab is not the focused one. Panic covers every terminal tab
            // regardless.
            bool auto = _coverEnabled && !capped && (!_appActive || !ReferenceEquals(t, _focused));
            bool on = _panic || auto;
            // Tabs already in the wanted state are skipped, so only changes post messages or
            // count.
            if (on == t.Covered) continue;
            t.Covered = on;
            PostTo(t, on ? "{\"k\":\"cover\",\"on\":true}" : "{\"k\":\"cover\",\"on\":false}");
            // Only automatic covers count toward the daily limit and toward the per-tab count
            // drawn on the band. Panic covers do not count.
            if (on && !_panic)
            {
                t.CoverCount++; _ui.CoverCount++; counted = true;
                t.Band?.Invalidate();
            }
        }
        // Settings are written only when a count changed.
        if (counted) SaveUi();
        UpdateTitle();
    }

    /// <summary>앱에 돌아왔을 때, 오늘 무료 가리기를 다 썼으면 하루 한 번 알린다.</summary>
    private void NoticeCoverCapOnReturn()
    {
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        // Returns unless a free user has used up today's covers and has not been told yet today.
        if (License.IsPro || _cappedNoticeDay == today || _ui.CoverDay != today || _ui.CoverCount < Pro.FreeCoversPerDay) return;
        _cappedNoticeDay = today;
        // BeginInvoke shows the gate after the current event has finished.
        BeginInvoke(new Action(() => Pro.Gate(this, "자동 가리기 무제한",
            $"오늘 무료 자동 가리기 {Pro.FreeCoversPerDay}번을 다 썼어요. 내일 다시 채워져요.\n\n" +
            "Pro면 횟수 제한 없이 자리를 비울 때마다 화면을 가려요.", RealDpi())));
    }

    /// <summary>
    /// Panic takes precedence over the current tab's own cover tag.
    /// </summary>
    private string CoverTitleTag() => _panic ? "  [전체 가림]" : _cur?.Covered == true ? "  [가림]" : "";

    // ---------- 편집 바 부품 ----------

    private int Px(int v) => (int)Math.Round(v * _editBarDpi / 96.0);

    private Label EditLabel(string text) => new()
    {
        Text = text, AutoSize = true, Font = UiFont, Margin = new Padding(Px(6), Px(6), Px(2), 0)
    };

    /// <summary>fg = 글자 색.</summary>
    private Button EditBtn(string text, Action action, Color? fg = null)
    {
        // Px scales by _editBarDpi, so Px(28) is 35 at 120 dpi. The colours default to the current
        // design's edit-button colours, and RecolorEditBar repaints them when the design changes.
        var b = new Button
        {
            Text = text, AutoSize = true, Height = Px(28), FlatStyle = FlatStyle.Flat, Font = UiFont,
            Margin = new Padding(Px(6), 0, 0, 0), ForeColor = fg ?? _design.EditBtnFg, BackColor = _design.EditBtnBg, Cursor = Cursors.Hand
        };
        b.Click += (_, _) => action();
        return b;
    }

    /// <summary>− 값 + : 누르면 SetGrid로 격자에 바로 적용.</summary>
    private Control MakeStepper(Func<int> get, Action<int> set, out Label val)
    {
        var p = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        var lbl = new Label { Text = get().ToString(), AutoSize = true, Font = UiFont, Margin = new Padding(Px(2), Px(6), Px(2), 0) };
        Button Step(string text, int d)
        {
            var b = new Button { Text = text, Size = new Size(Px(26), Px(26)), FlatStyle = FlatStyle.Flat, Font = UiFont, Margin = new Padding(0) };
            // No range check happens here: the click passes get()+d to set, then reapplies the
            // grid with the current _gridCols and _gridRows.
            b.Click += (_, _) => { set(get() + d); SetGrid(_gridCols, _gridRows); };
            return b;
        }
        p.Controls.Add(Step("−", -1));
        p.Controls.Add(lbl);
        p.Controls.Add(Step("+", 1));
        // The value label is not refreshed by the steppers, so it is handed to the caller through
        // val.
        val = lbl;
        return p;
    }
}
