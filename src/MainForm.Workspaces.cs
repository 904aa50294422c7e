/*
 * Adds the main window's handlers for the terminal skin and question colour, the tray icon, the
 * global hide hotkey, sending one message to several sessions, transcript export, saved
 * workspaces, the offline message queue and session restarts. Most actions change the shared _ui
 * settings or the _tabs list and persist them through SaveUi, SaveLayout, SaveQueue or a workspace
 * file. They then push a JSON message to every WebView with PostAll, or run a script in one view
 * through Exec. Text reaches a session as a bracketed-paste block written to its PTY, followed 200
 * ms later by a carriage return on a pool thread, so multi-line text is submitted as one message.
 * A 20-second timer probes the network and drains the queue whenever it finds the app online.
 */
using System.Text;
using System.Text.Json;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace memo_gallebex3;

internal sealed partial class MainForm : Form
{
    private void ApplySkin(string id)
    {
        _ui.Skin = id; SaveUi(); WriteGallebexSettings();
        // Zip pairs menu items with Skins by position and stops at the shorter list, so only the
        // item whose paired skin has Item1 equal to id stays checked.
        foreach (var (item, skin) in _skinItems.Zip(Skins)) item.Checked = skin.Item1 == id;
        PostAll(SkinMsg());
        // The restart question appears only if at least one tab is Ready. Answering No keeps the
        // running sessions, which are already recoloured by PostAll.
        if (_tabs.Any(t => t.Ready) &&
            MessageBox.Show(this, "터미널 색은 바로 적용했어요.\n실행 중인 gallebex 화면 색까지 완전히 바꾸려면 세션을 다시 시작해야 해요.\n지금 모든 세션을 다시 시작할까요?  (대화 내용은 그대로 이어져요)",
                "터미널 스킨", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            RestartAllSessions();
    }

    private void PickQuestionColor()
    {
        using var dlg = new ColorDialog { FullOpen = true };
        // A stored colour that ColorTranslator cannot parse is ignored, and the dialog opens at
        // its default colour.
        try { if (_ui.QuestionColor != null) dlg.Color = ColorTranslator.FromHtml(_ui.QuestionColor); } catch { }
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Stored as upper-case #RRGGBB with alpha dropped, so R=255, G=128, B=0 becomes #FF8000.
        _ui.QuestionColor = $"#{dlg.Color.R:X2}{dlg.Color.G:X2}{dlg.Color.B:X2}";
        SaveUi(); PostAll(SkinMsg());
        FlashStatus("내 질문 색 적용 — 새로 보내는 메시지부터 적용돼요");
    }

// ── 시스템 트레이 + 전역 단축키 ──
    private void SetupTray()
    {
        _tray = new NotifyIcon { Visible = true, Text = "메모" };
        // Falls back to the generic application icon when the form has no icon or reading it
        // throws.
        try { _tray.Icon = Icon ?? SystemIcons.Application; } catch { _tray.Icon = SystemIcons.Application; }
        var m = new ContextMenuStrip { Font = UiFont };
        m.Items.Add("열기(&O)", null, (_, _) => ShowFromTray());
        m.Items.Add("지금 바로 가리기(&M)", null, (_, _) => TogglePanic());
        m.Items.Add(new ToolStripSeparator());
        // _reallyExit is set before Close so this close is marked as a deliberate exit from the
        // tray menu.
        m.Items.Add("끝내기(&X)", null, (_, _) => { _reallyExit = true; Close(); });
        _tray.ContextMenuStrip = m;
        _tray.DoubleClick += (_, _) => ShowFromTray();
    }

    private void ShowFromTray()
    {
        Show();
        // Show makes a hidden window visible, but a minimized one also needs WindowState set back
        // to Normal before Activate and BringToFront can raise it.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
    }

    /// <summary>다른 실행에서 "보여줘" 신호가 오면 창을 앞으로 (조용한 시작 후)</summary>
    private void StartShowSignalWatch()
    {
        var evt = Program.ShowEvent;
        // No wait handle means no cross-process signal was set up, so no watcher thread starts.
        if (evt == null) return;
        // Blocks on the handle forever. Each signal marshals ShowFromTray onto the UI thread with
        // BeginInvoke, and the loop ends if waiting or BeginInvoke throws, for example once the
        // form handle is gone. IsBackground keeps the thread from holding the process open.
        var watchThread = new Thread(() =>
        {
            while (true)
            {
                try { evt.WaitOne(); } catch { break; }
                try { BeginInvoke(new Action(ShowFromTray)); } catch { break; }
            }
        }) { IsBackground = true };
        watchThread.Start();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        SetDarkTitle(_design.Dark);
        (uint mods, Keys key, string nm)[] combos = {
            (0x0006u, Keys.M, "Ctrl+Shift+M"),
            (0x0003u, Keys.M, "Ctrl+Alt+M"),
            (0x0006u, Keys.H, "Ctrl+Shift+H"),
        };
        // Tries each combo in order under hotkey id HK_PANIC and keeps the first that registers. If
        // another program already owns Ctrl+Shift+M, Ctrl+Alt+M is tried, then Ctrl+Shift+H. If
        // all fail, _panicHotkeyName keeps its prior value, and an empty name makes the menu and
        // status texts omit the key.
        foreach (var cb in combos)
        {
            bool ok = false;
            // An exception from registration counts as failure, and the next combo is tried.
            try { ok = RegisterHotKey(Handle, HK_PANIC, cb.mods | 0x4000u, (uint)cb.key); } catch { }
            if (ok) { _panicHotkeyName = cb.nm; break; }
        }
        // The menu label names the combo that won, so the user can see which key is live.
        if (_panicMenuItem != null)
            _panicMenuItem.Text = _panicHotkeyName == "" ? "지금 바로 가리기" : "지금 바로 가리기 (전역 " + _panicHotkeyName + ")";
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        // Releases HK_PANIC while the handle still exists, and any failure is ignored.
        try { UnregisterHotKey(Handle, HK_PANIC); } catch { }
        base.OnHandleDestroyed(e);
    }

    protected override void WndProc(ref Message m)
    {
        // Only hotkey id HK_PANIC toggles the cover. The message is consumed and not passed to the base
        // procedure.
        if (m.Msg == WM_HOTKEY && m.WParam.ToInt32() == HK_PANIC) { TogglePanic(); return; }
        base.WndProc(ref m);
    }

    /// <summary>
    /// These checks run before the key reaches the page, so the shortcuts keep working while a
    /// terminal has focus. Returning true swallows the key.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {                  // WebView2 포커스 시 키 입력 보강
        if (keyData == (Keys.Control | Keys.Tab))           { NavStep(1); return true; }
        if (keyData == (Keys.Control | Keys.Shift | Keys.Tab)) { NavStep(-1); return true; }
        if (keyData == (Keys.Control | Keys.D0))            { NavLast(); return true; }
        if (keyData == (Keys.Alt | Keys.Z))                 { ToggleZoom(); return true; }
        // Ctrl with a digit 1–9 selects that tab number; Ctrl+3 gives D3 − D0 = 3. Ctrl+0 was
        // already taken above for the last tab.
        if ((keyData & Keys.Modifiers) == Keys.Control && (keyData & Keys.KeyCode) >= Keys.D1 && (keyData & Keys.KeyCode) <= Keys.D9)
        { NavIndex((int)(keyData & Keys.KeyCode) - (int)Keys.D0); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // ── 전체 가림 (캠 노출 방지) ──
    private void TogglePanic()
    {
        _panic = !_panic;
        if (_panic) _focused = null;  // 해제 시 클릭한 그 터미널에 바로 입력
        ApplyCover();
        // The status text names the registered hotkey, or the menu when no combo could be
        // registered.
        FlashStatus(_panic ? "전체 가림 — " + (_panicHotkeyName == "" ? "메뉴" : _panicHotkeyName) + " 또는 터미널 클릭으로 해제" : "가림 해제");
    }

    /// <summary>
    /// The message carries type "decoy", the enabled flag and the decoy text, and PostAll sends it
    /// to every view.
    /// </summary>
    private string DecoyMsg() => JsonSerializer.Serialize(new { type = "decoy", on = _ui.DecoyEnabled, text = _ui.DecoyText });

    private void EditDecoy()
    {
        using var dlg = new DecoyEditDialog(_ui.DecoyText, RealDpi());
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The text is saved, persisted and pushed to every view only on OK.
        _ui.DecoyText = dlg.DecoyText; SaveUi(); PostAll(DecoyMsg()); FlashStatus("가림막 메모 내용 저장됨");
    }

// ── 여러 AI에게 보내기 (여러 창에 한 메시지) ──
    private void BroadcastFlow()
    {
        // Each tab is offered with a flag that is true only when it is Ready and has a PTY.
        using var dlg = new BroadcastDialog(_tabs.Select(t => (t.Id, t.Name, t.Ready && t.Pty != null)), RealDpi());
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        if (string.IsNullOrWhiteSpace(dlg.Message) || dlg.SelectedIds.Count == 0) return;
        // Line endings are normalized to LF and trailing newlines are cut so the pasted block does
        // not end in blank lines before the Enter; "hi\r\n\r\n" becomes "hi".
        string body = dlg.Message.Replace("\r\n", "\n").TrimEnd('\n');
        int sent = 0;
        foreach (string id in dlg.SelectedIds)
        {
            // Selected ids whose tab has since closed or lost its PTY are skipped, and only
            // successful writes are counted.
            var tab = _tabs.FirstOrDefault(x => x.Id == id); var pty = tab?.Pty;
            if (tab == null || pty == null) continue;
            tab.LastInputTick = Environment.TickCount64;
            // Bracketed-paste markers wrap the text so embedded newlines arrive as one paste
            // rather than separate submissions.
            try { pty.Write(Encoding.UTF8.GetBytes("\x1b[200~" + body + "\x1b[201~")); sent++; } catch { continue; }
            // The carriage return is sent 200 ms later and not awaited, so the loop never waits. A
            // failed CR write is ignored, and the message still counts as sent.
            _ = Task.Run(async () =>
            { await Task.Delay(200); try { pty.Write(new byte[] { 0x0D }); } catch { } });
        }
        FlashStatus(sent + "개 세션에 보냈어요");
    }

    // ── 대화 내보내기 (전체 스크롤백 → 파일) ──
    private async void ExportTranscript()
    {
        // The current tab is captured before the await so the export stays tied to the tab that
        // was active when it started.
        var t = _cur;
        if (t?.View?.CoreWebView2 == null) return;
        try
        {
            // The script reads every line of the active buffer, scrollback included, trims each
            // line's trailing blanks, joins them with \n and strips trailing newlines. It returns
            // an empty string when term is not defined.
            string raw = await t.View.CoreWebView2.ExecuteScriptAsync(
                "(function(){if(!term)return'';const b=term.buffer.active,o=[];for(let i=0;i<b.length;i++){const l=b.getLine(i);o.push(l?l.translateToString(true):'');}return o.join('\\n').replace(/\\n+$/,'');})()");
            // ExecuteScriptAsync returns the result JSON-encoded, so it must be deserialized into
            // the plain string.
            string text = JsonSerializer.Deserialize<string>(raw) ?? "";
            if (text.Trim().Length == 0) { FlashStatus("내보낼 내용이 없어요"); return; }
            using var sfd = new SaveFileDialog
            {
                Filter = "텍스트 파일 (*.txt)|*.txt|모든 파일 (*.*)|*.*",
                FileName = $"{t.Name}_{DateTime.Now:yyyyMMdd_HHmm}.txt",
            };
            if (sfd.ShowDialog(this) != DialogResult.OK) return;
            File.WriteAllText(sfd.FileName, text, Encoding.UTF8);
            FlashStatus("대화 내보내기 완료");
        }
        catch (Exception ex) { MessageBox.Show(this, "내보내기 실패: " + ex.Message, "메모", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }


// ── 워크스페이스 (배치 저장/복원 — 본격) ──
    private string WsDir => Path.Combine(Program.LocalDir, "workspaces");

    /// <summary>
    /// Each invalid file-name character becomes '_' and the result is trimmed, so "a/b " becomes
    /// "a_b".
    /// </summary>
    private static string SanitizeWsName(string n)
    { foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_'); return n.Trim(); }

    private bool WorkspaceExists(string name)
        => File.Exists(Path.Combine(WsDir, SanitizeWsName(name) + ".json"));

    /// <summary>
    /// Returns the sorted names without the .json extension. A missing folder or a listing error
    /// gives an empty array.
    /// </summary>
    private string[] ListWorkspaces()
    {
        try
        {
            return Directory.Exists(WsDir)
                ? Directory.GetFiles(WsDir, "*.json").Select(Path.GetFileNameWithoutExtension)
                            .Where(n => !string.IsNullOrEmpty(n)).OrderBy(n => n).ToArray()
                : Array.Empty<string>();
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// The menu is rebuilt from disk on every call: a save entry, then one open entry per file and
    /// a delete submenu with the same names.
    /// </summary>
    private void RebuildWorkspaceMenu(ToolStripMenuItem wsMenu)
    {
        wsMenu.DropDownItems.Clear();
        wsMenu.DropDownItems.Add(Item(Pro.Label("현재 구성을 워크스페이스로 저장(&S)…"), (_, _) => SaveWorkspaceFlow()));
        var names = ListWorkspaces();
        if (names.Length > 0)
        {
            wsMenu.DropDownItems.Add(Sep());
            foreach (string n in names)
            {
                wsMenu.DropDownItems.Add(Item("▶ " + n, (_, _) => LoadWorkspace(n)));
            }
            wsMenu.DropDownItems.Add(Sep());
            var del = new ToolStripMenuItem("삭제");
            foreach (string n in names)
            {
                del.DropDownItems.Add(Item(n, (_, _) => DeleteWorkspace(n)));
            }
            wsMenu.DropDownItems.Add(del);
        }
        if (_design.Dark) SetMenuFg(wsMenu.DropDownItems, _design.MenuFg, _menu.Renderer);
    }

    /// <summary>
    /// Both save and load stop when Pro.Gate returns false.
    /// </summary>
    private bool GateWorkspace() => Pro.Gate(this, "배치 저장 · 복원 (워크스페이스)",
        "지금의 세션 구성(이름·폴더·권한·타일 배치)을 이름 붙여 저장해두고, 나중에 한 번에 그대로 되살리는 기능이에요.\n" +
        "프로젝트별로 세팅을 만들어두면 바로가기 한 번으로 시작할 수 있습니다.", RealDpi());

    private void SaveWorkspaceFlow()
    {
        // With no tabs the save stops before the gate, so no dialog opens.
        if (_tabs.Count == 0) { FlashStatus("저장할 세션이 없어요"); return; }
        if (!GateWorkspace()) return;
        using var d = new RenameDialog("", "워크스페이스로 저장", "워크스페이스 이름 (예: 출근 세팅):", RealDpi());
        if (d.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(d.NewName)) return;
        string name = SanitizeWsName(d.NewName);
        // Only layout and launch settings are stored. SessionId is always written empty, so a
        // restored workspace starts new conversations.
        var ws = new LayoutDto
        {
            Cols = _gridCols, Rows = _gridRows,
            Panes = _tabs.Select(t => new PaneDto
            {
                Name = t.Name, Mode = t.Mode, Remote = t.Remote, SessionId = "",
                WorkDir = t.WorkDir, Agent = t.Agent, Custom = t.Custom,
                ParentName = t.ParentName, ParentColor = t.ParentColor,
                Col = t.Col, Row = t.Row, ColSpan = t.ColSpan, RowSpan = t.RowSpan, Pinned = t.Pinned
            }).ToList()
        };
        try
        {
            Directory.CreateDirectory(WsDir);
            // An existing workspace with the same sanitized name is overwritten without asking.
            File.WriteAllText(Path.Combine(WsDir, name + ".json"), JsonSerializer.Serialize(ws));
            FlashStatus("워크스페이스 '" + name + "' 저장 — 파일 메뉴에서 언제든 한 번에 열려요");
        }
        catch (Exception ex) { MessageBox.Show(this, "저장 실패: " + ex.Message, "메모", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private void LoadWorkspace(string name, bool confirm = true)
    {
        if (!GateWorkspace()) return;
        LayoutDto? ws;
        try
        {
            // Any read or parse error becomes null. That, like an empty Panes list, stops the load
            // before any tab is closed.
            ws = JsonSerializer.Deserialize<LayoutDto>(
                File.ReadAllText(Path.Combine(WsDir, name + ".json")));
        }
        catch { ws = null; }
        if (ws == null || ws.Panes.Count == 0)
        {
            FlashStatus("워크스페이스를 읽지 못했어요"); return;
        }
        // Confirmation is skipped when confirm is false or no tabs are open.
        if (confirm && _tabs.Count > 0)
        {
            if (MessageBox.Show(this, $"현재 세션 {_tabs.Count}개를 닫고 '{name}' 구성으로 시작할까요?\n" +
                "(각 세션은 새 대화로 시작해요)", "워크스페이스 열기",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        }
        // ToList copies the list because CloseTab changes _tabs while the loop runs. The layout is
        // saved once at the end through SaveLayout.
        foreach (var t in _tabs.ToList()) CloseTab(t.Id, confirm: false, save: false);

        // The grid size is clamped to 1..20, so a stored 0 columns becomes 1 and 30 becomes 20.
        _gridCols = Math.Clamp(ws.Cols, 1, 20); _gridRows = Math.Clamp(ws.Rows, 1, 20);
        UpdateSteppers();
        foreach (var p in ws.Panes)
        {
            string nm = string.IsNullOrWhiteSpace(p.Name) ? DefaultTabName() : p.Name;
            // An empty session id is passed, matching the empty id written on save.
            TabInfo t = NewTab(nm, p.Mode, p.Remote, "", p.WorkDir, p.Agent, p.Custom, p.ParentName, p.ParentColor);
            t.Col = p.Col; t.Row = p.Row;
            // Spans below 1 are raised to 1. Positions are taken as stored, and ClampPanes runs
            // once after every pane is added.
            t.ColSpan = Math.Max(1, p.ColSpan); t.RowSpan = Math.Max(1, p.RowSpan);
            t.Pinned = p.Pinned; t.Item.Pinned = p.Pinned;
            t.Placed = true;
        }
        ClampPanes();
        _cur = _tabs.FirstOrDefault();
        RebuildTabStrip();
        UpdateTitle();
        RefreshPermChecks();
        // More than one tab enters grid view. A single tab switches layout mode off on both the
        // form and the tab strip and then relays out the view.
        if (_tabs.Count > 1) { EnterGridView(); } else { _layoutActive = false; _tabStrip.LayoutActive = false; RelayoutView(); }
        SaveLayout();
        FlashStatus("워크스페이스 '" + name + "' 시작");
    }

    private void DeleteWorkspace(string name)
    {
        if (MessageBox.Show(this, "워크스페이스 '" + name + "'을(를) 삭제할까요?", "워크스페이스 삭제",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // A failed delete is silent, and the menu is not rebuilt here.
        try { File.Delete(Path.Combine(WsDir, name + ".json")); FlashStatus("'" + name + "' 삭제됨"); } catch { }
    }



// ── 오프라인 자동 전송 (대화 보관함) ──
    private string QueueFile => Path.Combine(Program.LocalDir, "queue.json");

    /// <summary>
    /// Saved items are appended to whatever _queue already holds. A missing, unreadable or invalid
    /// file leaves the queue as it was.
    /// </summary>
    private void LoadQueue()
    {
        try
        {
            if (File.Exists(QueueFile))
            {
                var list = JsonSerializer.Deserialize<List<QueuedMsg>>(File.ReadAllText(QueueFile));
                if (list != null) _queue.AddRange(list);
            }
        }
        catch { }
    }

    private void SaveQueue()
    {
        // The whole queue is rewritten each time. Write errors are ignored, so the file can fall
        // behind memory.
        try { File.WriteAllText(QueueFile, JsonSerializer.Serialize(_queue)); } catch { }
    }

    private void StartNetWatch()
    {
        // The timer probes every 20 s, and one probe runs immediately so state is known at
        // startup.
        _netTimer = new WinFormsTimer { Interval = 20000 };
        _netTimer.Tick += (_, _) => CheckOnline();
        _netTimer.Start();
        CheckOnline();
    }

    private async void CheckOnline()
    {
        // 온라인 확인: api.anthropic.com:443에 TCP 연결 시도 (3s 타임아웃) — 대상은 MEMO_ONLINE_PROBE(host:port)로 바꿀 수 있다
        bool now;
        try
        {
            using var tcp = new System.Net.Sockets.TcpClient();
            var probe = (Environment.GetEnvironmentVariable("MEMO_ONLINE_PROBE") ?? "api.anthropic.com:443").Split(':');
            var task = tcp.ConnectAsync(probe[0], int.Parse(probe[1]));
            // Online means the connect task finished within 3 s and the client reports it is
            // connected. A failed connect leaves Connected false.
            now = await Task.WhenAny(task, Task.Delay(3000)) == task && tcp.Connected;
        }
        catch { now = false; }
        // With no change, each online probe retries the queue, which picks up messages whose tab
        // was not Ready last time. An offline probe does nothing.
        if (now == _online) { if (now) TryFlushQueue(); return; }
        _online = now;
        UpdateNetLabel();
        if (now) { FlashStatus("온라인 복귀 — 대기 메시지 전송"); TryFlushQueue(); }
        else FlashStatus("오프라인 — 대화 기록은 로컬에 안전, '나중에 보내기'로 보관 가능");
    }

    private void UpdateNetLabel()
    {
        // Offline with two queued messages, this gives "🔌 오프라인    📤 대기 2    UTF-8    100%".
        _rightLbl.Text = (_online ? "" : "🔌 오프라인    ") + (_queue.Count > 0 ? $"📤 대기 {_queue.Count}    " : "") + "UTF-8    100%";
        _rightLbl.ForeColor = _online ? _design.StatusRight : C(192, 57, 43);
    }

    private void TryFlushQueue()
    {
        if (!_online || _queue.Count == 0) return;
        var sent = new List<QueuedMsg>();
        foreach (var q in _queue)
        {
            // Messages are matched to tabs by SessionId. A message whose tab is missing, has no
            // PTY or is not Ready stays queued for a later pass.
            var t = _tabs.FirstOrDefault(x => x.SessionId == q.SessionId);
            var pty = t?.Pty;
            if (pty == null || !t!.Ready) continue;
            try
            {
                t.LastInputTick = Environment.TickCount64;
                byte[] data = Encoding.UTF8.GetBytes("\x1b[200~" + q.Text.Replace("\r\n", "\n").TrimEnd('\n') + "\x1b[201~");
                pty.Write(data);
                _ = Task.Run(async () =>
                { await Task.Delay(200); try { pty.Write(new byte[] { 0x0D }); } catch { } });
                // Sent items are collected here and removed after the loop, so _queue is not
                // changed while it is being enumerated.
                sent.Add(q);
            }
            catch { }
        }
        if (sent.Count > 0)
        {
            foreach (var q in sent) _queue.Remove(q);
            SaveQueue(); UpdateNetLabel();
            FlashStatus($"보관했던 메시지 {sent.Count}개 전송");
        }
    }

    private void QueueFlow()
    {
        if (_tabs.Count == 0) return;
        // The current tab's session is preselected, or none if no tab is current.
        using var d = new QueueDialog(_tabs.Select(t => (t.SessionId, t.Name)), _cur?.SessionId ?? "", _online, RealDpi());
        if (d.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(d.Message)) return;
        _queue.Add(new QueuedMsg { SessionId = d.TargetSessionId, TabName = d.TargetName, Text = d.Message, At = DateTime.Now });
        SaveQueue(); UpdateNetLabel();
        // When online the new message is tried at once, but it stays queued if its tab is not
        // Ready.
        if (_online) { TryFlushQueue(); }
        else FlashStatus("보관됨 — 온라인 복귀 시 '" + d.TargetName + "'에 전송");
    }

// ── 새 대화 시작 ──
    private void NewConversationForTab(TabInfo? t)
    {
        if (t == null) return;
        if (IsBrowser(t)) { FlashStatus("브라우저 탭에는 대화가 없어요"); return; }
        var r = MessageBox.Show(this, $"'{t.Name}' 탭의 대화를 새로 시작할까요?\n\n" +
            "· 지금까지의 대화는 그대로 보관돼요 (이 탭이 더는 이어받지 않을 뿐)\n" +
            "· 긴 대화를 끊으면 응답이 빨라지고 사용량도 줄어요\n" +
            "· 작업 폴더·모델·권한 설정은 그대로예요",
            "대화 새로 시작", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (r != DialogResult.Yes) return;

        string oldSid = t.SessionId;
        t.SessionId = Guid.NewGuid().ToString();   // 새 UUID = 새 대화 (이전 대화는 디스크에 보존)
        // Queued messages for the old id are moved to the new one so they still reach this tab.
        foreach (var q in _queue.Where(q => q.SessionId == oldSid)) q.SessionId = t.SessionId;  // 대기 메시지 보존
        SaveQueue();
        // Ready stays set: the page sends "ready" only once, and the new CLI starts right away.
        RestartPty(t);
        SaveLayout();
        FlashStatus("'" + t.Name + "' 대화를 새로 시작했어요 — 이전 대화는 보관돼요");
    }

    private void RestartAllSessions()
    {
        foreach (var t in _tabs)
        {
            if (t.Pty == null || !t.Ready) continue;          // 실행 중인 것만
            RestartPty(t);
        }
        FlashStatus("모든 세션 다시 시작 — 대화는 이어져요");
    }

    /// <summary>탭의 세션 id로 CLI만 다시 띄운다 (다시 시작은 같은 id, 새 대화는 새 id).</summary>
    private void RestartPty(TabInfo t)
    {
        try { t.Pty?.Dispose(); } catch { }
        try { if (t.Pid > 0) System.Diagnostics.Process.GetProcessById(t.Pid).Kill(entireProcessTree: true); } catch { }
        // The old PTY is disposed and its whole process tree killed before a new one starts.
        t.Pty = null;
        Exec(t, "term&&term.reset()");
        // The PTY restarts at the last known size with a floor of 20×5, so LastCols of 0 gives 20
        // columns.
        StartPty(t, (short)Math.Max(20, t.LastCols), (short)Math.Max(5, t.LastRows));
    }

    /// <summary>
    /// The script runs fire-and-forget, and a tab with no view or core does nothing.
    /// </summary>
    private void Exec(TabInfo? t, string js) { try { t?.View?.CoreWebView2?.ExecuteScriptAsync(js); } catch { } }

    /// <summary>
    /// Only top-level drop-downs that are open get closed.
    /// </summary>
    private void CloseOpenMenus() { foreach (var mi in _menu.Items.OfType<ToolStripMenuItem>()) if (mi.HasDropDownItems && mi.DropDown.Visible) mi.HideDropDown(); }


    private void RemoteInfo()
    {
        if (_cur == null) return;
        MessageBox.Show($"'{_cur.Name}' 탭은 --remote-control \"{_cur.Name}\" 로 실행 중이에요.\n폰의 Gallebex 앱 세션 목록에서 이 이름으로 이어서 쓸 수 있습니다.", "원격으로 보기", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // ── 전체 화면 ──
    private void ToggleFullscreen()
    {
        if (!_full)
        {
            // The prior window state and border are saved only on entering, so leaving can restore
            // them.
            _preWS = WindowState; _preBS = FormBorderStyle;
            FormBorderStyle = FormBorderStyle.None;
            // Setting Normal first forces the maximize to be applied again with no border, even if
            // the window was already maximized.
            WindowState = FormWindowState.Normal; WindowState = FormWindowState.Maximized;
            _full = true;
        }
        else
        {
            FormBorderStyle = _preBS; WindowState = _preWS;
            _full = false;
        }
    }
}
