using System.Diagnostics;
using System.Runtime.InteropServices;

namespace memo_gallebex3
{
    internal static class Program
    {
        private static Mutex? _singleton;
        public static EventWaitHandle ShowEvent = null!;
        public static string? StartWorkspace;
        public static readonly string GallebexExe =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                         ".local", "bin", "gallebex.exe");
        public static readonly string WorkDir = ResolveWorkDir();

        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int cmd);

        /// <summary>exe 옆 폴더를 거슬러 올라가며 루트를 찾는다 (memo_gallebex3.ico = 프로젝트 루트 표식).</summary>
        private static string ResolveWorkDir()
        {
            for (DirectoryInfo? d = new(AppContext.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "memo_gallebex3.ico"))) return d.FullName;
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);  // 마지막 수단: 홈
        }

        public static string LocalDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "memo_gallebex3");

        public static string SessionBaseDir()
        {
            try { if (Directory.Exists(@"E:\Projects")) return @"E:\Projects\_세션"; }
            catch { }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "메모세션");
        }

        public static string GallebexSettingsPath => Path.Combine(LocalDir, "gallebex-settings.json");

        [STAThread]
        private static void Main(string[] args)
        {
            // PTY 진단: exe --pty-test ["명령" ...] → %TEMP%\memo_gallebex3_pty_test.log
            if (args.Length > 0 && args[0] == "--pty-test")
            {
                PtyTest(args.Length > 1 ? string.Join(' ', args.Skip(1).ToArray()) : "cmd.exe /c ver & echo PTY_OK & dir /b");
                return;
            }

            // --workspace "이름": 시작 시 해당 워크스페이스에 붙는다
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "--workspace") StartWorkspace = args[i + 1];

            _singleton = new Mutex(true, @"Local\memo_gallebex3_singleton_" + Environment.UserName, out bool firstInstance);
            ShowEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\memo_gallebex3_show_" + Environment.UserName);
            if (!firstInstance)
            {
                try { ShowEvent.Set(); } catch { }   // 트레이에 숨어 있으면 그 창을 깨운다
                FocusRunning();
                return;
            }

            try
            {
                Directory.CreateDirectory(LocalDir);
                File.WriteAllText(GallebexSettingsPath, "{\"theme\":\"light-daltonized\"}");  // 테마 선택창 차단
            }
            catch { }

            ApplicationConfiguration.Initialize();
            _ = Task.Run(() => { try { License.Refresh(); } catch { } });   // 유료 구독 확인 (오프라인이면 조용히 무료)
            Application.Run(new MainForm());
            GC.KeepAlive(_singleton);
        }

        private static void FocusRunning()
        {
            try
            {
                var current = Process.GetCurrentProcess();
                foreach (var p in Process.GetProcessesByName(current.ProcessName))
                {
                    if (p.Id != current.Id)
                    {
                        IntPtr h = p.MainWindowHandle;
                        if (h != IntPtr.Zero) { ShowWindow(h, 9); SetForegroundWindow(h); break; }
                    }
                }
            }
            catch { }
        }

        /// <summary>ConPTY 동작 자기진단 — 출력/종료를 로그 파일로 남긴다.</summary>
        private static void PtyTest(string cmd)
        {
            string log = Path.Combine(Path.GetTempPath(), "memo_gallebex3_pty_test.log");
            using var sw = new StreamWriter(log, false, System.Text.Encoding.UTF8) { AutoFlush = true };
            var s = new ConPtySession();
            var done = new ManualResetEventSlim(false);
            long bytes = 0;
            s.Output += (buf, len) => { bytes += len; sw.Write(System.Text.Encoding.UTF8.GetString(buf, 0, len)); };
            s.Exited += () => { sw.Write("\n[EXITED]\n"); done.Set(); };
            sw.WriteLine("[PTY-TEST] " + cmd);
            try { s.Start(cmd, WorkDir, 100, 30); }
            catch (Exception ex) { sw.WriteLine("[START-ERROR] " + ex); return; }
            done.Wait(6000);
            s.Dispose();
            sw.WriteLine($"\n[done bytes={bytes}]");
        }
    }
}
