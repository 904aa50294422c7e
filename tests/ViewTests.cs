/*
 * Drives the main window's Format, View, Model and Permission menus and its shortcut keys through
 * the Ui helper. Each change is checked in three places: the session pane, whose last line is the
 * latest message the app sent; the ui.json and layout.json files under Program.LocalDir; and the
 * colours or check marks of the window's own controls. Each test opens a freshly cleared window
 * and quits it in a finally block. The fallback test instead reopens with keepState to read a
 * ui.json it wrote by hand.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace memo_gallebex3.Tests;

/// <summary>18–23·28·29: 서식(글꼴·디자인·스킨·질문 색), 보기(원격·대시보드), 모델, 권한.</summary>
public class ViewTests
{
    /// <summary>
    /// Ui.Open deletes the json files in this folder unless keepState is set, so each test starts
    /// with no saved ui.json.
    /// </summary>
    static string UiFile => Path.Combine(Program.LocalDir, "ui.json");
    /// <summary>
    /// Reads the file anew on each call, so every assertion sees what is on disk at that moment. A
    /// missing file or broken JSON throws here.
    /// </summary>
    static JsonElement Json(string path) => JsonDocument.Parse(File.ReadAllText(path)).RootElement;
    /// <summary>
    /// The leading newline makes EndsWith match a whole last line, so a longer line that merely
    /// ends with the same JSON does not pass.
    /// </summary>
    static string Msg(string json) => "\n" + json;   // 칸의 마지막 줄 = 앱이 마지막으로 보낸 메시지
    /// <summary>
    /// Compares ARGB integers because Color equality also compares names, so Color.White and an
    /// equal FromArgb colour would not be equal.
    /// </summary>
    static void Is(Color want, Color got) => Assert.Equal(want.ToArgb(), got.ToArgb());

    /// <summary>메뉴를 열었다 닫고(DropDownOpening) 체크된 항목들.</summary>
    static string[] Checked(ToolStripMenuItem m)
    {
        // Showing and hiding the drop-down raises its opening events, so any handler that sets
        // check marks on opening has run before they are read.
        m.ShowDropDown();
        m.HideDropDown();
        // Only direct menu-item children count, so separators and deeper levels are skipped; texts
        // come back in menu order.
        return m.DropDownItems.OfType<ToolStripMenuItem>().Where(i => i.Checked).Select(i => i.Text).ToArray();
    }

    /// <summary>메뉴의 모든 단계의 드롭다운.</summary>
    static IEnumerable<ToolStripDropDown> Drops(ToolStripItemCollection items)
        => items.OfType<ToolStripMenuItem>().Where(m => m.HasDropDownItems).SelectMany(m => Drops(m.DropDownItems).Prepend(m.DropDown));

    /// <summary>파일 > 새 탭에서 직접 입력 명령 세션을 하나 더.</summary>
    static TabInfo AddCustom(MainForm f, string cmd)
    {
        // The answer is registered before the click because the dialog is modal. PerformClick does
        // not return until it closes, and the Ui timer answers it from inside that modal loop.
        Ui.Answer<NewTabDialog>(d =>
        {
            // The last QuickAgents entry is the one the test expects to produce a "custom" agent
            // that runs the text put into _custom.
            Ui.Get<ComboBox>(d, "_agent").SelectedIndex = NewTabDialog.QuickAgents.Length - 1;
            Ui.Get<TextBox>(d, "_custom").Text = cmd;
            d.DialogResult = DialogResult.OK;
        });
        Ui.Menu(f, "파일", "새 탭").PerformClick();
        var t = Ui.Tabs(f).Last();
        Assert.Equal("custom", t.Agent);
        // Waits until Ready is true and Pty is set, so later typing has a running session to
        // reach. It throws TimeoutException after the default 10 s.
        Ui.Wait(() => t.Ready && t.Pty != null, what: "두 번째 세션");
        return t;
    }

    [Fact]
    public void FontSizeMenuAndKeysReachPanesClampedAndSaved()
    {
        var f = Ui.Open();
        try
        {
            var t = Ui.Tabs(f)[0];
            // One step up from the default size 12 gives 13, which is sent to the pane as a font
            // message.
            Ui.Menu(f, "서식", "글꼴 크게").PerformClick();
            Assert.EndsWith(Msg("{\"k\":\"font\",\"size\":13}"), Ui.Pane(t));
            for (int i = 0; i < 6; i++) Ui.Key(f, Keys.Control | Keys.OemMinus);   // 13 → 7이 아니라 8에서 멈춤
            Assert.EndsWith(Msg("{\"k\":\"font\",\"size\":8}"), Ui.Pane(t));
            // The saved size is the clamped 8, not the attempted 7.
            Assert.Equal(8, Json(UiFile).GetProperty("FontSize").GetInt32());
            // One step up from the floor, 8 to 9, shows that the floor does not stick.
            Ui.Key(f, Keys.Control | Keys.Oemplus);
            Assert.EndsWith(Msg("{\"k\":\"font\",\"size\":9}"), Ui.Pane(t));
            // The default size resets to 12 from the current 9 and is saved as well.
            Ui.Menu(f, "서식", "기본 크기").PerformClick();
            Assert.EndsWith(Msg("{\"k\":\"font\",\"size\":12}"), Ui.Pane(t));
            Assert.Equal(12, Json(UiFile).GetProperty("FontSize").GetInt32());
        }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void EachDesignRecoloursAllChromeChecksAndSaves()
    {
        var f = Ui.Open();
        try
        {
            var t = Ui.Tabs(f)[0];
            Ui.Menu(f, "보기", "레이아웃 편집").PerformClick();   // 편집 바
            Ui.Menu(f, "보기", "레이아웃 편집").PerformClick();   // 격자 보기 → 세션 바
            // After two layout-edit toggles the tab's band must be a FlatBar, whose painted pixels
            // are sampled below.
            var band = Assert.IsType<FlatBar>(t.Band);
            // The items are captured once, so the single-check assertion below relies on the menu
            // keeping these same item objects.
            var items = Ui.Menu(f, "서식", "앱 디자인").DropDownItems.OfType<ToolStripMenuItem>().ToList();
            Assert.True(items[0].Checked);   // 처음엔 메모 (흰색)
            // Reverse order ends the loop on Designs[0]; each design is checked against every
            // piece of chrome before the next is applied.
            foreach (var d in MainForm.Designs.Reverse())
            {
                Ui.Menu(f, "서식", "앱 디자인", d.Name).PerformClick();
                Is(d.MenuBg, f.MainMenuStrip.BackColor);
                var r = f.MainMenuStrip.Renderer;
                Assert.Equal(d.Dark, r is DarkMenuRenderer);
                // Every drop-down at every depth must share the strip's renderer instance, so a
                // submenu left with an older renderer fails.
                Assert.All(Drops(f.MainMenuStrip.Items), dd => Assert.Same(r, dd.Renderer));
                // A nested item is sampled for the foreground, so the menu text colour must reach
                // submenu items too.
                Is(d.MenuFg, Ui.Menu(f, "모델", "Opus").ForeColor);
                Is(d.TabBg, Ui.Get<TabStrip>(f, "_tabStrip").BackColor);
                Is(d.StatusBg, Ui.Get<Panel>(f, "_statusBar").BackColor);
                Is(d.ContentBg, Ui.Get<Panel>(f, "_content").BackColor);
                var edit = Ui.Get<Panel>(f, "_editBar");
                Is(d.EditBarBg, edit.BackColor);
                // The last button inside the edit bar's first child control is the one sampled for
                // the edit-button colour.
                Is(d.EditBtnBg, edit.Controls[0].Controls.OfType<Button>().Last().BackColor);
                using var bmp = new Bitmap(band.Width, band.Height);
                // OnPaint is invoked by reflection into an off-screen bitmap. The pixel one row
                // down at mid-width must show the band background.
                using (var g = Graphics.FromImage(bmp)) Ui.Call(band, "OnPaint", new PaintEventArgs(g, band.ClientRectangle));
                Is(d.BandBg, bmp.GetPixel(band.Width / 2, 1));
                Assert.Equal(new[] { d.Name }, items.Where(i => i.Checked).Select(i => i.Text));
                // ui.json stores the design's Id, while the menu and the status bar show its Name.
                Assert.Equal(d.Id, Json(UiFile).GetProperty("Design").GetString());
                Assert.Equal("디자인: " + d.Name, Ui.Status(f));
            }
        }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void SkinWritesCliThemeRecoloursPanesAndRestartsSameSession()
    {
        var f = Ui.Open();
        try
        {
            var t = Ui.Tabs(f)[0];
            Ui.Menu(f, "보기", "포커스 잃으면 가리기").PerformClick();   // 상자가 떠도 가림 메시지가 마지막 줄을 덮지 않게
            Ui.Type(t, "hi");
            // The first answer gives the restarted session an earlier prompt to count in its
            // resumed banner.
            Ui.Wait(() => Ui.Pane(t).Contains("● #1"), what: "첫 답");
            string box = "";
            // The restart question is a modal MessageBox. Answering Yes lets the restart go ahead,
            // and box keeps its text.
            Ui.AnswerBox(DialogResult.Yes, s => box = s);
            Ui.Menu(f, "서식", "터미널 스킨", "어둡게").PerformClick();
            Assert.Contains("다시 시작할까요", box);
            // The skin is written to two files: the theme in the CLI settings and Skin in ui.json.
            Assert.Equal("dark", Json(Program.GallebexSettingsPath).GetProperty("theme").GetString());
            Assert.Equal("dark", Json(UiFile).GetProperty("Skin").GetString());
            Assert.Equal(new[] { "어둡게" }, Checked(Ui.Menu(f, "서식", "터미널 스킨")));
            // 같은 세션 id로 다시 떠서 이전 대화를 잇는다
            Ui.Wait(() => Ui.Pane(t).Contains($"session {t.SessionId} · mode auto · remote {t.Name} · resumed, 1 earlier prompts"), what: "다시 시작");
            // qc is null because no question colour has been chosen in this cleared state.
            Assert.EndsWith(Msg("{\"k\":\"skin\",\"id\":\"dark\",\"qc\":null}"), Ui.Pane(t));
        }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void QuestionColourPickedAndReset()
    {
        var f = Ui.Open();
        try
        {
            var t = Ui.Tabs(f)[0];
            // Setting Color and clicking the dialog's OK button lets the app read the colour as if
            // it had been picked by hand.
            Ui.AnswerCommon<ColorDialog>(d => { d.Color = Color.FromArgb(255, 128, 0); Ui.Get<Button>(d, "okButton").PerformClick(); });
            Ui.Menu(f, "서식", "내 질문 색 바꾸기").PerformClick();
            // RGB 255,128,0 is saved as the uppercase hex #FF8000 and sent together with the
            // current light skin.
            Assert.Equal("#FF8000", Json(UiFile).GetProperty("QuestionColor").GetString());
            Assert.EndsWith(Msg("{\"k\":\"skin\",\"id\":\"light\",\"qc\":\"#FF8000\"}"), Ui.Pane(t));
            Ui.Menu(f, "서식", "내 질문 색 기본으로").PerformClick();
            // Resetting keeps the QuestionColor property with a JSON null; GetProperty would throw
            // if the property were removed.
            Assert.Equal(JsonValueKind.Null, Json(UiFile).GetProperty("QuestionColor").ValueKind);
            Assert.EndsWith(Msg("{\"k\":\"skin\",\"id\":\"light\",\"qc\":null}"), Ui.Pane(t));
        }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void RemoteToggleSavesRestartsCliAndExplains()
    {
        var f = Ui.Open();
        try
        {
            var t = Ui.Tabs(f)[0];
            var view = Ui.Menu(f, "보기");
            var item = Ui.Menu(f, "보기", "원격으로 보기");
            // Reads the first pane's Remote flag from layout.json afresh on each call.
            bool Saved() => Json(Path.Combine(Program.LocalDir, "layout.json")).GetProperty("Panes")[0].GetProperty("Remote").GetBoolean();
            // Remote is on for a new session, so its banner names the tab.
            Ui.Wait(() => Ui.Pane(t).Contains("· remote " + t.Name), what: "원격 켜진 배너");
            Assert.Contains(item.Text, Checked(view));
            item.PerformClick();   // 끄기: 안내 없음
            Assert.False(Saved());
            Ui.Wait(() => Ui.Pane(t).Contains("· remote off"), what: "원격 끈 배너");
            Assert.DoesNotContain(item.Text, Checked(view));
            string box = "";
            Ui.AnswerBox(DialogResult.OK, s => box = s);
            item.PerformClick();   // 켜기: 안내 상자
            // The box text must contain the command-line flag with the tab name in quotes.
            Assert.Contains($"--remote-control \"{t.Name}\"", box);
            Assert.True(Saved());
            // The off banner must also be gone, so the pane is expected to be replaced by the
            // restarted session's output rather than appended to.
            Ui.Wait(() => Ui.Pane(t).Contains("· remote " + t.Name) && !Ui.Pane(t).Contains("remote off"), what: "다시 켠 배너");
        }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void DashboardListsHookStatesStaysSingleAndGoesToRow()
    {
        var f = Ui.Open();
        try
        {
            var t1 = Ui.Tabs(f)[0];
            // The second tab becomes current, so the dashboard's button later has to switch back
            // to the first.
            var t2 = AddCustom(f, "cat");
            Assert.Same(t2, Ui.Cur(f));
            Ui.Type(t1, "!echo hi");   // 권한 질문 → Notification 후크
            // The dashboard is not modal, so it is already among the open forms as soon as the key
            // returns.
            Ui.Key(f, Keys.Control | Keys.G);
            var dash = Assert.Single(Application.OpenForms.OfType<DashboardForm>());
            var list = dash.Controls.OfType<ListView>().Single();
            // Column 1 holds the state text and column 2 the agent label; rows follow tab order.
            string State(int i) => list.Items[i].SubItems[1].Text;
            Ui.Wait(() => State(0) == "권한 대기", what: "권한 대기 행");
            Assert.Equal(new[] { "Gallebex Code", "직접 입력 명령" }, list.Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text));
            Assert.Equal("대기", State(1));
            Ui.Menu(f, "보기", "에이전트 보기").PerformClick();   // 또 열어도 한 창
            Assert.Same(dash, Assert.Single(Application.OpenForms.OfType<DashboardForm>()));
            t1.View!.TypeText("n");   // 거절 → Stop 후크
            Ui.Wait(() => State(0) == "대기", what: "대기 행");
            list.Items[0].Selected = true;
            // Single with a text match fails if the button is missing or appears twice.
            dash.Controls.OfType<Button>().Single(b => b.Text == "이동").PerformClick();
            Assert.Same(t1, Ui.Cur(f));
        }
        finally
        {
            Ui.Quit(f);
            // Mono는 주인 창이 닫혀도 딸린 창을 남긴다
            foreach (var d in Application.OpenForms.OfType<DashboardForm>().ToList()) d.Dispose();
        }
    }

    [Fact]
    public void ModelPickTypesCommandAndCheckFollowsOutput()
    {
        var f = Ui.Open();
        try
        {
            var t = Ui.Tabs(f)[0];
            var model = Ui.Menu(f, "모델");
            Ui.Menu(f, "모델", "Haiku").PerformClick();
            // Picking a model sends a command into the session, and the check mark follows the
            // output line that reports the change.
            Ui.Wait(() => Ui.Pane(t).Contains("Set model to Haiku"), what: "모델 바뀜");
            Assert.Equal(new[] { "Haiku" }, Checked(model));
            Ui.Menu(f, "모델", "모델 선택창 열기").PerformClick();
            Ui.Wait(() => Ui.Pane(t).Contains("Models: Opus, Fable, Sonnet, Haiku"), what: "모델 목록");
            Assert.Equal(new[] { "Haiku" }, Checked(model));   // 뒤 줄에 나온 Opus는 바뀐 모델이 아니다
            var c = AddCustom(f, "cat");
            // A custom tab is current, so the pick is refused with a status message instead.
            Ui.Menu(f, "모델", "Haiku").PerformClick();
            Assert.Equal("모델 선택은 Gallebex 세션에서만", Ui.Status(f));
            // The 400 ms pump gives any stray text time to appear before asserting that it never
            // arrived.
            Ui.Pump(400);
            Assert.DoesNotContain("/model", Ui.Pane(c));
        }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void PermissionPickSendsForwardShiftTabsAndCycles()
    {
        var f = Ui.Open();
        try
        {
            var t = Ui.Tabs(f)[0];
            var perm = Ui.Menu(f, "권한");
            // Collects every mode banner in the pane in order, so each forward step the app sends
            // adds one entry.
            string[] Modes() => Regex.Matches(Ui.Pane(t), @"⏵⏵ (\w+) mode").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(new[] { "자동" }, Checked(perm));   // 새 세션은 auto (3번)
            Ui.Menu(f, "권한", "편집 자동 승인").PerformClick();   // 3 → 1: 두 번
            Assert.Equal(new[] { "편집 자동 승인" }, Checked(perm));
            // Going from auto to acceptEdits takes two steps: default, then acceptEdits.
            Ui.Wait(() => Modes().Length >= 2, what: "두 번");
            Ui.Menu(f, "권한", "기본").PerformClick();   // 1 → 0: 한 바퀴 돌아 세 번
            Ui.Wait(() => Modes().Length >= 5, what: "세 번");
            Ui.Menu(f, "권한", "다음 권한으로").PerformClick();
            Assert.Equal(new[] { "편집 자동 승인" }, Checked(perm));
            Ui.Wait(() => Modes().Length >= 6, what: "한 번");
            // Waits a little longer so that an unwanted extra step would show up as a seventh
            // entry.
            Ui.Pump(300);
            // Trace: auto to acceptEdits adds default and acceptEdits. acceptEdits to default goes
            // round through plan, auto and default. The next-mode item adds acceptEdits.
            Assert.Equal(new[] { "default", "acceptEdits", "plan", "auto", "default", "acceptEdits" }, Modes());
        }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void SavedUiFallsBackWhenMissingBrokenOrOutOfRange()
    {
        // The page address's query carries the skin and font size the app chose at start.
        string Page(MainForm f) => Ui.Tabs(f)[0].View!.CoreWebView2.Source;
        // 파일 없음: 기본값
        var f = Ui.Open();
        try
        {
            Assert.Contains("skin=light&fs=12&", Page(f));
            Is(Color.White, f.MainMenuStrip.BackColor);
        }
        finally { Ui.Quit(f); }
        // 모르는 스킨 → light, 글꼴은 화면에만 28로 (저장값 40은 그대로)
        File.WriteAllText(UiFile, "{\"Skin\":\"neon\",\"FontSize\":40,\"Design\":\"console\"}");
        // keepState leaves the hand-written ui.json in place for the app to read.
        f = Ui.Open(keepState: true);
        try
        {
            // The stored 40 is shown as 28, and the unknown skin "neon" falls back to light.
            Assert.Contains("skin=light&fs=28&", Page(f));
            Assert.Equal("light-daltonized", Json(Program.GallebexSettingsPath).GetProperty("theme").GetString());
            // The stored design "console" must give the menu background of Designs[2].
            Is(MainForm.Designs[2].MenuBg, f.MainMenuStrip.BackColor);
            Assert.Equal(new[] { "밝게" }, Checked(Ui.Menu(f, "서식", "터미널 스킨")));
            // Any saving action rewrites ui.json, which shows that FontSize is kept at 40 and Skin
            // is recorded as light.
            Ui.Menu(f, "보기", "세션 완료 알림").PerformClick();   // 저장하게
            Assert.Equal(40, Json(UiFile).GetProperty("FontSize").GetInt32());
            Assert.Equal("light", Json(UiFile).GetProperty("Skin").GetString());
        }
        finally { Ui.Quit(f); }
        // 깨진 JSON: 기본값으로
        File.WriteAllText(UiFile, "{\"Design\":\"console\",");
        // A truncated object fails to parse, and the window must still start with all defaults
        // rather than keep part of it.
        f = Ui.Open(keepState: true);
        try
        {
            Assert.Contains("skin=light&fs=12&", Page(f));
            Is(Color.White, f.MainMenuStrip.BackColor);
        }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void ModelCheckDefaultOnlyWhenEmptyAndFamilyForVersionedNames()
    {
        // The settings file is written under the user profile, which the test command points at a
        // temporary HOME; finally deletes it.
        var gs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gallebex", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(gs)!);
        File.WriteAllText(gs, "{\"model\":\"Gallebex-Sonnet-4-5\"}");
        var f = Ui.Open();
        try
        {
            var t = Ui.Tabs(f)[0];
            var model = Ui.Menu(f, "모델");
            // With no model set on the session, the check comes from the settings file's versioned
            // name, matched to its family.
            Assert.Equal(new[] { "Sonnet" }, Checked(model));   // 설정 파일의 기본 모델
            // Setting Model directly, without any command, must still move the check: a lower-case
            // versioned name maps to Opus.
            t.Model = "gallebex-opus-4-1";
            Assert.Equal(new[] { "Opus" }, Checked(model));
            t.Model = "Default";
            Assert.Equal(new[] { "Default" }, Checked(model));
            // An empty string checks Default, not the Sonnet named in the settings file.
            t.Model = "";
            Assert.Equal(new[] { "Default" }, Checked(model));
        }
        finally { Ui.Quit(f); File.Delete(gs); }
    }
}
