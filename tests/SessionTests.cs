/*
 * Tests cover session lifecycle on MainForm through the Ui helper. Dialogs are answered by
 * registering Ui.Answer or Ui.AnswerBox handlers before the action that opens them. Covered cases
 * are start options through Program.Main, the new-tab dialog and the free limit, quick add from
 * the edit bar, close confirmations and dying CLIs, duplicate, rename, new conversation with a
 * queued message, BuildCmd's command line for each agent, and ConPtySession on its own.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace memo_gallebex3.Tests;

/// <summary>2~8: 시작 옵션, 세션 만들기·빠른 추가·닫기·복제·이름 바꾸기·새 대화, 그리고 명령줄과 의사 콘솔.</summary>
public class SessionTests
{
    static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    // 탭 줄의 i번째 탭(close면 그 ✕)을 마우스로
    static void ClickTab(MainForm f, int i, bool close, int clicks = 1)
    {
        // ClickTab gets the tab's rectangle from the strip's Slot method, or the close box inside
        // it from CloseRect, and clicks its centre. A double click calls only OnMouseDoubleClick.
        var s = Ui.Get<TabStrip>(f, "_tabStrip");
        var r = (Rectangle)Ui.Call(s, "Slot", i)!;
        if (close) r = (Rectangle)Ui.Call(s, "CloseRect", r)!;
        var e = new MouseEventArgs(MouseButtons.Left, clicks, r.X + r.Width / 2, r.Y + r.Height / 2, 0);
        if (clicks == 2) { Ui.Call(s, "OnMouseDoubleClick", e); return; }
        Ui.Call(s, "OnMouseDown", e);
        Ui.Call(s, "OnMouseUp", e);
    }

    /// <summary>
    /// A null name leaves the dialog's default, agent is an index into the agent combo box, and the
    /// accept button confirms.
    /// </summary>
    static void AnswerNewTab(string? name, int agent, string custom = "") => Ui.Answer<NewTabDialog>(d =>
    {
        if (name != null) Ui.Get<TextBox>(d, "_name").Text = name;
        Ui.Get<ComboBox>(d, "_agent").SelectedIndex = agent;
        Ui.Get<TextBox>(d, "_custom").Text = custom;
        d.AcceptButton.PerformClick();
    });

    [Fact]
    public void StartOptionsWritePtyLogAndWorkspaceIsProOnly()
    {
        // --pty-test: 명령을 의사 콘솔에서 돌려 로그에 남긴다
        string log = Path.Combine(Path.GetTempPath(), "memo_gallebex3_pty_test.log");
        // The log is deleted first, so its contents can only come from this run.
        File.Delete(log);
        Ui.Call(typeof(Program), "Main", new object[] { new[] { "--pty-test", "echo PTY_OK" } });
        var text = File.ReadAllText(log);
        File.Delete(log);
        Assert.StartsWith("[PTY-TEST] echo PTY_OK", text);
        // The log must have a PTY_OK output line, then [EXITED], then a done line with a byte
        // count that does not start with 0.
        Assert.Matches(@"\nPTY_OK\r?\n[\s\S]*\[EXITED\][\s\S]*\[done bytes=[1-9]", text);

        // --workspace: 무료면 저장된 워크스페이스 대신 보통의 첫 세션
        string ws = Path.Combine(Program.LocalDir, "workspaces");
        Directory.CreateDirectory(ws);
        // A workspace with two panes is written, but the free app ignores it and opens one tab
        // named after the user.
        File.WriteAllText(Path.Combine(ws, "출근.json"), JsonSerializer.Serialize(new LayoutDto
        { Panes = { new PaneDto { Name = "WS탭" }, new PaneDto { Name = "WS탭2", Col = 1 } } }));
        Program.StartWorkspace = "출근";
        Ui.Answer<ProDialog>(d => d.DialogResult = DialogResult.Cancel);   // 게이트가 뜨더라도 멈추지 않게
        MainForm? f = null;
        try
        {
            f = Ui.Open();
            var t = Assert.Single(Ui.Tabs(f));
            Assert.Equal(Environment.UserName, t.Name);
            Ui.Wait(() => Ui.Pane(t).Contains("Gallebex Code"), what: "첫 세션 CLI");
        }
        finally
        {
            // StartWorkspace is static, so it is cleared here to keep it from leaking into other
            // tests.
            Program.StartWorkspace = null;
            Directory.Delete(ws, true);
            if (f != null) Ui.Quit(f);
        }
    }

    [Fact]
    public void NewTabRunsChosenCliTypingReachesItThirdHitsFreeLimit()
    {
        var f = Ui.Open();
        try
        {
            // Agent index 0 yields the "gallebex" agent.
            AnswerNewTab("작업", 0);
            Ui.Menu(f, "파일", "새 탭").PerformClick();
            Assert.Equal(2, Ui.Tabs(f).Count);
            var t = Ui.Tabs(f)[1];
            Assert.Same(t, Ui.Cur(f));
            Assert.Equal(("작업", "gallebex"), (t.Name, t.Agent));
            Ui.Prompt(t);
            Assert.Contains("remote 작업", Ui.Pane(t));
            Ui.Type(t, "hello world");
            // For "hello world" the CLI's reply counts 2 words and 11 characters.
            Ui.Wait(() => Ui.Pane(t).Contains("● #1: you asked \"hello world\" (2 words, 11 characters)."), what: "CLI 답");

            // 세 번째: Pro 안내만 뜨고 새 탭 창도, 탭도 없다
            bool pro = false, dlg = false;
            Ui.Answer<ProDialog>(d => { pro = true; d.DialogResult = DialogResult.Cancel; });
            Ui.Answer<NewTabDialog>(d => { dlg = true; d.DialogResult = DialogResult.Cancel; });
            // With two tabs, slot 2 is the ＋ button.
            ClickTab(f, 2, false);   // 탭 줄 ＋ (탭 둘 뒤 첫 단추)
            Ui.Pump(200);
            Assert.True(pro);
            Assert.False(dlg);
            Assert.Equal(2, Ui.Tabs(f).Count);
        }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void EditBarQuickAddsAgentKindAndBrowserPane()
    {
        var f = Ui.Open();
        try
        {
            Ui.Menu(f, "보기", "레이아웃 편집").PerformClick();
            var bar = Ui.Get<Panel>(f, "_editBar").Controls[0];
            Button Btn(string s) => bar.Controls.OfType<Button>().First(b => b.Text.StartsWith(s));
            Btn("＋ 세션").PerformClick();
            // WinForms keeps its tool strips in a private static list of weak references, and the
            // visible context menu there is the one the button opened.
            var strips = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
            var menu = strips.Select(w => w.Target).OfType<ContextMenuStrip>().Single(c => c.Visible);
            menu.Items.Cast<ToolStripItem>().First(i => i.Text == "Qwen Code").PerformClick();
            var q = Ui.Tabs(f)[1];
            Assert.Equal(("qwen", false, true), (q.Agent, q.Remote, q.Placed));
            // A quick-added session is named after the user with a "-2" suffix.
            Assert.Equal(Environment.UserName + "-2", q.Name);
            Assert.True(Directory.Exists(q.WorkDir));
            // 여기엔 cmd가 없어 qwen 명령줄은 곧 죽는다 — 돌았다는 표시
            Ui.Wait(() => Ui.Pane(q).Contains("⚠"), what: "qwen 실행");

            // The Yes answer confirms closing the qwen tab before the browser pane is added.
            Ui.AnswerBox(DialogResult.Yes);
            Ui.Menu(f, "파일", "탭 닫기").PerformClick();
            Btn("＋ 브라우저").PerformClick();
            var b = Ui.Tabs(f)[1];
            Assert.Equal(("web", "브라우저", true), (b.Agent, b.Name, b.Placed));
            Assert.NotNull(b.Bar);
            // A browser pane reports its address as its pane text and has no pseudo console.
            Ui.Wait(() => Ui.Pane(b) == "https://www.google.com/", what: "브라우저 주소");
            Assert.Null(b.Pty);
        }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void CloseAsksWarnsWhenBusyKeepsEarlyDeadCliAndExitClosesTab()
    {
        var f = Ui.Open();
        try
        {
            var g = Ui.Tabs(f)[0];
            Ui.Prompt(g);
            Ui.Wait(() => Ui.Status(f) == "○ 대기 중", what: "대기");
            string ask = "";
            Ui.AnswerBox(DialogResult.No, s => ask = s);
            // Ctrl+W asks first, and No keeps the tab. The question names the session.
            Ui.Key(f, Keys.Control | Keys.W);
            Assert.Equal($"'{g.Name}' 세션을 닫을까요?", ask);
            Ui.Type(g, "잠깐");
            Ui.Wait(() => Ui.Status(f).StartsWith("● 작업 중"), what: "작업 중");
            Ui.AnswerBox(DialogResult.No, s => ask = s);
            Ui.Key(f, Keys.Control | Keys.W);
            // While the CLI is working, the question carries a warning, and No still keeps the
            // single tab.
            Assert.Contains("⚠ 지금 작업 중이에요", ask);
            Assert.Single(Ui.Tabs(f));

            // 곧바로 죽는 CLI: 탭은 남고 칸에 경고
            AnswerNewTab(null, 6, "exit 3");
            Ui.Key(f, Keys.Control | Keys.T);
            var c = Ui.Tabs(f)[1];
            Assert.Equal(("custom", "exit 3"), (c.Agent, c.Custom));
            Ui.Wait(() => Ui.Pane(c).Contains("⚠ 이 CLI가 예기치 않게 종료됐어요."), what: "경고");
            // The extra pump shows the tab is not removed later, and its Pty is cleared after the
            // exit.
            Ui.Pump(300);
            Assert.Equal(2, Ui.Tabs(f).Count);
            Assert.Null(c.Pty);

            // 탭 ✕: 묻고, 예면 닫힌다
            Ui.AnswerBox(DialogResult.Yes, s => ask = s);
            ClickTab(f, 1, true);
            Assert.Equal($"'{c.Name}' 세션을 닫을까요?", ask);
            Assert.DoesNotContain(c, Ui.Tabs(f));

            // Gallebex가 끝나면(Ctrl+C) 묻지 않고 탭이 닫힌다
            bool asked = false;
            Ui.AnswerBox(DialogResult.No, _ => asked = true);
            // Ctrl+C ends the Gallebex CLI, and its tab closes without the question handler ever
            // running.
            g.View!.PressKey(Keys.Control | Keys.C);
            Ui.Wait(() => Ui.Tabs(f).Count == 0, what: "탭 닫힘");
            Assert.False(asked);
            Assert.Equal("○ 세션 없음 — ＋ 또는 Ctrl+T로 새 세션", Ui.Status(f));
        }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void DuplicateStartsNewSessionInSameFolder()
    {
        var f = Ui.Open();
        try
        {
            var s = Ui.Tabs(f)[0];
            string dir = Directory.CreateDirectory(Path.Combine(Home, "복제폴더")).FullName;
            s.WorkDir = dir;
            Ui.Key(f, Keys.Control | Keys.Shift | Keys.D);
            var d = Ui.Tabs(f)[1];
            // The duplicate copies folder, agent, mode and remote setting, but gets its own
            // SessionId.
            Assert.Equal((dir, s.Agent, s.Mode, s.Remote), (d.WorkDir, d.Agent, d.Mode, d.Remote));
            Assert.NotEqual(s.SessionId, d.SessionId);
            Assert.StartsWith($"'{s.Name}' 복제", Ui.Status(f));
            Ui.Prompt(d);
            Assert.Contains("session " + d.SessionId, Ui.Pane(d));
            // "!pwd" asks a y/n permission question, and answering y prints the working folder of
            // the duplicate session.
            Ui.Type(d, "!pwd");
            Ui.Wait(() => Ui.Pane(d).Contains("(y/n)"), what: "권한 질문");
            d.View!.TypeText("y");
            Ui.Wait(() => Ui.Pane(d).Contains("y\n" + dir + "\n"), what: "복제 세션의 폴더");
        }
        finally { Ui.Quit(f); Directory.Delete(Path.Combine(Home, "복제폴더"), true); }
    }

    [Fact]
    public void RenameChangesTabTitleAndLayoutButNotWhenEmpty()
    {
        var f = Ui.Open();
        try
        {
            var t = Ui.Tabs(f)[0];
            string Saved() => JsonSerializer.Deserialize<LayoutDto>(File.ReadAllText(Path.Combine(Program.LocalDir, "layout.json")))!.Panes[0].Name;
            // Answer registers a handler that types into the rename dialog and accepts it.
            void Answer(string name) => Ui.Answer<RenameDialog>(d => { Ui.Get<TextBox>(d, "_box").Text = name; d.AcceptButton.PerformClick(); });

            // Surrounding spaces are trimmed, and the new name appears in the tab title, the
            // window title and layout.json.
            Answer("  새 이름 ");
            Ui.Key(f, Keys.F2);
            Assert.Equal(("새 이름", "새 이름"), (t.Name, t.Item.Title));
            Assert.StartsWith("새 이름 - 메모", f.Text);
            Assert.Equal("새 이름", Saved());

            // 탭 줄 두 번 클릭, 빈 이름 → 그대로
            Answer("   ");
            ClickTab(f, 0, false, clicks: 2);
            Assert.False(Ui.Pending);
            Assert.Equal(("새 이름", "새 이름"), (t.Name, Saved()));
        }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void NewConversationGetsNewIdQueueFollowsAndCliRestarts()
    {
        var f = Ui.Open();
        var net = new TcpListener(IPAddress.Loopback, 0);
        try
        {
            var t = Ui.Tabs(f)[0];
            Ui.Prompt(t);
            string old = t.SessionId;
            // The app must be offline for the message to stay queued.
            Ui.Wait(() => !Ui.Get<bool>(f, "_online"), what: "오프라인");
            Ui.Answer<QueueDialog>(d => { Ui.Get<TextBox>(d, "_msg").Text = "다음 할 일"; d.DialogResult = DialogResult.OK; });
            Ui.Menu(f, "편집", "나중에 보내기").PerformClick();

            Ui.AnswerBox(DialogResult.Yes);
            Ui.Menu(f, "파일", "이 탭 대화 새로 시작").PerformClick();
            Assert.NotEqual(old, t.SessionId);
            // The queued message in queue.json now refers to the new session id.
            var q = JsonSerializer.Deserialize<List<QueuedMsg>>(File.ReadAllText(Path.Combine(Program.LocalDir, "queue.json")))!;
            Assert.Equal(t.SessionId, Assert.Single(q).SessionId);
            Ui.Wait(() => Ui.Pane(t).Contains($"session {t.SessionId} · mode auto · remote {t.Name} · new conversation"), what: "CLI 다시 시작");
            Assert.DoesNotContain(old, Ui.Pane(t));

            // 온라인이 되면 대기 메시지는 새 대화로 간다
            net.Start();
            // MEMO_ONLINE_PROBE is pointed at the listener, so CheckOnline finds the app online
            // and sends the queued message to the new conversation.
            Environment.SetEnvironmentVariable("MEMO_ONLINE_PROBE", "127.0.0.1:" + ((IPEndPoint)net.LocalEndpoint).Port);
            Ui.Call(f, "CheckOnline");
            Ui.Wait(() => Ui.Pane(t).Contains("● #1: you asked \"다음 할 일\""), what: "대기 메시지 전송");
        }
        finally
        {
            // The probe address is set back here, and the listener is stopped.
            Environment.SetEnvironmentVariable("MEMO_ONLINE_PROBE", "127.0.0.1:9");
            net.Stop();
            Ui.Quit(f);
        }
    }

    [Fact]
    public void BuildCmdGivesEachAgentModeRemoteAndSessionItsCommandLine()
    {
        // Cmd builds a bare TabInfo and calls the static BuildCmd on it.
        string Cmd(string agent, string mode = "default", bool remote = false, string sid = "", string custom = "")
            => (string)Ui.Call(typeof(MainForm), "BuildCmd", new TabInfo
            { Id = "t", Item = new(), Name = "내 탭", Agent = agent, Mode = mode, Remote = remote, SessionId = sid, Custom = custom })!;

        // npm 에이전트: 없으면 설치하고 실행, .cmd가 있으면 바로
        foreach (var (a, pkg) in new[] { ("codex", "@openai/codex"), ("gemini", "@google/gemini-cli"), ("copilot", "@github/copilot"),
                                         ("opencode", "opencode-ai"), ("qwen", "@qwen-code/qwen-code") })
            Assert.Matches($"^cmd /k \"where npm .*npm install -g {Regex(pkg)} .* & {a}\\) \\|\\| ", Cmd(a));
        // A gemini.cmd file under the npm folder in ApplicationData makes the command launch
        // gemini directly.
        string npm = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm");
        Directory.CreateDirectory(npm);
        File.WriteAllText(Path.Combine(npm, "gemini.cmd"), "");
        try { Assert.Equal("cmd /k gemini", Cmd("gemini")); }
        finally { Directory.Delete(npm, true); }

        // A custom command that is blank falls back to cmd.exe, and any other custom text is used
        // as is.
        Assert.Equal("cmd.exe", Cmd("custom", custom: "  "));
        Assert.Equal("exit 3", Cmd("custom", custom: "exit 3"));

        // Gallebex(설치됨): 권한 모드, 원격, 세션 id, 설정 파일
        string exe = "\"" + Program.GallebexExe + "\"", set = $" --settings \"{Program.GallebexSettingsPath}\"";
        string sid = Guid.NewGuid().ToString();
        // A session id with no transcript adds --session-id, an empty id adds no id flag, and
        // --settings always comes last.
        Assert.Equal($"{exe} --session-id \"{sid}\"{set}", Cmd("gallebex", sid: sid));
        Assert.Equal($"{exe}{set}", Cmd("gallebex"));
        foreach (var (m, flag) in new[] { ("accept-edits", "acceptEdits"), ("plan", "plan"), ("auto", "auto"), ("bypass", "bypassPermissions") })
            Assert.Equal($"{exe} --permission-mode {flag}{set}", Cmd("gallebex", m));
        // With remote on, --remote-control is added with the tab name.
        Assert.Equal($"{exe} --permission-mode plan --remote-control \"내 탭\"{set}", Cmd("gallebex", "plan", remote: true));
        string proj = Path.Combine(Home, ".gallebex", "projects", "-some-dir");
        Directory.CreateDirectory(proj);
        // A sid.jsonl transcript under a projects folder switches the id flag to --resume.
        File.WriteAllText(Path.Combine(proj, sid + ".jsonl"), "{}\n");
        try { Assert.Equal($"{exe} --resume \"{sid}\"{set}", Cmd("gallebex", sid: sid)); }
        finally { File.Delete(Path.Combine(proj, sid + ".jsonl")); }

        // 설치 안 됨: 설치 명령 뒤에 같은 인자로 실행
        File.Move(Program.GallebexExe, Program.GallebexExe + ".off");
        try { Assert.Matches($"^cmd /k \"echo\\. .*if exist {Regex(exe)} \\(.* & {Regex(exe)} --permission-mode auto{Regex(set)}\\) else", Cmd("gallebex", "auto")); }
        finally { File.Move(Program.GallebexExe + ".off", Program.GallebexExe); }
    }

    static string Regex(string s) => System.Text.RegularExpressions.Regex.Escape(s);

    [Fact]
    public void ConPtyStartsWritesResizesAndExitsOnce()
    {
        var s = new ConPtySession();
        var outp = new StringBuilder();
        int exits = 0;
        string atExit = "";
        string Out() { lock (outp) return outp.ToString(); }
        // The output handler sleeps on each chunk to imitate a slow reader, so the Exited check
        // shows that all output arrives before Exited fires.
        s.Output += (b, n) => { Thread.Sleep(10); lock (outp) outp.Append(Encoding.UTF8.GetString(b, 0, n)); };   // 느린 읽기
        s.Exited += () => { atExit = Out(); Interlocked.Increment(ref exits); };
        try
        {
            // The shell starts at 80×24, so "stty size" prints "24 80".
            s.Start("sh", Home, 80, 24);
            Assert.True(s.ProcessId > 0);
            s.Write(Encoding.UTF8.GetBytes("stty size; echo A$((40+2))B\n"));
            Ui.Wait(() => Out().Contains("24 80") && Out().Contains("A42B"), what: "출력");
            // After the resize, "stty size" must print "30 100".
            s.Resize(100, 30);
            s.Write(Encoding.UTF8.GetBytes("stty size; seq 9000; exit 5\n"));
            Ui.Wait(() => exits > 0, what: "끝남");
            // Exited는 남은 출력을 다 보낸 뒤
            Assert.Contains("30 100", atExit);
            Assert.Contains("\n9000", atExit);
            // After a wait, Exited must still have fired only once.
            Thread.Sleep(200);
            Assert.Equal(1, exits);
        }
        finally { s.Dispose(); }

        // 없는 폴더면 Start가 던진다
        using var bad = new ConPtySession();
        // Starting in a folder that does not exist throws Win32Exception.
        Assert.Throws<System.ComponentModel.Win32Exception>(() => bad.Start("true", Path.Combine(Home, "없는 폴더"), 80, 24));
    }
}
