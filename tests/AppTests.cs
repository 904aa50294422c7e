/*
 * Tests the main window end to end: workspaces, update checks, the tray, the cover that hides
 * panes, completion notices, the local hook endpoint and the status bar. Each test that opens a
 * form drives it through menus, tray items, the page-side calls of the WebView2 control
 * (ClickPage, LeavePage, TypeText, PressKey) and real HTTP posts, then checks pane text, the
 * window title, status texts and the JSON files in Program.LocalDir, calling Ui.Quit in finally.
 * The helpers at the top read ui.json and the hook port, reset stored state before opening
 * (OpenWith), count and decline Pro prompts (Later) and build hook bodies (Ev).
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace memo_gallebex3.Tests;

/// <summary>9·11·12·25·26·27·33·34·35: 워크스페이스, 업데이트, 트레이, 가리기, 알림, 후크, 상태 바.</summary>
public class AppTests
{
    /// <summary>
    /// Exact JSON the app posts to the page to raise or lower the cover; the control's Text ends
    /// with the last non-terminal message posted, so tests compare these with Last(t).
    /// </summary>
    const string CoverOn = "{\"k\":\"cover\",\"on\":true}", CoverOff = "{\"k\":\"cover\",\"on\":false}";
    static string Today => DateTime.Now.ToString("yyyy-MM-dd");
    static string Last(TabInfo t) => Ui.Pane(t).Split('\n').Last();
    static string LocalFile(string name) => Path.Combine(Program.LocalDir, name);
    /// <summary>
    /// Reads ui.json again on every call so each assertion sees what the app last saved; Clone
    /// gives an element that stays usable after the parsed document is gone.
    /// </summary>
    static JsonElement UiJson() => JsonDocument.Parse(File.ReadAllText(LocalFile("ui.json"))).RootElement.Clone();
    static int HookPort() => int.Parse(Regex.Match(File.ReadAllText(Program.GallebexSettingsPath), @"127\.0\.0\.1:(\d+)/").Groups[1].Value);

    /// <summary>저장된 것을 지우고 file만 둔 채 연다.</summary>
    static MainForm OpenWith(string file, string json)
    {
        // Deletes every top-level .json and .txt in LocalDir (subfolders such as workspaces are
        // left alone), then writes only the given file, so the app starts from that one piece of
        // saved state.
        Directory.CreateDirectory(Program.LocalDir);
        foreach (var p in Directory.GetFiles(Program.LocalDir, "*.json").Concat(Directory.GetFiles(Program.LocalDir, "*.txt")))
            File.Delete(p);
        File.WriteAllText(LocalFile(file), json);
        return Ui.Open(keepState: true);
    }

    /// <summary>Pro 안내에 "나중에"로 답하고 센다.</summary>
    static void Later(Action seen) => Ui.Answer<ProDialog>(d => { seen(); d.DialogResult = DialogResult.Cancel; });

    /// <summary>후크 포트에 진짜 HTTP POST.</summary>
    static void Post(int port, string ep, string json)
    {
        using var h = new HttpClient();
        // Without Expect: 100-continue the header and body go out in one request, with no wait for
        // an interim reply from the hook listener.
        h.DefaultRequestHeaders.ExpectContinue = false;
        // The post runs on the thread pool so blocking on Result does not wait on the calling
        // thread's synchronization context; EnsureSuccessStatusCode throws on a non-2xx reply, so
        // every post in these tests, even an ignored one, must still get a success status.
        Task.Run(() => h.PostAsync($"http://127.0.0.1:{port}/{ep}", new StringContent(json))).Result.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Builds the body by interpolation with no escaping, so sid and msg must hold no quotes or
    /// backslashes; with the default msg the body carries "message":"".
    /// </summary>
    static string Ev(string sid, string msg = "") => $"{{\"session_id\":\"{sid}\",\"message\":\"{msg}\"}}";

    [Fact]
    public void WorkspaceSaveAndOpenStopAtTheGateDeleteRemoves()
    {
        var dir = LocalFile("workspaces");
        Directory.CreateDirectory(dir);
        // A saved 2×1 workspace with one pane exists before the form opens, so the open and delete
        // menus have an entry for it.
        File.WriteAllText(Path.Combine(dir, "출근.json"), "{\"Cols\":2,\"Rows\":1,\"Panes\":[{\"Name\":\"ws-tab\"}]}");
        var f = Ui.Open();
        try
        {
            var t = Assert.Single(Ui.Tabs(f));
            int gates = 0;
            var save = Ui.Menu(f, "파일", "워크스페이스", "현재 구성");
            // On the free tier the save item carries a "(PRO)" suffix.
            Assert.EndsWith("(PRO)", save.Text);
            Later(() => gates++);
            save.PerformClick();
            // One Pro prompt was shown and declined, and the folder still holds only the original
            // file, so nothing was saved.
            Assert.Equal(1, gates);
            Assert.Equal(new[] { "출근.json" }, Directory.GetFiles(dir).Select(Path.GetFileName));
            // 열기도 Pro: 탭은 그대로
            Later(() => gates++);
            // The entry is the file name without ".json" after a ▶ mark.
            Ui.Menu(f, "파일", "워크스페이스", "▶ 출근").PerformClick();
            Assert.Equal(2, gates);
            // The same tab object is still the only one, so declining the prompt left the layout
            // untouched.
            Assert.Same(t, Assert.Single(Ui.Tabs(f)));
            // 삭제는 묻고 지운다
            string? ask = null;
            Ui.AnswerBox(DialogResult.Yes, s => ask = s);
            Ui.Menu(f, "파일", "워크스페이스", "삭제", "출근").PerformClick();
            // Deleting asks first with the workspace name in the question; a Yes answer removes
            // the file.
            Assert.Contains("'출근'을(를) 삭제할까요", ask);
            Assert.Empty(Directory.GetFiles(dir));
        }
        finally { Ui.Quit(f); Directory.Delete(dir, true); }
    }

    /// <summary>
    /// Answers every request with 200 and a fixed body whatever the URL, so an Updater client can
    /// be swapped for one with a known reply.
    /// </summary>
    sealed class Canned(string json) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken c)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) });
    }

    [Fact]
    public void UpdateCheckByHandAndOncePerHalfDay()
    {
        var f = Ui.Open();
        // The original clients are kept so finally can put them back, whatever the test did to
        // them.
        var real = Ui.Field(typeof(Updater), "_http");
        var realDl = Ui.Field(typeof(Updater), "_dl");
        try
        {
            string? box = null;
            Ui.AnswerBox(DialogResult.OK, s => box = s);
            Ui.Menu(f, "파일", "업데이트 확인").PerformClick();
            Ui.Wait(() => box != null, what: "연결 실패 안내");
            // The first manual check runs with the original client and expects the notice that the
            // update server cannot be reached.
            Assert.Contains("업데이트 서버에 연결할 수 없어요", box);
            // 자동 확인: 새 버전이면 한 번 묻고, 같은 오전/오후 구간에는 다시 묻지 않는다
            Ui.Set(typeof(Updater), "_http", new HttpClient(new Canned("{\"version\":\"99.0.0\",\"url\":\"http://127.0.0.1:9/s.exe\"}")));
            box = null;
            Ui.AnswerBox(DialogResult.No, s => box = s);
            Ui.Call(f, "AutoUpdateCheck");
            Ui.Wait(() => box != null, what: "업데이트 안내");
            Assert.Contains("새 버전 v99.0.0", box);
            // The prompt key is the date plus "-AM" before noon and "-PM" from noon on, e.g. a
            // check at 09:00 saves Today + "-AM".
            Assert.Equal(Today + (DateTime.Now.Hour < 12 ? "-AM" : "-PM"), UiJson().GetProperty("LastUpdatePromptKey").GetString());
            // 받은 설치 파일은 서명이 맞을 때만 실행: 서명 없는 파일이면 실패 안내, 앱은 그대로
            Ui.Set(typeof(Updater), "_dl", new HttpClient(new Canned("#!/bin/sh\necho unsigned")));
            box = null;
            // Yes goes to the update offer, OK to the failure notice that follows it.
            Ui.AnswerBox(DialogResult.Yes);
            Ui.AnswerBox(DialogResult.OK, s => box = s);
            Ui.Menu(f, "파일", "업데이트 확인").PerformClick();
            Ui.Wait(() => box != null, what: "적용 실패 안내");
            Assert.Contains("업데이트 적용에 실패했어요", box);
            // The No answer queued here is expected to stay unused after 300 ms: the automatic
            // check does not ask again within the same half-day.
            Ui.AnswerBox(DialogResult.No);
            Ui.Call(f, "AutoUpdateCheck");
            Ui.Pump(300);
            Assert.True(Ui.Pending);
        }
        finally { Ui.Set(typeof(Updater), "_http", real); Ui.Set(typeof(Updater), "_dl", realDl); Ui.Quit(f); }
    }

    [Fact]
    public void UpdateInfoNeedsUrlAndVersion()
    {
        // A missing url and a version that is not a dotted number ("v1.x") both throw; on success,
        // absent notes come back as an empty string.
        Assert.Throws<InvalidOperationException>(() => Updater.ParseInfo("{\"version\":\"1.2.3\"}"));
        Assert.Throws<InvalidOperationException>(() => Updater.ParseInfo("{\"version\":\"v1.x\",\"url\":\"https://u/s.exe\"}"));
        var i = Updater.ParseInfo("{\"version\":\"1.2.3\",\"url\":\"https://u/s.exe\"}");
        Assert.Equal((new Version(1, 2, 3), "https://u/s.exe", ""), (i.Version, i.Url, i.Notes));
    }

    [Fact]
    public void CloseHidesToTrayUntilToggledOffThenQuits()
    {
        var f = Ui.Open();
        try
        {
            var t = Ui.Tabs(f)[0];
            var tray = Ui.Get<NotifyIcon>(f, "_tray");
            var items = tray.ContextMenuStrip.Items;
            // The empty text is the separator at index 2, so items[0] opens the window, items[1]
            // hides now and items[3] quits.
            Assert.Equal(new[] { "열기(&O)", "지금 바로 가리기(&M)", "", "끝내기(&X)" }, items.Cast<ToolStripItem>().Select(i => i.Text));
            int tips = 0;
            tray.BalloonTipShown += (_, _) => tips++;
            // Read while the app runs, so the final socket check targets the port the hook was
            // using.
            int port = HookPort();
            f.Close();
            Assert.False(f.Visible);
            // 숨어 있어도 세션의 CLI는 돈다
            Ui.Type(t, "still here");
            Ui.Wait(() => Ui.Pane(t).Contains("you asked \"still here\""), what: "숨은 세션 응답");
            items[0].PerformClick();
            Assert.True(f.Visible);
            f.Close();
            items[0].PerformClick();
            // Hiding a second time shows no new balloon, so the tray hint appears once.
            Assert.Equal(1, tips);
            // 끄면 닫기 = 끝내기: 세션 종료, 배치 저장, 후크 중지
            Ui.Menu(f, "보기", "닫기 버튼 = 최소화").PerformClick();
            Assert.False(UiJson().GetProperty("CloseToTray").GetBoolean());
            // Deleting layout.json first makes its reappearance proof that quitting saved the
            // layout.
            File.Delete(LocalFile("layout.json"));
            f.Close();
            Ui.Wait(() => f.IsDisposed, what: "끝내기");
            Assert.True(File.Exists(LocalFile("layout.json")));
            // A lookup that throws counts as exited, since the process may already be gone.
            Ui.Wait(() => { try { return System.Diagnostics.Process.GetProcessById(t.Pid).HasExited; } catch { return true; } }, what: "CLI 종료");
            // Connecting must fail, showing the hook listener was stopped.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
        }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void FocusCoverFollowsClicksUpToTheFreeLimit()
    {
        // Starts with 28 automatic covers already used today; the free day total tops out at 30.
        var f = OpenWith("ui.json", $"{{\"CoverDay\":\"{Today}\",\"CoverCount\":28}}");
        try
        {
            var t = Ui.Tabs(f)[0];
            int gates = 0;
            // Two answers are queued but only one prompt may appear, which the end of the test
            // checks.
            Later(() => gates++);   // 한도 뒤 창이 활성화되면 언제든 뜬다
            Later(() => gates++);
            var strip = Ui.Get<TabStrip>(f, "_tabStrip");
            // A point 4 px in from the strip's bottom-right corner is taken to be empty space, not
            // a tab.
            var bare = new Point(strip.Width - 4, strip.Height - 4);
            Ui.Call(strip, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, bare.X, bare.Y, 0));
            Ui.Wait(() => Last(t) == CoverOn && f.Text.EndsWith("[가림]"), what: "빈 곳 클릭 → 가림");
            // ClickPage posts "focus", which lifts the cover; LeavePage posts "blur", which raises
            // it again.
            t.View!.ClickPage();
            Ui.Wait(() => Last(t) == CoverOff && !f.Text.Contains("[가림]"), what: "클릭 → 걷힘");
            t.View.LeavePage();
            Ui.Wait(() => Last(t) == CoverOn, what: "blur → 가림");
            Assert.Equal(2, t.CoverCount);
            // The two automatic covers on this tab take the day total from 28 to 30.
            Assert.Equal(30, UiJson().GetProperty("CoverCount").GetInt32());
            // 끄면 걷히고, 다시 켜도 오늘 30번을 다 써서 자동으로 가리지 않는다
            Ui.Menu(f, "보기", "포커스 잃으면 가리기").PerformClick();
            Ui.Wait(() => Last(t) == CoverOff && Ui.Status(f) == "포커스 잃으면 가리기 끔", what: "가리기 끔");
            // Turning the option back on covers nothing, because today's 30 are used.
            Ui.Menu(f, "보기", "포커스 잃으면 가리기").PerformClick();
            Ui.Pump(200);
            Assert.Equal(CoverOff, Last(t));
            // 앱에 돌아오면 하루 한 번 Pro 안내
            Ui.Call(f, "OnActivated", EventArgs.Empty);
            Ui.Wait(() => gates == 1, what: "한도 안내");
            Ui.Call(f, "OnActivated", EventArgs.Empty);
            Ui.Pump(300);
            Assert.Equal(1, gates);
        }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void HideNowCoversEvenTheFocusedPaneAndDecoyFollows()
    {
        var f = Ui.Open();
        try
        {
            var t = Ui.Tabs(f)[0];
            var tray = Ui.Get<NotifyIcon>(f, "_tray").ContextMenuStrip.Items;
            // The page is focused first, to show that hiding now covers even the pane that has the
            // keyboard.
            t.View!.ClickPage();
            Ui.Pump(200);
            Ui.Menu(f, "보기", "지금 바로 가리기").PerformClick();
            Ui.Wait(() => Last(t) == CoverOn && f.Text.EndsWith("[전체 가림]"), what: "전체 가림");
            t.View.ClickPage();
            Ui.Wait(() => Last(t) == CoverOff, what: "클릭 → 해제");
            tray[1].PerformClick();
            Ui.Wait(() => Last(t) == CoverOn, what: "트레이 → 전체 가림");
            // The hide-now covers, from the menu and the tray, are not counted toward the free
            // limit.
            Assert.Equal(0, t.CoverCount);   // 긴급 가림은 세지 않는다
            // 데코이 끄기, 글 편집
            Ui.Menu(f, "보기", "가림막에 메모 표시").PerformClick();
            // Turning the decoy off posts a decoy message with on false, which becomes the last
            // pane line; the setting is saved in ui.json.
            Assert.StartsWith("{\"type\":\"decoy\",\"on\":false,", Last(t));
            Assert.False(UiJson().GetProperty("DecoyEnabled").GetBoolean());
            Ui.Answer<DecoyEditDialog>(d => { Ui.Get<TextBox>(d, "_box").Text = "buy milk"; d.DialogResult = DialogResult.OK; });
            Ui.Menu(f, "보기", "가림막 메모 내용 편집").PerformClick();
            Assert.Equal("buy milk", UiJson().GetProperty("DecoyText").GetString());
            // The decoy message sent to the page ends with the edited text.
            Assert.EndsWith("\"text\":\"buy milk\"}", Last(t));
            // 트레이 끝내기는 트레이로 숨지 않고 끝낸다
            tray[3].PerformClick();
            Ui.Wait(() => f.IsDisposed, what: "트레이 끝내기");
        }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void DoneNoticeWhileInactiveOnlyWhenOn()
    {
        var f = Ui.Open();
        try
        {
            var t = Ui.Tabs(f)[0];
            int balloons = 0;
            Ui.Get<NotifyIcon>(f, "_tray").BalloonTipShown += (_, _) => balloons++;
            // Marks the app as not in front, so a finished reply counts as a background
            // completion.
            Ui.Set(f, "_appActive", false);
            Ui.Type(t, "one");
            // A finished reply while inactive sets the tab's alert and shows one balloon.
            Ui.Wait(() => t.Alert && balloons == 1, what: "완료 알림");
            Ui.Menu(f, "보기", "세션 완료 알림").PerformClick();
            t.Alert = false;
            Ui.Type(t, "two");
            // Waiting through busy (1) and then idle (2) makes sure the second reply has finished
            // before checking that no alert or balloon followed.
            Ui.Wait(() => t.HookState == 1, what: "busy");
            Ui.Wait(() => t.HookState == 2, what: "idle");
            Ui.Pump(400);
            Assert.False(t.Alert);
            Assert.Equal(1, balloons);
        }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void AboutBoxShows()
    {
        var f = Ui.Open();
        try
        {
            string? box = null;
            Ui.AnswerBox(DialogResult.OK, s => box = s);
            Ui.Menu(f, "도움말", "메모 정보").PerformClick();
            Assert.StartsWith("메모 — Gallebex Code", box);
        }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void HookPostsReachTheTabAndTheStatusBar()
    {
        var f = Ui.Open();
        try
        {
            var t = Ui.Tabs(f)[0];
            int port = HookPort();
            Post(port, "busy", Ev(t.SessionId));
            // Hook states: 1 busy, 2 idle, 3 waiting for permission, each with its own status
            // text.
            Ui.Wait(() => t.HookState == 1 && Ui.Status(f).StartsWith("● 작업 중"), what: "작업 중");
            Post(port, "idle", Ev(t.SessionId));
            Ui.Wait(() => t.HookState == 2 && Ui.Status(f) == "○ 대기 중", what: "대기 중");
            // A note whose message mentions permission moves the tab to state 3.
            Post(port, "note", Ev(t.SessionId, "Gallebex needs your permission to run: ls"));
            Ui.Wait(() => t.HookState == 3 && Ui.Status(f) == "⚠ 권한 확인 기다리는 중", what: "권한 확인");
        }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void HookEventsThatDoNotCountAreIgnored()
    {
        var f = Ui.Open();
        try
        {
            var t = Ui.Tabs(f)[0];
            int port = HookPort();
            Post(port, "busy", Ev(t.SessionId));
            Ui.Wait(() => t.HookState == 1, what: "busy");
            // None of these change the state: a note without the word permission, an unknown
            // session, an empty session id (even with permission text), a body that is not JSON
            // and an unknown path.
            Post(port, "note", Ev(t.SessionId, "Gallebex is waiting for your input"));
            Post(port, "idle", Ev(Guid.NewGuid().ToString()));   // 모르는 세션
            Post(port, "idle", Ev("", "permission"));             // session_id 없음
            Post(port, "idle", "not json");
            Post(port, "done", Ev(t.SessionId));                  // 모르는 경로
            Ui.Pump(300);
            Assert.Equal(1, t.HookState);
            // 세션 id는 대소문자를 가리지 않고, "Permission"도 권한 확인
            Post(port, "note", Ev(t.SessionId.ToUpperInvariant(), "Permission needed"));
            Ui.Wait(() => t.HookState == 3, what: "권한 확인");
            // 권한 확인 중 입력하면 다시 작업 중
            t.View!.TypeText("n");
            Ui.Wait(() => t.HookState == 1, what: "입력 → 작업 중");
        }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void StatusBarShowsStateFlashAndNetQueue()
    {
        // One queued message for a session that does not exist, so the queue count shows 1 from
        // the start.
        var f = OpenWith("queue.json", "[{\"SessionId\":\"gone\",\"TabName\":\"a\",\"Text\":\"later\"}]");
        try
        {
            var t = Ui.Tabs(f)[0];
            var right = Ui.Get<Label>(f, "_rightLbl");
            // 오프라인이 되면 오른쪽에 오프라인·대기 수, 왼쪽엔 몇 초간 알림
            Ui.Wait(() => right.Text == "🔌 오프라인    📤 대기 1    UTF-8    100%", what: "네트워크·큐 라벨");
            Ui.Wait(() => Ui.Status(f).StartsWith("오프라인 —"), what: "알림");
            // The offline notice is still shown after 1.5 s and gives way to the idle status
            // within 6 s.
            Ui.Pump(1500);
            Assert.StartsWith("오프라인 —", Ui.Status(f));
            Ui.Wait(() => Ui.Status(f) == "○ 대기 중", 6000, "알림 뒤 상태");
            Ui.Type(t, "hello");
            Ui.Wait(() => Ui.Status(f).StartsWith("● 작업 중 · "), what: "작업 중");
            Ui.Wait(() => Ui.Status(f) == "○ 대기 중", what: "다시 대기 중");
        }
        finally { Ui.Quit(f); }
    }
}
