using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace memo_gallebex3.Tests;

/// <summary>
/// 테스트 도우미: 앱을 띄우고, 메시지를 돌리며 기다리고, 뜨는 모달 창(MessageBox·앱 대화상자·파일 대화상자)에 답한다.
/// 테스트는 README의 테스트 명령이 만든 임시 HOME에서 돈다.
/// </summary>
internal static class Ui
{
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    private static readonly List<(Func<Form, bool> Match, Action<Form> Act)> _answers = new();
    private static readonly HashSet<Form> _seen = new();
    [ThreadStatic] private static System.Windows.Forms.Timer? _timer;

    /// <summary>저장된 것을 지우고(keepState면 그대로) 메인 창을 띄워, 세션이 있으면 첫 세션이 준비될 때까지 기다린다.</summary>
    public static MainForm Open(bool keepState = false)
    {
        if (!keepState && Directory.Exists(Program.LocalDir))
            foreach (var f in Directory.GetFiles(Program.LocalDir, "*.json").Concat(Directory.GetFiles(Program.LocalDir, "*.txt")))
                File.Delete(f);
        Environment.SetEnvironmentVariable("MEMO_ONLINE_PROBE", "127.0.0.1:9");   // 아무도 듣지 않는 곳 → 오프라인
        EnsureTimer();
        var form = new MainForm { Size = new Size(1000, 700) };
        form.Show();
        Wait(() => Tabs(form).All(t => t.Ready), what: "세션 준비");
        foreach (var t in Tabs(form).Where(t => t.Agent == "gallebex")) Prompt(t);
        return form;
    }

    /// <summary>파일 > 끝내기.</summary>
    public static void Quit(MainForm f)
    {
        if (f.IsDisposed) return;
        Menu(f, "파일", "끝내기").PerformClick();
        Pump(50);
        f.Dispose();
        _answers.Clear();
    }

    public static void Pump(int ms)
    {
        var until = DateTime.Now.AddMilliseconds(ms);
        while (DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(5); }
    }

    public static void Wait(Func<bool> cond, int ms = 10000, string what = "조건")
    {
        var until = DateTime.Now.AddMilliseconds(ms);
        while (!cond())
        {
            if (DateTime.Now > until) throw new TimeoutException(what + " — 시간 초과");
            Application.DoEvents();
            Thread.Sleep(5);
        }
    }

    /// <summary>다음에 뜨는 T 창에 act로 답한다 (모달 루프 안에서 타이머로).</summary>
    public static void Answer<T>(Action<T> act) where T : Form => _answers.Add((f => f is T, f => act((T)f)));

    /// <summary>다음 MessageBox에 r로 답하고, 그 글을 text에 담는다.</summary>
    public static void AnswerBox(DialogResult r, Action<string>? text = null)
        => _answers.Add((f => f.GetType().Name == "MessageBoxForm", f => { text?.Invoke(BoxText(f)); f.DialogResult = r; }));

    /// <summary>다음 공용 대화상자(파일·색)에 act로 답한다.</summary>
    public static void AnswerCommon<T>(Action<T> act) where T : CommonDialog
        => _answers.Add((f => f.GetType().Name == "DialogForm" && Field(f, "owner") is T, f => act((T)Field(f, "owner")!)));

    /// <summary>다음 파일 저장 대화상자에 path를 넣고 저장.</summary>
    public static void AnswerSave(string path) => AnswerCommon<SaveFileDialog>(d =>
    {
        Get<ComboBox>(d, "fileNameComboBox").Text = path;
        Get<Button>(d, "openSaveButton").PerformClick();
    });

    public static bool Pending => _answers.Count > 0;

    private static string BoxText(Form f) => Field(f, "msgbox_text") as string ?? "";

    private static void EnsureTimer()
    {
        if (_timer != null) return;
        _timer = new System.Windows.Forms.Timer { Interval = 50 };
        _timer.Tick += (_, _) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!f.Visible || _seen.Contains(f)) continue;
                int i = _answers.FindIndex(a => a.Match(f));
                if (i < 0) continue;
                var a = _answers[i];
                _answers.RemoveAt(i);
                _seen.Add(f);
                a.Act(f);
            }
        };
        _timer.Start();
    }

    // ---------- 앱 안쪽 읽기 ----------

    public static List<TabInfo> Tabs(MainForm f) => Get<List<TabInfo>>(f, "_tabs");
    public static TabInfo? Cur(MainForm f) => Get<TabInfo?>(f, "_cur");
    public static string Status(MainForm f) => Get<Label>(f, "_stateLbl").Text;
    public static string Pane(TabInfo t) => t.View?.Text ?? "";

    /// <summary>메뉴 항목을 텍스트 앞부분으로 찾는다.</summary>
    public static ToolStripMenuItem Menu(MainForm f, params string[] path)
    {
        ToolStripItemCollection items = f.MainMenuStrip.Items;
        ToolStripMenuItem? it = null;
        foreach (var p in path)
        {
            it = items.OfType<ToolStripMenuItem>().First(m => m.Text.StartsWith(p, StringComparison.Ordinal));
            items = it.DropDownItems;
        }
        return it!;
    }

    /// <summary>CLI 대역이 프롬프트를 낼 때까지 (그 전에 친 글은 줄 편집에 들어가지 않는다).</summary>
    public static TabInfo Prompt(TabInfo t)
    {
        Wait(() => t.Ready && Pane(t).Contains("\n> "), what: "CLI 프롬프트");
        return t;
    }

    /// <summary>단축키: 창이 키를 받았을 때처럼 ProcessCmdKey로 (Mono는 Ctrl 상태를 실제 키보드에서 읽는다).</summary>
    public static bool Key(MainForm f, Keys k)
    {
        var r = (bool)Call(f, "ProcessCmdKey", Message.Create(f.Handle, 0x100, (IntPtr)(int)(k & Keys.KeyCode), IntPtr.Zero), k)!;
        Pump(30);
        return r;
    }

    /// <summary>세션 칸에 사용자처럼 한 줄 입력.</summary>
    public static void Type(TabInfo t, string line)
    {
        t.View!.TypeText(line);
        t.View.PressKey(Keys.Enter);
        Pump(30);
    }

    public static T Get<T>(object o, string name) => (T)Field(o, name)!;

    /// <summary>o가 Type이면 그 정적 필드.</summary>
    public static object? Field(object o, string name)
    {
        for (var ty = o as Type ?? o.GetType(); ty != null; ty = ty.BaseType)
            if (ty.GetField(name, Any) is FieldInfo fi) return fi.GetValue(o is Type ? null : o);
        throw new MissingFieldException(o.GetType().Name, name);
    }

    public static void Set(object o, string name, object? v) => (o as Type ?? o.GetType()).GetField(name, Any)!.SetValue(o is Type ? null : o, v);

    public static object? Call(object o, string name, params object?[] args)
    {
        var ty = o as Type ?? o.GetType();
        var m = ty.GetMethods(Any).First(x => x.Name == name && x.GetParameters().Length == args.Length);
        return m.Invoke(o is Type ? null : o, args);
    }
}
