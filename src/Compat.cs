/*
 * Adds, as extension members, what older runtimes lack, so the rest of the code can call them as
 * if built in: a millisecond tick count, a placeholder label for text boxes and a DPI value for
 * controls.
 */
using System.Runtime.CompilerServices;

namespace memo_gallebex3;

// net48 · Mono에 없는 최신 API를 채운다.
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class Compat
{
    /// <summary>
    /// The weak table ties each text box to its hint label without keeping the box alive.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBox, Label> _hints = new();

    extension(Environment)
    {
        // Converts Stopwatch ticks to milliseconds: with a frequency of 10,000,000, a timestamp of
        // 50,000,000 gives 5000.
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
    }

    extension(TextBox box)
    {
        /// 빈 칸일 때만 보이는 회색 안내 글자.
        public string PlaceholderText
        {
            get => _hints.TryGetValue(box, out var l) ? l.Text : "";
            set
            {
                // GetValue runs the factory only the first time for a box, so the label and its
                // handlers are added once and later sets only change the text.
                var hint = _hints.GetValue(box, b =>
                {
                    var l = new Label { AutoSize = true, ForeColor = Color.Gray, Location = new Point(1, 2), Cursor = Cursors.IBeam };
                    l.Click += (_, _) => b.Focus();
                    b.TextChanged += (_, _) => l.Visible = b.TextLength == 0;
                    b.Controls.Add(l);
                    return l;
                });
                hint.Text = value;
            }
        }
    }

    extension(Control c)
    {
        /// Mono WinForms에는 DeviceDpi가 없다 — 화면 DPI로 대신한다.
        public int DeviceDpi { get { using var g = Graphics.FromHwnd(IntPtr.Zero); return (int)g.DpiX; } }
    }
}
