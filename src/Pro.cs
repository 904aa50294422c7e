using System.Drawing.Drawing2D;

namespace memo_gallebex3
{
    /// <summary>Pro 잠금 + 업그레이드 유도.</summary>
    internal static class Pro
    {
        public const int FreeSessions = 2;
        public const int FreeCoversPerDay = 30;   // 하루 30번까지는 무료

        /// <summary>메뉴·버튼 라벨: Pro가 아니면 잠금 표시.</summary>
        public static string Label(string text) => License.IsPro ? text : text + "   (PRO)";

        /// <summary>Pro가 아니면 설명창 + Pro키 입력 창을 연다. true면 통과.</summary>
        public static bool Gate(System.Windows.Forms.IWin32Window owner, string feature, string why, int dpi = 96)
        {
            if (License.IsPro) return true;
            using (var dlg = new ProDialog(feature, why, dpi))
            {
                if (dlg.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK) return false;
            }
            using (var keyDlg = new LicenseDialog(dpi)) keyDlg.ShowDialog(owner);
            return License.IsPro;
        }

        /// <summary>"왜 Pro인지" 한 장에 나열되는 기능.</summary>
        public static readonly string[] Perks =
        {
            "세션 무제한 — 여러 AI를 한 화면에서 동시에",
            "자동 가리기 무제한 — 무료는 하루 " + FreeCoversPerDay + "번까지",
            "워크스페이스 — 배치를 이름 붙여 저장하고 한 번에 복원",
            "세션별 작업 폴더 · 권한 모드 지정",
            "로컬 웹 미리보기 패널 (localhost를 세션 옆에)",
        };
    }

    internal sealed class ProDialog : Form
    {
        private static readonly Color Accent = Color.FromArgb(37, 99, 235);
        private readonly float _sc;
        private int Dz(int v) => (int)Math.Round(v * _sc);
        public ProDialog(string feature, string why, int dpi = 96)
        {
            _sc = Math.Max(1f, dpi / 96f);
            Text = "메모 Pro";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Font = new Font("맑은 고딕", 9.5f);
            AutoScaleMode = AutoScaleMode.None;
            int y0 = 180, row = 22;
            int btnY = y0 + Pro.Perks.Length * row + 14;
            ClientSize = new Size(Dz(420), Dz(btnY + 54));
            try { Icon = new Icon(Path.Combine(Program.WorkDir, "memo_gallebex3.ico")); } catch { }

            Controls.Add(new Label
            {
                Text = "PRO", AutoSize = true, Location = new Point(Dz(24), Dz(20)),
                BackColor = Accent, ForeColor = Color.White,
                Font = new Font("맑은 고딕", 8.5f, FontStyle.Bold),
                Padding = new Padding(Dz(7), Dz(3), Dz(7), Dz(3))
            });
            Controls.Add(new Label
            {
                Text = feature, AutoSize = true, Location = new Point(Dz(24), Dz(52)),
                Font = new Font("맑은 고딕", 13f, FontStyle.Bold)
            });
            Controls.Add(new Label
            {
                Text = why, Location = new Point(Dz(24), Dz(84)), AutoSize = true,
                MaximumSize = new Size(Dz(372), 0),
                ForeColor = Color.FromArgb(68, 74, 84)
            });

            Controls.Add(new Label
            {
                Text = "Pro로 열리는 것", AutoSize = true,
                Location = new Point(Dz(24), Dz(y0 - 22)), ForeColor = Color.Gray,
                Font = new Font("맑은 고딕", 8.5f, FontStyle.Bold)
            });
            int y = Dz(y0);
            foreach (string perk in Pro.Perks)
            {
                Controls.Add(new Label
                {
                    Text = "·  " + perk, Location = new Point(Dz(24), y), AutoSize = true,
                    MaximumSize = new Size(Dz(372), 0), ForeColor = Color.FromArgb(51, 56, 64)
                });
                y += Dz(row);
            }

            var buy = new Button
            {
                Text = "키 입력 · 구매하기", Bounds = new Rectangle(Dz(24), Dz(btnY), Dz(196), Dz(36)),
                FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Color.White,
                Font = new Font("맑은 고딕", 10f, FontStyle.Bold), Cursor = Cursors.Hand,
                DialogResult = DialogResult.OK
            };
            buy.FlatAppearance.BorderSize = 0;
            Controls.Add(buy);
            var later = new Button
            {
                Text = "나중에", Bounds = new Rectangle(Dz(230), Dz(btnY), Dz(90), Dz(36)),
                FlatStyle = FlatStyle.System, DialogResult = DialogResult.Cancel
            };
            Controls.Add(later);
            AcceptButton = buy;
            CancelButton = later;
        }

    }
}
