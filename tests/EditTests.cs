/*
 * Tests the edit and file features that move text in and out of sessions: export, copy, find,
 * select all, paste, the link preview and browser pane, login code capture, sending to several
 * sessions and the offline queue. Each test opens a form, drives menus, dialogs and the page-side
 * calls of the WebView2 control, then checks pane text, the clipboard, files and the status
 * labels. AddSession opens another session through the new tab dialog, GoOnline points the online
 * probe at a local listener, and Queue fills the queue dialog before its menu item is clicked.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace memo_gallebex3.Tests;

/// <summary>10·13~17: 대화 내보내기, 편집 메뉴(복사·붙여넣기·찾기·모두 선택), 미리보기·브라우저, 로그인, 여러 세션에 보내기, 오프라인 큐.</summary>
public class EditTests
{
    static void Ok(Form d) => d.DialogResult = DialogResult.OK;
    static string Right(MainForm f) => Ui.Get<Label>(f, "_rightLbl").Text;
    /// <summary>
    /// Read on each use, so it shows the queue as the app last saved it.
    /// </summary>
    static string QueueJson => File.ReadAllText(Path.Combine(Program.LocalDir, "queue.json"));

    /// <summary>새 탭 대화상자에 답해 두 번째 세션을 열고 준비될 때까지 기다린다 (custom이면 직접 입력 명령).</summary>
    static TabInfo AddSession(MainForm f, string? custom = null)
    {
        Ui.Answer<NewTabDialog>(d =>
        {
            // Index 6 is the agent choice that takes a typed command; with custom the tab itself
            // is returned, otherwise the result of Ui.Prompt(t).
            if (custom != null) { Ui.Get<ComboBox>(d, "_agent").SelectedIndex = 6; Ui.Get<TextBox>(d, "_custom").Text = custom; }
            Ok(d);
        });
        Ui.Menu(f, "파일", "새 탭").PerformClick();
        var t = Ui.Tabs(f).Last();
        Ui.Wait(() => t.Ready && t.Pty != null, what: "새 세션 준비");
        return custom == null ? Ui.Prompt(t) : t;
    }

    /// <summary>온라인 확인 대상을 이 기계의 리스너로 돌리고 확인을 돌린다.</summary>
    static TcpListener GoOnline(MainForm f)
    {
        // Port 0 takes a free port; MEMO_ONLINE_PROBE is set to it and CheckOnline is then called
        // directly. The listener is returned so the caller can stop it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        Environment.SetEnvironmentVariable("MEMO_ONLINE_PROBE", "127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port);
        Ui.Call(f, "CheckOnline");
        return l;
    }

    static void Queue(MainForm f, string msg, int target = -1) => Ui.Answer<QueueDialog>(d =>
    {
        // A target of -1 leaves the dialog's default selection.
        if (target >= 0) Ui.Get<ComboBox>(d, "_target").SelectedIndex = target;
        Ui.Get<TextBox>(d, "_msg").Text = msg;
        Ok(d);
    });

    [Fact]
    public void ExportWritesPaneTextToChosenFile()
    {
        // A unique temp path, so a leftover file from another run cannot satisfy the File.Exists
        // wait.
        var path = Path.Combine(Path.GetTempPath(), "memo_export_" + Guid.NewGuid().ToString("N") + ".txt");
        var f = Ui.Open();
        try
        {
            var t = Ui.Tabs(f)[0];
            Ui.Type(t, "export me");
            Ui.Wait(() => Ui.Pane(t).Contains("you asked \"export me\""), what: "CLI 답");
            Ui.AnswerSave(path);
            Ui.Menu(f, "파일", "대화 내보내기").PerformClick();
            Ui.Wait(() => File.Exists(path), what: "내보낸 파일");
            var text = File.ReadAllText(path);
            Assert.StartsWith("Gallebex Code (stand-in)", text);
            Assert.Contains("you asked \"export me\"", text);
            // Trailing empty lines are cut from the exported text.
            Assert.False(text.EndsWith("\n"));   // 끝 빈 줄은 잘린다
        }
        finally { Ui.Quit(f); File.Delete(path); }
    }

    [Fact]
    public void CopyFindSelectAllAndPaste()
    {
        var f = Ui.Open();
        try
        {
            var t = Ui.Tabs(f)[0];
            // 찾기 → 그 줄이 선택되고, 복사하면 그 줄만 클립보드로
            Ui.Answer<RenameDialog>(d => { Ui.Get<TextBox>(d, "_box").Text = "stand-in"; Ok(d); });
            Ui.Menu(f, "편집", "찾기").PerformClick();
            Ui.Menu(f, "편집", "복사").PerformClick();
            Assert.Equal(Ui.Pane(t).Split('\n')[0], Clipboard.GetText());
            // 모두 선택 → 페이지의 Ctrl+C
            Ui.Menu(f, "편집", "모두 선택").PerformClick();
            // With everything selected, the page's Ctrl+C posts a "copy" message with the
            // selection.
            t.View!.PressKey(Keys.Control | Keys.C);
            // Both the header text and a later prompt line ("\n> ") are in the clipboard, so the
            // whole text was copied.
            Ui.Wait(() => Clipboard.GetText().Contains("stand-in") && Clipboard.GetText().Contains("\n> "), what: "모두 복사");

            // Gallebex 세션은 ESC v만 받고, CLI가 클립보드를 스스로 읽어 프롬프트에 입력한다 → 대화 기록
            var copied = Clipboard.GetText();
            Ui.Menu(f, "편집", "붙여넣기").PerformClick();
            Ui.Type(t, " q");
            var projects = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gallebex", "projects");
            string Log() => Directory.Exists(projects) ? string.Concat(Directory.GetFiles(projects, t.SessionId + ".jsonl", SearchOption.AllDirectories).Select(File.ReadAllText)) : "";
            // The session's .jsonl log is waited on until it ends with a newline, so the record is
            // complete before it is parsed.
            Ui.Wait(() => Log().EndsWith("\n"), what: "대화 기록");
            // The prompt recorded is the clipboard text followed by the typed " q", and no
            // pastetext message was sent to this session.
            Assert.Equal(copied + " q", JsonDocument.Parse(Log()).RootElement.GetProperty("prompt").GetString());
            Assert.DoesNotContain("pastetext", Ui.Pane(t));

            // 다른 세션: 클립보드 글이 pastetext 메시지로 페이지에 가고, 페이지가 그것을 입력한다
            // (Mono의 클립보드는 그림을 돌려주지 않아 그림 붙여넣기는 여기서 못 돌린다)
            var c = AddSession(f, "cat");
            Clipboard.SetText("hello paste");
            c.View!.PressKey(Keys.Control | Keys.V);
            // For a "cat" session the clipboard text goes to the page as a pastetext message,
            // shown as the last line, and cat echoes the text once the page types it.
            Ui.Wait(() => Ui.Pane(c).EndsWith("\n{\"k\":\"pastetext\",\"text\":\"hello paste\"}"), what: "pastetext");
            Ui.Wait(() => Ui.Pane(c).Contains("hello paste\n"), what: "cat이 받은 글");
        }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void PreviewIsProAndBrowserPaneFollowsAddress()
    {
        var f = Ui.Open();
        try
        {
            // 무료: 미리보기는 Pro 안내에서 멈춘다
            Ui.Answer<ProDialog>(d => d.DialogResult = DialogResult.Cancel);
            Assert.EndsWith("(PRO)", Ui.Menu(f, "편집", "🔗").Text);
            Ui.Menu(f, "편집", "🔗").PerformClick();
            Assert.False(Ui.Pending);
            Assert.Single(Ui.Tabs(f));

            // 편집 바의 ＋ 브라우저
            Ui.Menu(f, "보기", "레이아웃 편집").PerformClick();
            // The edit bar's first child holds the buttons; the browser one adds a "web" pane that
            // opens Google's start page.
            var bar = Ui.Get<Panel>(f, "_editBar").Controls[0].Controls.OfType<Button>().First(b => b.Text == "＋ 브라우저");
            bar.PerformClick();
            var w = Ui.Tabs(f).Last();
            Assert.Equal("web", w.Agent);
            Ui.Wait(() => w.Bar != null && w.View!.CoreWebView2?.Source == "https://www.google.com/", what: "브라우저 칸");

            // 주소창에 쓰고 Enter, 뒤로·앞으로
            var addr = w.Bar!.Addr;
            // For a non-terminal page the pane text is its address, so each navigation is checked
            // by comparing the pane with the expected URL.
            void Go(string a, string want)
            {
                addr.Text = a;
                Ui.Call(addr, "OnKeyDown", new KeyEventArgs(Keys.Enter));
                Ui.Wait(() => Ui.Pane(w) == want, what: want);
            }
            Go("example.test/one", "http://example.test/one");
            Go("http://example.test/two", "http://example.test/two");
            // Back restores the earlier address in the box and in w.Custom, and enables Forward.
            w.Bar.Back.PerformClick();
            Ui.Wait(() => Ui.Pane(w) == "http://example.test/one", what: "뒤로");
            Assert.Equal("http://example.test/one", addr.Text);
            Assert.Equal("http://example.test/one", w.Custom);
            Assert.True(w.Bar.Fwd.Enabled);
            w.Bar.Fwd.PerformClick();
            Ui.Wait(() => Ui.Pane(w) == "http://example.test/two" && w.Custom == "http://example.test/two", what: "앞으로");

            // 편집 > 브라우저 주소 바꾸기
            Ui.Answer<RenameDialog>(d => { Ui.Get<TextBox>(d, "_box").Text = "localhost:5000"; Ok(d); });
            Ui.Menu(f, "편집", "브라우저 주소").PerformClick();
            Ui.Wait(() => Ui.Pane(w) == "http://localhost:5000/" && addr.Text == "http://localhost:5000/", what: "주소 바꾸기");
            Ui.Wait(() => File.ReadAllText(Path.Combine(Program.LocalDir, "layout.json")).Contains("http://localhost:5000/"), what: "layout.json");
        }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void LoginTypesCopiedCodeByItself()
    {
        // The code is 36 characters, so the CLI reports a 36-character code.
        const string before = "AAAAAAAAAAAAAAAAAAAAAAAAA", code = "abcdefghij_KLMNOPQRST-0123456789#st8";
        Clipboard.SetText(before);   // 로그인 전부터 있던 글은 코드로 치지 않는다
        var f = Ui.Open();
        try
        {
            var t = Ui.Tabs(f)[0];
            Ui.Menu(f, "편집", "🔑").PerformClick();
            Ui.Wait(() => Ui.Pane(t).Contains("Paste code here"), what: "/login");
            // Text that does not look like a code is read (seen in _clipSeen) but not typed.
            Clipboard.SetText("not a code");   // 코드 모양이 아니면 넣지 않는다
            Ui.Wait(() => Ui.Get<string>(f, "_clipSeen") == "not a code", what: "클립보드 확인");
            Clipboard.SetText(code);
            Ui.Wait(() => Ui.Pane(t).Contains($"Logged in ({code.Length}-character code)."), what: "코드 자동 입력");
        }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void LoginWatchTakesOnlyNewCodeOnce()
    {
        const string old = "OLDOLDOLDOLDOLDOLDOLDOLD";   // 이미 있던 코드 모양 글
        Clipboard.SetText(old);
        var f = Ui.Open();
        try
        {
            // 메뉴 없이 /login을 직접 쳐도 CLI 출력의 "Paste code here"가 감시를 켠다 — 있던 글은 넣지 않는다
            var t = Ui.Tabs(f)[0];
            Ui.Type(t, "/login");
            // Typing /login directly also starts the watch from the CLI's output, and the text
            // already on the clipboard is only recorded as seen.
            Ui.Wait(() => Ui.Pane(t).Contains("Paste code here") && Ui.Get<string>(f, "_clipSeen") == old, what: "/login");
            Clipboard.SetText("ZYXWVUTSRQPONMLKJIHGFEDCBA");
            Ui.Wait(() => Ui.Pane(t).Contains("Logged in ("), what: "코드 자동 입력");
            Assert.Contains("Logged in (26-character code).", Ui.Pane(t));
            // 로그인이 끝난 뒤 복사한 코드 모양 글은 세션에 들어가지 않는다
            Clipboard.SetText("AFTERAFTERAFTERAFTERAFTER");
            // After login the watch is off, so code-like text copied later never reaches the
            // session.
            Ui.Pump(600);   // 상태 틱 몇 번
            Assert.DoesNotContain("AFTER", Ui.Pane(t));
        }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void BroadcastReachesPickedSessions()
    {
        var f = Ui.Open();
        try
        {
            var a = Ui.Tabs(f)[0];
            var b = AddSession(f);
            // 빈 메시지, 아무도 안 고름 → 아무 일 없음
            Ui.Answer<BroadcastDialog>(Ok);
            Ui.Menu(f, "편집", "여러 세션에").PerformClick();
            Ui.Answer<BroadcastDialog>(d =>
            {
                Ui.Get<TextBox>(d, "_msg").Text = "nobody";
                Ui.Get<List<CheckBox>>(d, "_checks").ForEach(c => c.Checked = false);
                Ok(d);
            });
            Ui.Menu(f, "편집", "여러 세션에").PerformClick();
            Assert.DoesNotContain("보냈어요", Ui.Status(f));
            // 여러 줄: 줄끝 정리, 끝 빈 줄 잘림, 한 번에 한 메시지
            Ui.Answer<BroadcastDialog>(d => { Ui.Get<TextBox>(d, "_msg").Text = "hello\r\nboth\r\n\r\n"; Ok(d); });
            Ui.Menu(f, "편집", "여러 세션에").PerformClick();
            // The status reports that the message went to 2 sessions.
            Assert.Equal("2개 세션에 보냈어요", Ui.Status(f));
            foreach (var t in new[] { a, b })
                Ui.Wait(() => Ui.Pane(t).Contains("#1: you asked \"hello\nboth\" (2 words, 10 characters)."), what: "CLI 답 " + t.Name);
        }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void QueueKeepsOfflineMessageAndSendsWhenOnline()
    {
        var f = Ui.Open();
        TcpListener? l = null;
        try
        {
            var t = Ui.Tabs(f)[0];
            // The app starts offline, so the message is kept in queue.json and counted in the
            // right-hand label.
            Ui.Wait(() => Right(f).Contains("오프라인"), what: "오프라인");
            Queue(f, "sent later");
            Ui.Menu(f, "편집", "나중에 보내기").PerformClick();
            Assert.Contains("sent later", QueueJson);
            Assert.Contains("대기 1", Right(f));
            Assert.Contains("오프라인", Right(f));

            l = GoOnline(f);
            Ui.Wait(() => Ui.Pane(t).Contains("you asked \"sent later\""), what: "온라인 복귀 후 전송");
            // Once online the message is delivered and the saved queue becomes an empty array.
            Assert.Equal("[]", QueueJson);
            Assert.DoesNotContain("오프라인", Right(f));
            Assert.DoesNotContain("대기", Right(f));
        }
        finally { Ui.Quit(f); l?.Stop(); }
    }

    [Fact]
    public void QueueHoldsWhatCannotBeSentAndCloseDropsIt()
    {
        var f = Ui.Open();
        TcpListener? l = null;
        try
        {
            var t = Ui.Tabs(f)[0];
            // A browser pane is added; it has no PTY, so a message for it cannot be delivered even
            // online.
            Ui.Menu(f, "보기", "레이아웃 편집").PerformClick();
            Ui.Get<Panel>(f, "_editBar").Controls[0].Controls.OfType<Button>().First(b => b.Text == "＋ 브라우저").PerformClick();
            var w = Ui.Tabs(f).Last();
            Ui.Wait(() => Right(f).Contains("오프라인"), what: "오프라인");
            l = GoOnline(f);
            Ui.Wait(() => !Right(f).Contains("오프라인"), what: "온라인");
            // 온라인: 세션(PTY)이 없는 브라우저 칸 몫은 남고, 준비된 세션 몫은 바로 간다
            Queue(f, "for web");
            Ui.Menu(f, "편집", "나중에 보내기").PerformClick();
            Queue(f, "right now", 0);
            Ui.Menu(f, "편집", "나중에 보내기").PerformClick();
            Ui.Wait(() => Ui.Pane(t).Contains("you asked \"right now\""), what: "바로 전송");
            Assert.Contains("for web", QueueJson);
            Assert.DoesNotContain("right now", QueueJson);
            Assert.Contains("대기 1", Right(f));
            // 그 칸을 닫으면 그 몫도 버린다
            Assert.Same(w, Ui.Cur(f));
            Ui.AnswerBox(DialogResult.Yes);
            Ui.Menu(f, "파일", "탭 닫기").PerformClick();
            Assert.Single(Ui.Tabs(f));
            Assert.Equal("[]", QueueJson);
            Assert.DoesNotContain("대기", Right(f));
        }
        finally { Ui.Quit(f); l?.Stop(); }
    }
}
