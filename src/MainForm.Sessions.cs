/*
 * Runs the main window's session workspace: it builds the layout-edit toolbar, starts WebView2 and
 * the timers at launch, and keeps a grid of TabInfo tiles whose positions are checked for overlap,
 * pushed apart, saved to layout.json and restored from it. Each tile gets a WebView2 that loads
 * either the local terminal page or, for browser-type agents, a web page. The terminal page sends
 * a "ready" web message, which starts a ConPTY process; that process's output is base64-encoded
 * and posted back to the page. OnWebMsg dispatches input, resize, clipboard, focus and navigation
 * messages from the page. New sessions pass a free-tier count gate before NewTab, and an update
 * prompt appears at most once per morning or afternoon period.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace memo_gallebex3;

sealed partial class MainForm : Form
{
    /// <summary>
    /// Rebuilds the bar from scratch, clearing old controls first so a second call does not stack
    /// duplicates; _editBarDpi records the DPI it was built for, and every size goes through Px so
    /// it scales with that DPI.
    /// </summary>
    void BuildEditBar()
    {
        _editBar.Controls.Clear();
        _editBarDpi = RealDpi();
        _editBar.Height = Px(40);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(Px(8), Px(6), 0, 0), BackColor = _editBar.BackColor };

        bar.Controls.Add(EditLabel("열"));
        // The getter and setter lambdas let the stepper read and write the grid size fields
        // directly, and the out parameter keeps its value control in a field.
        bar.Controls.Add(MakeStepper(() => _gridCols, v => _gridCols = v, out _colVal));
        bar.Controls.Add(EditLabel("×"));
        bar.Controls.Add(EditLabel("행"));
        bar.Controls.Add(MakeStepper(() => _gridRows, v => _gridRows = v, out _rowVal));

        // ＋ 세션 ▾ — 자주 쓰는 AI를 이름 묻지 않고 바로 (Pro 게이트는 QuickAddSession 안에서)
        var addMenu = new ContextMenuStrip { Font = UiFont };
        foreach (var (val, label) in NewTabDialog.QuickAgents)
            addMenu.Items.Add(label, null, (_, _) => QuickAddSession(val));
        addMenu.Items.Add(new ToolStripSeparator());
        addMenu.Items.Add("종류 선택 (이름·폴더·권한까지)…", null, (_, _) => NewTabFlow());
        // Declared as null first so the click lambda can capture the button it belongs to; the
        // menu opens just below it, offset by the button's own height.
        Button? addBtn = null;
        addBtn = EditBtn("＋ 세션 ▾", () =>
        {
            addMenu.Show(addBtn!, new Point(0, addBtn!.Height));
        });
        bar.Controls.Add(addBtn);
        // closeEditMode: false keeps the bar in edit mode after the browser pane is added.
        bar.Controls.Add(EditBtn("＋ 브라우저", () => CreatePreviewPane(closeEditMode: false), C(31, 138, 63)));
        bar.Controls.Add(EditBtn("＋ 새 탭 (종류 선택)…", NewTabFlow));
        bar.Controls.Add(EditBtn("✓ 편집 완료", ToggleLayoutEdit, C(43, 43, 43)));

        _editBar.Controls.Add(bar);
    }

    async Task InitApp()
    {
        // If creation fails, a message is shown and _env stays null; EnsureView tries to create it
        // again with ??= when the first view is needed.
        try { _env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.LocalDir, "WebView2")); }
        catch (Exception ex) { MessageBox.Show("WebView2 초기화 실패: " + ex.Message, "메모"); }

        // The start workspace is used only on Pro and only if it exists; otherwise layout.json is
        // restored, and if that yields nothing a single default tab opens.
        if (License.IsPro && !string.IsNullOrEmpty(Program.StartWorkspace) && WorkspaceExists(Program.StartWorkspace))
            LoadWorkspace(SanitizeWsName(Program.StartWorkspace), false);  // 전환 시에는 다시 저장하지 않음
        else if (!RestoreLayout())
            NewTab(DefaultTabName(), _defaultMode);
        RelayoutView();

        // A 150 ms tick drives StatusTick for as long as the form lives.
        _statusTimer = new System.Windows.Forms.Timer { Interval = 150 };
        _statusTimer.Tick += (_, _) => StatusTick();
        _statusTimer.Start();
        LoadQueue();
        UpdateNetLabel();
        StartNetWatch();
        AutoUpdateCheck();   // 앱 시작 시 (오전/오후 1회)
        // 30 × 60 × 1000 = 1,800,000 ms, so a check every 30 minutes; AutoUpdateCheck returns
        // early once the current AM/PM period has already prompted.
        _updateTimer = new System.Windows.Forms.Timer { Interval = 30 * 60 * 1000 };
        _updateTimer.Tick += (_, _) => AutoUpdateCheck();
        _updateTimer.Start();
    }

    string LayoutFile => Path.Combine(Program.LocalDir, "layout.json");

    /// 배치된 타일끼리 영역이 겹치는가 (탭 보기에서 아직 배치 안 된 탭은 빼고)
    bool HasOverlap()
    {
        // Checks every pair once (j starts after i); tabs not yet placed on the grid are skipped.
        for (int i = 0; i < _tabs.Count; i++)
            for (int j = i + 1; j < _tabs.Count; j++)
            {
                var a = _tabs[i]; var b = _tabs[j];
                if (a.Placed && b.Placed && Overlaps(a, b))
                    return true;
            }
        return false;
    }

    /// <summary>
    /// Half-open span test, columns [Col, Col+ColSpan). Example: a at column 0 with span 2 and b at
    /// column 2: 0 &lt; 3 holds but 2 &lt; 2 fails, so tiles that only touch edges do not overlap.
    /// </summary>
    static bool Overlaps(TabInfo a, TabInfo b) =>
        a.Col < b.Col + b.ColSpan && b.Col < a.Col + a.ColSpan && a.Row < b.Row + b.RowSpan && b.Row < a.Row + a.RowSpan;

    /// 그 자리에 타일이 들어가는가 (격자 안이고 배치된 다른 타일과 겹치지 않음)
    bool CellFits(int c, int r, int cs, int rs, IEnumerable<TabInfo> blockers)
    {
        // Bounds check first. Example: a 2-wide tile at c = 3 in a 4-column grid fails because 3 +
        // 2 = 5 > 4; unplaced blockers are ignored.
        if (c < 0 || r < 0 || c + cs > _gridCols || r + rs > _gridRows) return false;
        foreach (var b in blockers)
            if (b.Placed && c < b.Col + b.ColSpan && b.Col < c + cs && r < b.Row + b.RowSpan && b.Row < r + rs) return false;
        return true;
    }

    /// 밀어낼 타일이 비켜설 빈자리 — 같은 줄 우선, 그다음 위쪽 줄부터
    (int col, int row)? FindFreeSpotFor(TabInfo p, IEnumerable<TabInfo> blockers)
    {
        int cs = p.ColSpan, rs = p.RowSpan;
        var rows = new List<int>();
        // Row order: the tile's own row first if it still fits vertically, then every other row
        // from the top. Example: 3 rows, tile at row 1 with span 1 gives rows [1, 0, 2].
        if (p.Row + rs <= _gridRows) rows.Add(p.Row); // 같은 줄 우선
        for (int r = 0; r + rs <= _gridRows; r++) if (r != p.Row) rows.Add(r);
        foreach (int r in rows)
        {
            // Within a row, columns from the current one rightward are tried first, then the whole
            // row from column 0.
            for (int c = Math.Max(0, p.Col); c + cs <= _gridCols; c++) // 기존 가로 위치와 가까운 곳부터
                if (CellFits(c, r, cs, rs, blockers)) return (c, r);
            for (int c = 0; c + cs <= _gridCols; c++)
                if (CellFits(c, r, cs, rs, blockers)) return (c, r);
        }
        return null;
    }

    /// 겹침 해소 — 새로 놓거나 자리가 바뀐 타일을 기준으로, 걸리는 기존 타일을 빈자리로 민다(연쇄).
    void PushOverlaps(TabInfo moved)
    {
        // A snapshot of the other placed tiles; moved itself is never relocated, so the tile just
        // placed keeps its spot.
        var all = _tabs.Where(p => p != moved && p.Placed).ToList();
        // The guard caps the work at 100 relocations, so chained pushes cannot loop forever.
        for (int guard = 0; guard < 100; guard++)
        {
            var victim = all.FirstOrDefault(p => Overlaps(p, moved));
            if (victim == null)
            {
                // moved와 겹치는 타일이 없으면 나머지 타일끼리 겹친 쌍을 찾아 해소 (영구 겹침 방지)
                for (int i = 0; i < all.Count && victim == null; i++)
                    for (int j = i + 1; j < all.Count; j++)
                        if (Overlaps(all[i], all[j])) { victim = all[j]; break; }
            }
            if (victim == null) break;
            // Blockers include moved and every tile except the victim, so the victim's own current
            // spot can come back as a candidate.
            var spot = FindFreeSpotFor(victim, _tabs.Where(x => x != victim));
            // Stops when no free spot exists or the spot equals the current position; overlap can
            // then remain, and SaveLayout will refuse to save.
            if (spot == null || (spot.Value.col == victim.Col && spot.Value.row == victim.Row)) break;
            victim.Col = spot.Value.col; victim.Row = spot.Value.row;
        }
    }

    /// 레이아웃 저장 — 타일끼리 겹쳐 있으면 저장하지 않음(이전 상태 유지)
    void SaveLayout()
    {
        // One tile cannot overlap anything, so the pairwise check runs only when there are two or
        // more.
        if (_tabs.Count > 1 && HasOverlap())
        {
            FlashStatus("타일이 겹쳐 있어 저장 안 함 — 겹침을 풀어주세요");
            return;
        }
        try
        {
            var dto = new LayoutDto
            {
                Cols = _gridCols, Rows = _gridRows,
                Panes = _tabs.Select(t => new PaneDto
                {
                    Name = t.Name, Mode = t.Mode, Remote = t.Remote, SessionId = t.SessionId, WorkDir = t.WorkDir,
                    Agent = t.Agent, Custom = t.Custom,
                    ParentName = t.ParentName, ParentColor = t.ParentColor,
                    Col = t.Col, Row = t.Row, ColSpan = t.ColSpan, RowSpan = t.RowSpan, Pinned = t.Pinned
                }).ToList()
            };
            // Overwrites the file in one call; serialization or write errors are swallowed without
            // a message.
            File.WriteAllText(LayoutFile, JsonSerializer.Serialize(dto));
        }
        catch { }
    }

    bool RestoreLayout()
    {
        // Any read, parse or setup exception returns false, which makes InitApp open a fresh
        // default tab instead.
        try
        {
            if (!File.Exists(LayoutFile)) return false;
            var dto = JsonSerializer.Deserialize<LayoutDto>(File.ReadAllText(LayoutFile));
            if (dto == null || dto.Panes.Count == 0) return false;
            // Grid size is clamped to 1..20. Example: a saved Cols of 0 becomes 1, and 35 becomes
            // 20.
            _gridCols = Math.Max(1, Math.Min(20, dto.Cols)); _gridRows = Math.Max(1, Math.Min(20, dto.Rows));
            UpdateSteppers();
            foreach (var p in dto.Panes)
            {
                // 옛 기본 탭 이름을 현재 계정명으로 교정
                // ("메모" 또는 "메모-2" → "<로그인계정>" / "<로그인계정>-2")
                string nm = p.Name;
                // nm[2..] drops the two-character old prefix and keeps "" or "-2", so the second
                // old default becomes the login name plus "-2".
                if (nm == "메모" || Regex.IsMatch(nm, "^메모-\\d+$"))
                    nm = LoginName() + nm[2..];
                // NewTab raises _seq and starts a view for each restored pane, so ids are handed
                // out again rather than read from the file.
                var t = NewTab(nm, p.Mode, p.Remote, p.SessionId, p.WorkDir, p.Agent, p.Custom, p.ParentName, p.ParentColor);
                // Spans are floored at 1 so a zero or negative saved span cannot create an empty
                // tile.
                t.Col = p.Col; t.Row = p.Row; t.ColSpan = Math.Max(1, p.ColSpan); t.RowSpan = Math.Max(1, p.RowSpan);
                t.Pinned = p.Pinned; t.Item.Pinned = p.Pinned;
                t.Placed = true;
            }
            ClampPanes();
            // If overlap remains after ClampPanes, every tab is marked unplaced so positions get
            // assigned again later.
            if (HasOverlap()) foreach (var t in _tabs) t.Placed = false;   // 배치 전에 저장된 탭들: 격자에 들어갈 때 다시 배치
            // NewTab left the last restored tab as current; this switches it to the first.
            _cur = _tabs.FirstOrDefault();
            RebuildTabStrip();
            UpdateTitle();
            RefreshPermChecks();
            return true;
        }
        catch { return false; }
    }

    async void EnsureView(TabInfo t)
    {
        // Returns early if a view already exists; the control is added to _content before the
        // async setup so the tile has a surface right away.
        if (t.View != null) return;
        var r = _content.ClientRectangle;
        // When the content area is under 100 px wide (for example before layout), an 800×500
        // starting size is used instead.
        if (r.Width < 100) r = new Rectangle(0, 0, 800, 500);
        var wv = new WebView2 { Visible = true, Bounds = r };
        t.View = wv; _content.Controls.Add(wv);
        try
        {
            // Creates the environment here if InitApp's attempt failed, using the same user-data
            // folder.
            _env ??= await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.LocalDir, "WebView2"));
            await wv.EnsureCoreWebView2Async(_env);
            var cv = wv.CoreWebView2;
            wv.DefaultBackgroundColor = Color.White;
            cv.Settings.AreDefaultContextMenusEnabled = false;
            cv.Settings.AreBrowserAcceleratorKeysEnabled = false;
            cv.Settings.IsStatusBarEnabled = false;
            cv.Settings.IsZoomControlEnabled = false;
            cv.Settings.IsPinchZoomEnabled = false;
            cv.Settings.AreDevToolsEnabled = true; // F12 개발자 도구: 문제 진단용
            cv.WebMessageReceived += (_, e) => OnWebMsg(t, e);
            // Maps the app's web folder to a virtual https host so the terminal page and its
            // assets load from disk.
            cv.SetVirtualHostNameToFolderMapping("memoclaude3.local",
                Path.Combine(AppContext.BaseDirectory, "web"), CoreWebView2HostResourceAccessKind.Allow);

            // ---- 웹사이트 슬롯: 터미널 대신 내장 브라우저 ----
            if (IsBrowser(t))
            {
                // Browser tiles turn back on the keys, context menu and pinch zoom that were
                // disabled above for terminal tiles.
                cv.Settings.AreBrowserAcceleratorKeysEnabled = true; // 이 슬롯에서는 F5·새로고침 허용
                cv.Settings.AreDefaultContextMenusEnabled = true;
                cv.Settings.IsPinchZoomEnabled = true;
                t.Ready = true; // 브라우저는 ready 핸드셰이크·PTY를 거치지 않음
                EnsureBrowserBar(t, cv);
                // URL choice: Custom when set; otherwise the "preview" agent gets a local
                // development address and the other browser agents get a default start page.
                string url = !string.IsNullOrWhiteSpace(t.Custom) ? t.Custom
                    : t.Agent == "preview" ? "http://localhost:3000" : "https://www.google.com";
                cv.Navigate(url);
                RelayoutView();
                return;
            }

            // The query string passes the Windows build, skin, font size and agent; the question
            // color is URL-escaped and appended only when one is set.
            cv.Navigate($"https://memoclaude3.local/term.html?build={_winBuild}&skin={_ui.Skin}&fs={_fsize}&agent={t.Agent}" +
                (_ui.QuestionColor != null ? "&qc=" + Uri.EscapeDataString(_ui.QuestionColor) : ""));
        }
        catch (Exception ex) { FlashStatus($"'{t.Name}' 화면을 열지 못했어요 — {ex.Message}"); }
        // Also runs after a failed setup so the tile is still laid out.
        RelayoutView();
    }

    void OnWebMsg(TabInfo t, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string msg;
        // Non-string messages throw here and are dropped, as are empty ones.
        try { msg = e.TryGetWebMessageAsString(); } catch { return; }
        if (string.IsNullOrEmpty(msg)) return;
        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(msg);
            // Clone copies the root out of the JsonDocument, so it stays usable after the using
            // disposes the document.
            root = doc.RootElement.Clone();
        }
        catch { return; }
        string k = root.TryGetProperty("k", out var kk) ? kk.GetString() ?? "" : "";
        switch (k)
        {
            case "ready":
                // Handled once per tab; a repeated "ready" would otherwise start a second PTY.
                if (t.Ready) break;
                t.Ready = true;
                PostTo(t, DecoyMsg());
                {
                    // Terminal sizes are cast to short because the PTY Start and Resize calls take
                    // short values.
                    short cols = (short)root.GetProperty("c").GetInt32(), rows = (short)root.GetProperty("r").GetInt32();
                    StartPty(t, cols, rows);
                }
                break;
            case "i":
                t.LastInputTick = Environment.TickCount64;
                var input = root.GetProperty("d").GetString() ?? "";
                // Sent as UTF-8 bytes; if the PTY has not started yet, the input is dropped.
                t.Pty?.Write(Encoding.UTF8.GetBytes(input));
                // 후크의 "입력 생성" 신호 — 포커스 리포트(\x1b[I \x1b[O) 제외
                if (t.HookState == 3 && input != "\x1b[I" && input != "\x1b[O")
                {
                    // The hook timestamp reuses LastInputTick so both record the same moment.
                    t.HookState = 1; t.HookTick = t.LastInputTick;
                }
                break;
            case "r":
                {
                    int c2 = root.GetProperty("c").GetInt32(), r2 = root.GetProperty("r").GetInt32();
                    // Resizes only on a real change, so repeated reports of the same size do not
                    // resize the PTY again.
                    if (c2 != t.LastCols || r2 != t.LastRows)
                    {
                        t.LastCols = c2; t.LastRows = r2;
                        t.Pty?.Resize((short)c2, (short)r2);
                    }
                    break;
                }
            case "paste":
                PasteToTab(t);
                break;
            case "copy":
                string? toCopy = root.GetProperty("text").GetString();
                if (!string.IsNullOrEmpty(toCopy)) TrySetClipboard(toCopy);
                break;
            case "focus":
                CloseOpenMenus();
                if (_panic) _panic = false; // 타일을 다시 누르면 긴급 모드 해제
                t.Alert = false;            // 보러 왔으니 알림 표시 해제
                SetCur(t);
                _focused = t;
                ScheduleCover();
                break;
            case "nav":
                // A missing "a" gives an empty string, which matches no case and does nothing.
                switch (root.TryGetProperty("a", out var na) ? na.GetString() : "")
                {
                    case "next": NavStep(1); break;
                    case "prev": NavStep(-1); break;
                    // A missing "n" defaults to index 1.
                    case "idx": NavIndex(root.TryGetProperty("n", out var nn) ? nn.GetInt32() : 1); break;
                    case "last": NavLast(); break;
                    case "dir": NavDirection(root.TryGetProperty("d", out var nd) ? nd.GetString() ?? "" : ""); break;
                    case "zoom": ToggleZoom(); break;   // 타일 확대/원상복귀
                    case "dup": DuplicateTab(); break;  // 선택한 테두리의 세션 복제
                    case "preset": CyclePreset(); break;
                    case "rename": RenameCurrent(); break; // 선택한 테두리의 이름 변경
                }
                break;
            case "blur":
                // Clears focus only if this tab still holds it, so a late blur after another tile
                // took focus does not wipe the new focus.
                if (_focused == t) _focused = null;
                ScheduleCover();
                break;
        }
    }

    /// 무료 버전은 세션 2개까지 — 추가 시도 시 Pro 안내. Pro면 통과.
    bool GateNewSession()
    {
        // Passes for Pro or with fewer than two tabs. Example: on the free tier with two tabs
        // open, Pro.Gate decides.
        if (License.IsPro || _tabs.Count < 2) return true;
        return Pro.Gate(this, "세션 무제한",
            $"무료로는 세션을 2개까지 동시에 열 수 있어요. 지금 {_tabs.Count}개가 열려 있습니다.\n\n" +
            "Pro면 개수 제한 없이 여러 AI를 한 화면에 띄워 동시에 굴릴 수 있어요.",
            RealDpi());
    }

    /// 설정창 없이 바로 새 세션 — 이름·폴더는 자동(계정-번호 / 이름_날짜시간), 모드는 기본 모드.
    void QuickAddSession(string agent)
    {
        if (!GateNewSession()) return;
        string name = DefaultTabName();
        // The remote flag is set only when the agent is the default agent value; the work folder
        // is created from the generated name.
        var t = NewTab(name, _defaultMode, agent == "gallebex", "", AutoWorkDir(name), agent);
        // The tile is placed and laid out, then saved right away so the new session persists.
        PlaceNew(t);
        RelayoutView();
        SaveLayout();
        _focused = t; ScheduleCover();
    }

    void NewTabFlow()
    {
        if (!GateNewSession()) return;
        using var dlg = new NewTabDialog(DefaultTabName(), _defaultMode, RealDpi(), License.IsPro);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Folder creation errors are ignored; StartPty falls back to Program.WorkDir when the
        // folder is missing.
        if (!string.IsNullOrWhiteSpace(dlg.WorkDir))
            try { Directory.CreateDirectory(dlg.WorkDir); } catch { } // 새로 지정한 폴더가 없으면 생성 (세션 시작이 실패하지 않도록)
        var t = NewTab(dlg.TabName, dlg.Mode, dlg.Remote, "", dlg.WorkDir, dlg.Agent, dlg.Custom);
        // The tile is placed only while the layout is active; otherwise it stays unplaced, but the
        // layout is saved either way.
        if (_layoutActive)
        {
            PlaceNew(t);
            RelayoutView();
            _focused = t; ScheduleCover();
        }
        SaveLayout();
    }

    async void CheckUpdate()
    {
        Updater.Info info;
        try { info = await Updater.FetchAsync(); }
        catch { MessageBox.Show(this, "업데이트 서버에 연결할 수 없어요.\n(인터넷 연결을 확인해 주세요.)", "업데이트 확인", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        // A version equal to or older than the current one counts as up to date; ToString(3) shows
        // three version parts.
        if (info.Version <= Updater.Current)
        {
            MessageBox.Show(this, "이미 최신 버전이에요.  (v" + Updater.Current.ToString(3) + ")", "업데이트 확인", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        PromptUpdate(info);
    }

    async void PromptUpdate(Updater.Info info)
    {
        if (MessageBox.Show(this,
            $"새 버전 v{info.Version.ToString(3)} 이 있어요. (현재 v{Updater.Current.ToString(3)})\n\n{info.Notes}\n\n" +
            "지금 자동으로 업데이트할까요?\n다운로드 후 자동으로 닫히고 새 버전으로 다시 시작해요.",
            "업데이트", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
        try
        {
            // Exits the app when the download-and-apply call reports success; a false result shows
            // a failure message instead.
            if (await Updater.DownloadAndApplyAsync(info.Url)) Application.Exit();
            else MessageBox.Show(this, "업데이트 적용에 실패했어요. 잠시 후 다시 시도해 주세요.", "업데이트", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (Exception ex) { MessageBox.Show(this, "업데이트 실패: " + ex.Message, "업데이트", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// 자동 안내는 하루 2번(오전/오후 1회씩) — 같은 구간에는 안내를 한 번만
    static string UpdatePeriodKey()
    {
        var now = DateTime.Now;
        // Uses local time: hours 0–11 give "-AM" and 12–23 give "-PM", for example a date key plus
        // "-PM" at 15:00.
        return now.ToString("yyyy-MM-dd") + (now.Hour < 12 ? "-AM" : "-PM");
    }

    async void AutoUpdateCheck()
    {
        string period = UpdatePeriodKey();
        if (_ui.LastUpdatePromptKey == period) return; // 이번 구간에는 이미 안내함
        Updater.Info info;
        try { info = await Updater.FetchAsync(); }
        catch { return; } // 자동 확인은 조용히 넘어감
        // The period key is recorded only when a newer version is found, so fetch failures and
        // up-to-date checks do not use up the period.
        if (info.Version <= Updater.Current) return;
        // The key is saved before the prompt, so declining it still suppresses further prompts in
        // the same period.
        _ui.LastUpdatePromptKey = period;
        SaveUi();
        PromptUpdate(info);
    }

    /// 현재 Windows 계정의 표시 이름. 빈 값이면 환경변수 사용자명.
    static string LoginName()
    {
        try
        {
            // 256-character buffer; the result is accepted only on a nonzero return with non-empty
            // text, otherwise Environment.UserName is used.
            var sb = new StringBuilder(256);
            uint size = 256;
            if (GetUserNameEx(3, sb, ref size) != 0 && sb.Length > 0)
                return sb.ToString().Trim();
        }
        catch { }
        return Environment.UserName;
    }

    /// 탭의 표시용 이름: 첫 탭은 "<로그인계정>", 그다음부터 "<로그인계정>-<번호>"
    string DefaultTabName() => _tabs.Count == 0 ? LoginName() : $"{LoginName()}-{_seq + 1}";

    /// 세션 작업 폴더 자동 지정: <세션 기본 폴더>\<이름>_<날짜시간> (없으면 생성). 실패하면 빈 문자열.
    static string AutoWorkDir(string name)
    {
        try
        {
            // Invalid file-name characters become '_'. Example: "a:b" becomes "a_b".
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            // The timestamp has minute resolution, so the same name in the same minute resolves to
            // the same folder; CreateDirectory does not fail on an existing folder.
            var p = Path.Combine(Program.SessionBaseDir(), $"{name.Trim()}_{DateTime.Now:yyyy-MM-dd_HHmm}");
            Directory.CreateDirectory(p);
            return p;
        }
        catch { return ""; }
    }

    TabInfo NewTab(string name, string mode, bool remote = true, string sessionId = "", string workDir = "",
                   string agent = "gallebex", string custom = "", string parentName = "", int parentColor = -1)
    {
        // _seq only grows, so ids t1, t2, … stay unique after tabs close; ColorIndex is derived
        // from it too.
        _seq++;
        string id = "t" + _seq;
        var item = new TabStrip.Item { Id = id, Title = name };
        // A new GUID is generated when no saved session id is given.
        string sid = string.IsNullOrWhiteSpace(sessionId) ? Guid.NewGuid().ToString() : sessionId;
        var t = new TabInfo
        {
            Id = id, Name = name, SessionId = sid, WorkDir = workDir,
            Agent = string.IsNullOrWhiteSpace(agent) ? "gallebex" : agent, Custom = custom,
            ParentName = parentName, ParentColor = parentColor,
            Mode = mode, Model = _defaultModel, Remote = remote, PermIndex = PermIdxOf(mode),
            ColorIndex = _seq - 1, Item = item,
        };
        _tabs.Add(t);
        if (_flashUntil == long.MaxValue) _flashUntil = 0;
        // The new tab becomes current and its view is created at once.
        _cur = t;
        EnsureView(t);          // 만들어진 세션은 숨기지 않고 바로 보여줌
        RebuildTabStrip();
        RefreshPermChecks();
        UpdateTitle();
        return t;
    }

    void StartPty(TabInfo t, short cols, short rows)
    {
        t.LastCols = cols; t.LastRows = rows;
        t.StartTick = Environment.TickCount64;
        // HookState starts at 0 for every new process.
        t.HookState = 0;

        var pty = new ConPtySession();
        t.Pty = pty;
        pty.Output += (buf, len) =>
        {
            t.LastOutputTick = Environment.TickCount64;
            // "Set model to …" 출력에서 현재 모델명 추적
            try
            {
                // OutTail carries the last 256 characters of output, so a marker split across two
                // chunks is still found.
                var txt = t.OutTail + Encoding.UTF8.GetString(buf, 0, len);
                int i = txt.LastIndexOf("Set model to", StringComparison.Ordinal);
                if (i >= 0)
                {
                    // Looks at up to 60 characters from the marker, cut at the first line break.
                    string seg = txt.Substring(i, Math.Min(60, txt.Length - i)).Split('\r', '\n')[0];
                    string? found = seg.Contains("Opus") ? "opus" : seg.Contains("Fable") ? "fable"
                        : seg.Contains("Sonnet") ? "sonnet" : seg.Contains("Haiku") ? "haiku" : null;
                    if (found != null) t.Model = found;
                }
                if (t.Agent == "gallebex" && txt.Contains("Paste code here")) // 로그인 링크 → 클립보드 (코드 단계)
                {
                    txt = "";   // 한 번만: 꼬리에 남은 안내가 로그인 뒤에 감시를 다시 켜지 않게
                    // Marshalled to the UI thread; skipped when this tab is already the
                    // clipboard-watch target.
                    if (_loginClipTarget != t) BeginInvoke(new Action(() => WatchLoginClipboard(t)));
                }
                // Keeps only the last 256 characters for the next chunk.
                t.OutTail = txt.Length > 256 ? txt[^256..] : txt;
            }
            catch { }
            // Base64 lets arbitrary bytes travel inside a JSON string; the post is made on the UI
            // thread, as WebView2 requires, and errors from a disposed form are swallowed.
            string b64 = Convert.ToBase64String(buf, 0, len);
            try
            {
                BeginInvoke(new Action(() =>
                {
                    try { t.View?.CoreWebView2?.PostWebMessageAsString("{\"k\":\"o\",\"d\":\"" + b64 + "\"}"); }
                    catch { }
                }));
            }
            catch { }
        };
        pty.Exited += () =>
        {
            // The exit handler also runs on the UI thread.
            try { BeginInvoke(new Action(() => OnTabExited(t))); } catch { }
        };

        // 저장된 작업 폴더가 사라졌으면 기본 폴더로 시작 (세션이 안 뜨는 문제 방지)
        string dir = (!string.IsNullOrWhiteSpace(t.WorkDir) && Directory.Exists(t.WorkDir)) ? t.WorkDir : Program.WorkDir;
        // Pid is recorded only when Start succeeds; a failure shows an error dialog.
        try { pty.Start(BuildCmd(t), dir, cols, rows); t.Pid = pty.ProcessId; }
        catch (Exception ex) { MessageBox.Show("실행 실패: " + ex.Message, "메모", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// npm 전역 설치로 생긴 실행 파일(.cmd)이 있는가
    static bool NpmCmdExists(string exe)
    {
        // Looks for the .cmd shim that a global npm install places under the roaming application
        // data npm folder.
        try { return File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm", exe + ".cmd")); }
        catch { return false; }
    }

    /// 스크립트를 base64로 감싸 명령줄에서 따옴표/특수문자 문제 없이 실행
    static string PsEnc(string script) => Convert.ToBase64String(Encoding.Unicode.GetBytes(script));

    static string InstallGallebexCmd(string flags)
    {
        var exe = Program.GallebexExe;
        // -EncodedCommand expects base64 of UTF-16LE text, which PsEnc produces with
        // Encoding.Unicode.
        var inst = PsEnc("irm https://gallebex.ai/install.ps1 | iex");
        // The cmd /k chain runs the installer, then launches the executable with flags if it now
        // exists, or prints a manual-install hint otherwise; /k keeps the console open.
        return "cmd /k \"echo. & echo    [Gallebex Code] 를 처음 실행이라 설치할게요. 1~2분 걸릴 수 있어요... & echo. & " +
               $"powershell -NoProfile -ExecutionPolicy Bypass -EncodedCommand {inst} & echo. & " +
               $"if exist \"{exe}\" (echo    설치 완료 - 시작합니다. & echo. & \"{exe}\"{flags}) " +
               "else (echo    [!] 자동 설치에 실패했어요. 인터넷 연결을 확인하고 탭을 다시 열어보세요. & echo    수동 설치: https://gallebex.com/gallebex-code)\"";
    }

    static string AutoInstall(string exe, string pkg, string run)
    {
        // Known command names map to display names; any other value is shown as the command
        // itself.
        string name = exe switch { "codex" => "Codex CLI", "gemini" => "Gemini CLI", "copilot" => "GitHub Copilot CLI",
                                   "opencode" => "opencode", "qwen" => "Qwen Code", _ => exe };
        // Already installed: run directly without the install step.
        if (NpmCmdExists(exe)) return "cmd /k " + run;
        // "where npm" decides the branch: with npm present it installs the package globally and
        // then runs it; without npm it prints a Node.js requirement message.
        return $"cmd /k \"where npm >nul 2>nul && (echo. & echo    [{name}] 를 처음 실행이라 설치할게요. 1~2분 걸릴 수 있어요... & echo. & npm install -g {pkg} & echo. & echo    설치 완료 - 시작합니다. & echo. & {run}) || " +
               $"(echo. & echo    [!] {name} 는 Node.js 가 필요해요. & echo    https://nodejs.org 에서 설치한 뒤 이 탭을 다시 열어주세요. & echo    참고 - Gallebex 세션은 Node 없이도 바로 됩니다.)\"";
    }

    /// <summary>
    /// Three agent values mark a tile as a browser tile, which EnsureView routes away from the
    /// terminal page and PTY.
    /// </summary>
    static bool IsBrowser(TabInfo t) => t.Agent is "preview" or "web" or "browser";

}
