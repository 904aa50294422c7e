/*
 * Sets up the main window's controls, menus and status bar, and wires them to tab, layout, cover
 * and tray handlers elsewhere in this partial class. The constructor loads saved UI settings
 * first, so the chosen design and the menu check marks reflect them. It then starts the hook
 * listener and writes settings before building the menu, status bar and edit bar. Controls are
 * added in a fixed order so docking stacks the bars around the filling content panel. Activation,
 * deactivation and clicks on blank areas all lead into the cover logic, and the many fields hold
 * state shared across the class: tabs, drag and resize, timers, the offline queue and the tray.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Web.WebView2.Core;

namespace memo_gallebex3;

internal sealed partial class MainForm : Form
{
    private readonly MenuStrip _menu = new ClickThroughMenuStrip();
    private readonly TabStrip _tabStrip = new TabStrip { Dock = DockStyle.Top };
    private readonly Panel _editBar = new Panel
    {
        Dock = DockStyle.Top, Height = 40,
        BackColor = Color.FromArgb(243, 244, 246), Visible = false
    };
    /// <summary>
    /// Fills whatever space the docked bars leave and also hosts the empty-session hint added in
    /// the constructor.
    /// </summary>
    private readonly Panel _content = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(206, 211, 222) };
    private readonly Panel _statusBar = new Panel
    {
        Dock = DockStyle.Bottom, Height = 30,
        BackColor = Color.FromArgb(240, 240, 240),
        Padding = new Padding(10, 0, 12, 0)
    };
    private readonly Label _stateLbl = new Label
    {
        Dock = DockStyle.Fill, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft
    };
    private readonly Label _emptyHint = new Label
    {
        AutoSize = true, Visible = false, Font = new Font("맑은 고딕", 11f),
        Text = "세션이 없어요  —  ＋ 버튼 또는 Ctrl+T로 새 세션을 시작하세요"
    };
    /// <summary>
    /// AutoSize is off, so BuildStatusBar sets this label's width from its measured text.
    /// </summary>
    private readonly Label _rightLbl = new Label
    {
        Dock = DockStyle.Right, AutoSize = false, TextAlign = ContentAlignment.MiddleRight,
        ForeColor = Color.FromArgb(112, 116, 122), Text = "UTF-8    100%"
    };
    private readonly List<TabInfo> _tabs = new();
    /// <summary>
    /// The tab currently shown; it is null when there are no tabs, so the menu handlers check it
    /// before acting.
    /// </summary>
    private TabInfo? _cur;
    /// <summary>
    /// _pasteSeq is seeded by ScanPasteSeq in the constructor rather than starting at zero.
    /// </summary>
    private int _seq, _pasteSeq;
    private int _fsize = 12;
    private UiSettings _ui = new();
    private readonly List<ToolStripMenuItem> _skinItems = new();
    /// <summary>
    /// This is only a starting value; the constructor replaces it with the design whose Id matches
    /// the saved setting.
    /// </summary>
    private DesignTheme _design = Designs[0];
    private readonly List<ToolStripMenuItem> _designItems = new();
    private string _defaultMode = "auto";
    /// <summary>
    /// _appActive is kept current by the Activated and Deactivate handlers, and the cover timing
    /// reads it.
    /// </summary>
    private bool _coverEnabled = true, _full, _appActive = true;
    /// <summary>
    /// Cleared by clicks on the empty tab-strip area, on blank content in layout mode and on the
    /// bare menu background, and each clear reapplies the cover.
    /// </summary>
    private TabInfo? _focused;
    private System.Windows.Forms.Timer? _coverTimer;
    private readonly int _winBuild = Environment.OSVersion.Version.Build;
    private System.Windows.Forms.Timer? _statusTimer;
    private System.Windows.Forms.Timer? _updateTimer;
    private string? _lastStateText;
    private Color _lastStateColor;
    private TabInfo? _loginClipTarget;
    private DateTime _loginClipUntil;
    private string _clipSeen = "";
    private DashboardForm? _dash;
    private FormWindowState _preWS;
    private FormBorderStyle _preBS;
    /// <summary>
    /// Kept as fields so the View menu can refresh their checked and enabled states every time it
    /// opens.
    /// </summary>
    private ToolStripMenuItem? _coverMenuItem, _notifyMenuItem, _decoyMenuItem, _panicMenuItem, _trayMenuItem, _remoteMenuItem;
    private bool _panic;
    private readonly List<ToolStripMenuItem> _modeItems = new();
    /// <summary>
    /// Pairs each model item with its value; the Model menu matches values against the current
    /// model text when it opens.
    /// </summary>
    private readonly List<(ToolStripMenuItem Item, string Text)> _modelItems = new();
    /// <summary>
    /// Read once at construction and used for the Model menu checks when no tab is current.
    /// </summary>
    private readonly string _defaultModel = ReadDefaultModel();
    private CoreWebView2Environment? _env;
    private bool _layoutActive;
    private bool _editMode;
    private int _editBarDpi;
    private int _gridCols = 8, _gridRows = 4;
    private Label? _colVal, _rowVal;
    private TabInfo? _dragT;
    private FlatBar? _gridOv;
    private TabInfo? _hotClose;
    private Rectangle _snapPrev = Rectangle.Empty;
    private TabInfo? _dragPane;
    private int _dragMode;
    private Rectangle _dragRect;
    private Point _dragLastScr;
    private bool _dragShift;
    private readonly List<FlatBar> _splitters = new();
    private FlatBar? _splDrag;
    private TabInfo? _splTile;
    private bool _splVertical, _splShift;
    /// <summary>
    /// Stores each item's plain text so RefreshProBadges can rebuild the label from it rather than
    /// from an already-labelled string.
    /// </summary>
    private readonly List<(ToolStripMenuItem Item, string Text)> _proItems = new();
    private string? _lastCurId;
    private TabInfo? _zoom;
    private int _presetIdx;
    private const int PermCount = 4;
    private TcpListener? _hookSrv;
    private int _hookPort;
    private NotifyIcon? _tray;
    private bool _reallyExit, _trayTipShown;
    /// <summary>
    /// 0x0312 is the Windows message sent when a hotkey registered with RegisterHotKey is pressed;
    /// HK_PANIC is the id passed at registration.
    /// </summary>
    private const int WM_HOTKEY = 0x0312;
    private const int HK_PANIC = 1;
    private string _panicHotkeyName = "";
    private readonly List<QueuedMsg> _queue = new();
    private bool _online = true;
    private System.Windows.Forms.Timer? _netTimer;
    private long _flashUntil;
    private string _cappedNoticeDay = "";
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hWnd);

    [DllImport("secur32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetUserNameEx(int nameFormat, StringBuilder buf, ref uint size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int val, int size);

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FLASHWINFO fi);

    /// <summary>
    /// Prefers the per-window DPI once a handle exists. A return of 0 from GetDpiForWindow means no
    /// value, so it falls back to DeviceDpi. The IsHandleCreated check keeps the Handle access from
    /// forcing the window to be created early.
    /// </summary>
    public int RealDpi()
    {
        if (IsHandleCreated)
        {
            uint d = GetDpiForWindow(Handle);
            if (d > 0) return (int)d;
        }
        return this.DeviceDpi;
    }

    /// <summary>
    /// Scales a 96-DPI pixel value to the window's DPI; at 144 DPI, Sc(31) is Math.Round(46.5),
    /// which gives 46 because of the default to-even rounding.
    /// </summary>
    private int Sc(int v) => (int)Math.Round(v * RealDpi() / 96.0);
    private int BandH => Sc(31);

    private static Color C(int r, int g, int b) => Color.FromArgb(r, g, b);

    /// <summary>
    /// Abs plus modulo keeps any index within the palette; with 8 colours, an index of -3 or 11
    /// gives 3.
    /// </summary>
    private Color PaneColor(TabInfo t) => Palette[Math.Abs(t.ColorIndex) % Palette.Length];

    public MainForm()
    {
        Text = "메모";
        MinimumSize = new Size(460, 320);
        BackColor = Color.White;
        Font = UiFont;
        // A missing or unreadable icon file is ignored, and the default icon stays.
        try { Icon = new Icon(Path.Combine(Program.WorkDir, "memo_gallebex3.ico")); } catch { }
        // Creates the local folder before the paste-sequence scan and the settings load run.
        Directory.CreateDirectory(Program.LocalDir);
        _pasteSeq = ScanPasteSeq();
        // Must run before the design lookup and BuildMenu, because both read _ui for their initial
        // selections and check marks.
        LoadUi();
        // An unknown or missing saved design id falls back to the first design.
        _design = Designs.FirstOrDefault(d => d.Id == _ui.Design) ?? Designs[0];
        StartHookServer();
        WriteGallebexSettings();

        // ---- menu ----
        BuildMenu();

        // ---- status bar ----
        BuildStatusBar();

        // ---- edit bar ----
        BuildEditBar();

        // ---- tab wiring ----
        _tabStrip.MenuRef = _menu;
        // Each tab-strip event passes a tab id that is routed to the matching handler; the rename
        // event resolves the id to a TabInfo, which may be null.
        _tabStrip.TabSelected += id => SwitchTo(id);
        _tabStrip.TabClosed += id => CloseTab(id, true);
        _tabStrip.TabPinToggled += id => TogglePin(id);
        _tabStrip.TabRenameRequested += id => RenameTab(_tabs.FirstOrDefault(x => x.Id == id));
        _tabStrip.NewTabRequested += () => NewTabFlow();
        _tabStrip.LayoutRequested += () => EnterGridView();
        _tabStrip.LayoutEditRequested += () => ToggleLayoutEdit();
        _tabStrip.EmptyAreaClicked += () => { _focused = null; ApplyCover(); };

        // ---- content ----
        _content.Controls.Add(_emptyHint);

        // ---- stacking ----
        Controls.Add(_content);
        // Docked controls are laid out in reverse order of addition, so the menu added last takes
        // the very top edge, then the tab strip and the edit bar, while the status bar takes the
        // bottom and the Fill content gets the rest.
        Controls.Add(_statusBar);
        Controls.Add(_editBar);
        Controls.Add(_tabStrip);
        Controls.Add(_menu);
        MainMenuStrip = _menu;

        // Any size change of the content area re-runs the view layout.
        _content.SizeChanged += (_, _) => RelayoutView();
        _content.MouseDown += (_, _) =>
        {
            // Blank content clicks clear the focused pane only in layout mode, moving keyboard
            // focus to the tab strip first.
            if (_layoutActive)
            {
                _tabStrip.Focus();
                _focused = null;
                ApplyCover();
            }
        };
        _menu.MouseDown += (s, e) =>
        {
            // Clicks on a real menu item are left alone; only clicks on the strip's empty
            // background clear the focused pane.
            if (_menu.GetItemAt(e.Location) != null) return;
            _focused = null;
            ApplyCover();
        };
        ApplyDesign();

        // ---- focus cover timing ----
        Activated += (_, _) =>
        {
            // Activation only schedules the cover update; the cover timer applies it.
            _appActive = true;
            ScheduleCover();
            UpdateTitle();
            NoticeCoverCapOnReturn();
        };
        Deactivate += (_, _) => { _appActive = false; ScheduleCover(); UpdateTitle(); };

        // Async initialisation waits until Load, after the handle exists, so the constructor never
        // blocks on it.
        Load += async (_, _) => await InitApp();
        FormClosing += MainForm_FormClosing;
        SetupTray();
        StartShowSignalWatch();
        // Runs last, once all controls exist, to put the window back at its saved position and
        // size.
        RestoreWindow();
    }

    private void BuildMenu()
    {
        _menu.BackColor = Color.FromArgb(247, 247, 247);
        _menu.Font = UiFont;
        _menu.Renderer = new ToolStripProfessionalRenderer();

        // Sets only display text for the shortcut, not ShortcutKeys, so those keystrokes are
        // handled elsewhere; some of these items do nothing when clicked.
        ToolStripMenuItem Nav(string text, string keys, EventHandler click)
        {
            var it = Item(text, click);
            it.ShortcutKeyDisplayString = keys;
            return it;
        }

        // Registers each model item so the Model menu can re-check the right one when it opens.
        ToolStripMenuItem ModelItem(string text, string value, string command)
        {
            var it = Item(text, (_, _) => SelectModel(value, command));
            _modelItems.Add((it, value));
            return it;
        }

        var wsMenu = new ToolStripMenuItem("워크스페이스(&S)");
        // Rebuilt on each opening to show current workspaces, and once up front so the submenu has
        // items from the start.
        wsMenu.DropDownOpening += (_, _) => RebuildWorkspaceMenu(wsMenu);
        RebuildWorkspaceMenu(wsMenu);

        // 파일
        _menu.Items.Add(TopMenu("파일(&F)",
            Item("새 탭(&T)", (_, _) => NewTabFlow(), Keys.Control | Keys.T),
            Item("탭 닫기(&W)", (_, _) => CloseCurrentTab(), Keys.Control | Keys.W),
            Item("세션 복제 · 같은 폴더(&D)", (_, _) => DuplicateTab(), Keys.Control | Keys.Shift | Keys.D),
            Item("이름 바꾸기(&R)", (_, _) => { if (_cur != null) RenameTab(_cur); }, Keys.F2),
            Sep(),
            Item("이 탭 대화 새로 시작(&N)", (_, _) => NewConversationForTab(_cur)),
            Sep(),
            wsMenu,
            Sep(),
            Item("대화 내보내기(&E)…", (_, _) => ExportTranscript()),
            Sep(),
            Item("업데이트 확인(&U)", (_, _) => CheckUpdate()),
            Sep(),
            Item("창 닫기 · 최소화 (세션 유지)", (_, _) => Close()),
            Item("끝내기(&X)", (_, _) => ReallyQuit(finalCleanup: true))));

        // 편집
        var edit = TopMenu("편집(&E)",
            Item("복사(&C)", (_, _) => CopySelection()),
            Item("붙여넣기(&P)", (_, _) => PasteToTab(_cur)),
            Sep(),
            Item("찾기(&F)…", (_, _) => DoFind()),
            Sep(),
            ProItem("🔗 이 세션 미리보기 열기 (로컬 웹)", (_, _) => { if (_cur != null) OpenPreviewFor(_cur); }),
            Item("🔑 Gallebex 로그인 (/login)", (_, _) => { if (_cur != null) StartGallebexLogin(_cur); }),
            Sep(),
            Item("여러 세션에 보내기(&B)…", (_, _) => BroadcastFlow()),
            Item("나중에 보내기 · 오프라인 큐(&L)…", (_, _) => QueueFlow()),
            Item("브라우저 주소 바꾸기(&U)…", (_, _) => ChangeBrowserUrl()),
            Sep(),
            Item("모두 선택(&A)", (_, _) => DoSelectAll()));
        _menu.Items.Add(edit);
        // PRO labels are rebuilt each time the menu bar activates, so a licence change shows up
        // without a restart.
        _menu.MenuActivate += (_, _) => RefreshProBadges();

        // 서식
        var design = new ToolStripMenuItem("앱 디자인(&D)");
        foreach (var d in Designs)
        {
            // Each design item's click handler captures its own id.
            var id = d.Id;
            var item = Item(d.Name, (_, _) => ApplyDesignChoice(id));
            item.Checked = _ui.Design == id;
            _designItems.Add(item);
            design.DropDownItems.Add(item);
        }
        var skin = new ToolStripMenuItem("터미널 스킨(&S)");
        foreach (var (id, name, swatch) in Skins)
        {
            var item = Item(name, (_, _) => ApplySkin(id));
            item.Checked = _ui.Skin == id;
            _skinItems.Add(item);
            skin.DropDownItems.Add(item);
        }
        _menu.Items.Add(TopMenu("서식(&O)",
            Item("글꼴 크게", (_, _) => SetFont(_fsize + 1), Keys.Control | Keys.Oemplus),
            Item("글꼴 작게", (_, _) => SetFont(_fsize - 1), Keys.Control | Keys.OemMinus),
            Item("기본 크기", (_, _) => SetFont(12)),
            Sep(),
            design,
            skin,
            Sep(),
            Item("내 질문 색 바꾸기(&Q)…", (_, _) => PickQuestionColor()),
            Item("내 질문 색 기본으로", (_, _) => ResetMyColor())));

        // 보기
        _coverMenuItem = Item("포커스 잃으면 가리기", (_, _) => ToggleCover());
        _coverMenuItem.Checked = _coverEnabled;
        _notifyMenuItem = Item("세션 완료 알림", (_, _) => ToggleNotify());
        _notifyMenuItem.Checked = _ui.NotifyDone;
        _trayMenuItem = Item("닫기 버튼 = 최소화 (세션 유지)", (_, _) => ToggleCloseToTray());
        _trayMenuItem.Checked = _ui.CloseToTray;
        _decoyMenuItem = Item("가림막에 메모 표시 (데코이)", (_, _) => SetDecoy(!_ui.DecoyEnabled));
        _decoyMenuItem.Checked = _ui.DecoyEnabled;
        _remoteMenuItem = Item("원격으로 보기 (현재 탭)", (_, _) => ToggleRemotePreview());
        var viewMenu = TopMenu("보기(&V)",
            _remoteMenuItem,
            Item("에이전트 보기(대시보드)(&G)", (_, _) => ShowDashboard(), Keys.Control | Keys.G),
            Sep(),
            Item("레이아웃 편집 (창 배치)", (_, _) => ToggleLayoutEdit()),
            _coverMenuItem,
            _notifyMenuItem,
            _trayMenuItem,
            Sep(),
            _panicMenuItem = Item("지금 바로 가리기", (_, _) => TogglePanic()),
            _decoyMenuItem,
            Item("가림막 메모 내용 편집…", (_, _) => EditDecoy()),
            Sep(),
            Item("전체 화면", (_, _) => ToggleFullscreen(), Keys.F11));
        // Toggles can change state outside this menu, so check marks and enabled states are synced
        // from the fields each time it opens.
        viewMenu.DropDownOpening += (_, _) =>
        {
            _coverMenuItem.Checked = _coverEnabled;
            _notifyMenuItem.Checked = _ui.NotifyDone;
            _trayMenuItem.Checked = _ui.CloseToTray;
            _panicMenuItem.Enabled = _cur != null;
            _decoyMenuItem.Checked = _ui.DecoyEnabled;
            _remoteMenuItem.Enabled = _cur != null;
            _remoteMenuItem.Checked = _cur?.Remote ?? false;
        };
        _menu.Items.Add(viewMenu);

        // 모델
        var model = TopMenu("모델(&M)",
            ModelItem("Default", "", "/model"),
            ModelItem("Opus", "opus", "/model opus"),
            ModelItem("Fable", "fable", "/model fable"),
            ModelItem("Sonnet", "sonnet", "/model sonnet"),
            ModelItem("Haiku", "haiku", "/model haiku"),
            Sep(),
            Item("모델 선택창 열기 (/model)", (_, _) => PickModel()));
        model.DropDownOpening += (_, _) =>
        {
            string m = _cur?.Model ?? _defaultModel;
            foreach (var (item, val) in _modelItems)
            {
                // The default item needs its own test because Contains("") is always true, which
                // would otherwise check it for every model; other items match when the lowercased
                // model contains their value, so a longer versioned name still checks its family's
                // item.
                bool defItem = val == "" || val.ToLowerInvariant() == "default";
                item.Checked = defItem
                    ? (m == "" || m.ToLowerInvariant() == "default")
                    : m.ToLowerInvariant().Contains(val);
            }
        };
        _menu.Items.Add(model);

        // 권한
        var perm = TopMenu("권한(&P)");
        // A disabled item that only serves as a heading.
        var curLbl = Item("이 탭의 권한 (Shift+Tab 순환)", (_, _) => { });
        curLbl.Enabled = false;
        perm.DropDownItems.Add(curLbl);
        perm.DropDownItems.Add(Sep());
        for (int i = 0; i < PermModes.Length; i++)
        {
            // Copies the loop index for the click closure; Tag also stores the mode index on the
            // item.
            int idx = i;
            var mi = Item(PermModes[i].Item2, (_, _) => SwitchPerm(idx));
            mi.Tag = idx;
            _modeItems.Add(mi);
            perm.DropDownItems.Add(mi);
        }
        perm.DropDownItems.Add(Sep());
        perm.DropDownItems.Add(Item("다음 권한으로 (Shift+Tab)", (_, _) => CyclePerm()));
        _menu.Items.Add(perm);
        // Runs only after all mode items exist, so every item gets its initial check state.
        RefreshPermChecks();

        // 창
        _menu.Items.Add(TopMenu("창(&W)",
            Nav("다음 세션", "Ctrl+Tab", (_, _) => NavStep(1)),
            Nav("이전 세션", "Ctrl+Shift+Tab", (_, _) => NavStep(-1)),
            Nav("직전 세션 토글", "Ctrl+0", (_, _) => NavLast()),
            Nav("n번째 세션으로", "Ctrl+1~9", (_, _) => { }),
            Sep(),
            Nav("타일 확대/복귀 (레이아웃)", "Alt+Z", (_, _) => ToggleZoom()),
            Nav("옆 타일로 이동 (레이아웃)", "Alt+방향키", (_, _) => { }),
            Nav("레이아웃 프리셋 순환", "Ctrl+Shift+L", (_, _) => CyclePreset()),
            Sep(),
            Item("현재 창 위치·크기 기억", (_, _) => SaveWindowPlacement()),
            Item("기억한 위치·크기로", (_, _) => RestoreWindow())));

        // 도움말
        _menu.Items.Add(TopMenu("도움말(&H)",
            Item("라이선스 / 키 입력…", (_, _) => ShowLicenseDialog()),
            Sep(),
            Item("메모 정보", (_, _) => MessageBox.Show("메모 — Gallebex Code를 진짜 터미널로 앱에 임베드(.NET + WebView2 + xterm.js).", "메모",
                MessageBoxButtons.OK, MessageBoxIcon.Information))));
    }

    /// <summary>
    /// With no children, the dropdown stays empty for the caller to fill, as the Permissions menu
    /// does.
    /// </summary>
    private static ToolStripMenuItem TopMenu(string text, params ToolStripItem[] children)
    {
        var m = new ToolStripMenuItem(text);
        if (children.Length > 0) m.DropDownItems.AddRange(children);
        return m;
    }

    /// <summary>PRO 전용 항목 — 라벨은 Pro.Label로 붙여요.</summary>
    private ToolStripMenuItem ProItem(string text, EventHandler click, Keys keys = Keys.None)
    {
        var it = Item(Pro.Label(text), click, keys);
        _proItems.Add((it, text)); // 나중에 라벨을 다시 붙일 수 있게 보관
        return it;
    }

    /// <summary>PRO 항목의 라벨을 다시 붙여요.</summary>
    private void RefreshProBadges()
    {
        foreach (var (it, text) in _proItems) it.Text = Pro.Label(text);
    }

    private static ToolStripMenuItem Item(string text, EventHandler click, Keys keys = Keys.None)
    {
        // Keys.None leaves the item without a shortcut.
        var m = new ToolStripMenuItem(text) { ShortcutKeys = keys };
        m.Click += click;
        return m;
    }

    private static ToolStripSeparator Sep() => new();

    // ---------- status bar ----------

    private void BuildStatusBar()
    {
        _stateLbl.Font = UiFont;
        _stateLbl.ForeColor = C(154, 160, 166);
        _stateLbl.Text = "◌ 연결 중…";
        _rightLbl.Font = UiFont;
        // The width is the measured text plus 16 pixels of room, since the label does not size
        // itself.
        _rightLbl.Width = TextRenderer.MeasureText(_rightLbl.Text, UiFont).Width + 16;
        // The right-docked label is added before the Fill label, so it keeps its width and the
        // state label takes what remains.
        _statusBar.Controls.Add(_rightLbl);
        _statusBar.Controls.Add(_stateLbl);
    }
}
