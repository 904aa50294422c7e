/*
 * A modal form where the user enters an email and key to activate, or releases this machine,
 * reading and changing license state only through License. Sizes are scaled by hand from a DPI the
 * caller passes in. Both server actions are awaited on the UI thread with their controls disabled,
 * and the button or link text is restored afterward. ApplyState then redraws the status, button
 * text and device label from License, and a successful activation closes the form with OK.
 */
namespace memo_gallebex3;

internal sealed class LicenseDialog : Form
{
    private const string AppName = "메모";
    private const string BuyUrl = "https://shop.example/memo-web/#pricing";

    private static readonly Color Accent = Color.FromArgb(37, 99, 235);

    private readonly float _sc;   // DPI 배율(96dpi 기준) — 스케일 없는 폼이라 수동 배율
    /// <summary>
    /// For example, at 144 dpi _sc is 1.5, so S(380) gives 570.
    /// </summary>
    private int S(int v) => (int)Math.Round(v * _sc);

    private readonly Label _status;
    private readonly Label _device;
    private readonly TextBox _email;
    private readonly TextBox _key;
    private readonly Button _activate;
    private readonly LinkLabel _deactivate;

    public LicenseDialog(int dpi = 96)
    {
        _sc = dpi / 96f;
        Text = "메모 라이선스";
        FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; BackColor = Color.White;
        // Font는 ClientSize보다 먼저 설정한다(AutoScaleMode=None, 수동 배율).
        Font = new Font("맑은 고딕", 9.75f); AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(S(380), S(320));

        _status = new Label { AutoSize = true, Location = new Point(S(24), S(20)), Font = new Font("맑은 고딕", 11f, FontStyle.Bold) };
        Controls.Add(_status);

        Controls.Add(new Label { Text = "이메일", AutoSize = true, Location = new Point(S(24), S(60)), ForeColor = Color.Gray });
        _email = new TextBox
        {
            Multiline = true, WordWrap = false, // Win11 TextBox 세로 가운데 정렬 픽스
            Bounds = new Rectangle(S(24), S(82), S(332), S(27)),
            PlaceholderText = "you@example.com"
        };
        Controls.Add(_email);

        Controls.Add(new Label { Text = "라이선스 키", AutoSize = true, Location = new Point(S(24), S(122)), ForeColor = Color.Gray });
        // Letters are upper-cased as they are typed, so ActivateAsync receives the key in upper
        // case.
        _key = new TextBox
        {
            Multiline = true, WordWrap = false, // Win11 TextBox 세로 가운데 정렬 픽스
            Bounds = new Rectangle(S(24), S(144), S(332), S(27)),
            PlaceholderText = "XXXX-XXXX-XXXX-XXXX",
            CharacterCasing = CharacterCasing.Upper
        };
        Controls.Add(_key);

        _activate = new Button
        {
            Text = "활성화", Bounds = new Rectangle(S(24), S(188), S(332), S(42)), FlatStyle = FlatStyle.Flat, BackColor = Accent,
            ForeColor = Color.White, Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold), Cursor = Cursors.Hand
        };
        _activate.FlatAppearance.BorderSize = 0;
        _activate.Click += OnActivate;
        Controls.Add(_activate);

        _deactivate = new LinkLabel { Text = "라이선스 해제", AutoSize = true, Location = new Point(S(24), S(246)), LinkColor = Color.Gray };
        _deactivate.LinkClicked += async (_, _) =>
        {
            // 해제 = 서버 호출(최대 8초) — UI 스레드를 막지 않는다.
            string keep = _deactivate.Text;
            _deactivate.Enabled = false;
            _deactivate.Text = "해제 중…";
            bool ok;
            // ok is true only when the server release completed without an exception.
            try { ok = await License.DeactivateAsync(); }
            finally { _deactivate.Enabled = true; _deactivate.Text = keep; }
            // Runs after the finally block, so the link shows its restored text before the state
            // is redrawn.
            ApplyState();
            MessageBox.Show(this, ok ? "라이선스를 해제했습니다. 이 기기 등록이 반납됐어요."
                                     : "라이선스를 해제했습니다. 기기 반납은 온라인 시 자동 처리됩니다.",
                AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
        Controls.Add(_deactivate);

        var buyLink = new LinkLabel { Text = "키 구매하기 →", AutoSize = true, LinkColor = Accent };
        Controls.Add(buyLink);
        // Placed after the control is added so PreferredWidth is measured, which right-aligns the
        // link at the same margin as the left edge.
        buyLink.Location = new Point(ClientSize.Width - S(24) - buyLink.PreferredWidth, S(248));
        buyLink.LinkClicked += (_, _) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(BuyUrl) { UseShellExecute = true }); } catch { } };

        _device = new Label
        {
            AutoSize = true, Location = new Point(S(24), S(284)), ForeColor = Color.Silver,
            Font = new Font("맑은 고딕", 8.5f)
        };
        Controls.Add(_device);

        // Enter in either text box triggers activation.
        AcceptButton = _activate;
        ApplyState();
    }

    private void ApplyState()
    {
        bool pro = License.IsPro;  // 오프라인이어도 캐시된 Pro 판단 + 유예 기간(7일) 내 유지
        _status.Text = pro
            ? (License.ExpiresAt is DateTime exp ? $"✓ 이용 중 — {exp.ToLocalTime():yyyy.M.d}까지" : "✓ 이용 중")
            : "무료 사용 중";
        _status.ForeColor = pro ? Color.FromArgb(26, 127, 55) : Color.FromArgb(153, 85, 0);
        // Fills the email box only when an email is saved, so typed text is kept after a
        // deactivation.
        if (License.Email.Length > 0) _email.Text = License.Email;
        // The release link is shown only while Pro is in effect.
        _deactivate.Visible = pro;
        _activate.Text = pro ? "키 다시 적용" : "활성화";
        // Shows only the first eight characters of the ID.
        _device.Text = "기기 ID " + (License.ThisDeviceId.Length > 8 ? License.ThisDeviceId[..8] : License.ThisDeviceId);
    }

    private async void OnActivate(object? s, EventArgs e)
    {
        // UI 스레드 블로킹 방지: 서버 조회(최대 8초+)는 await로 넘기고 결과를 기다린다.
        string keep = _activate.Text;
        // Disabling these stops a second activation from starting while the first is still
        // awaited.
        _email.Enabled = _key.Enabled = _activate.Enabled = false;
        _activate.Text = "확인 중…";
        bool ok;
        try { ok = await License.ActivateAsync(_email.Text, _key.Text); }
        finally
        {
            _email.Enabled = _key.Enabled = _activate.Enabled = true;
            _activate.Text = keep;
        }
        // Not ok and not offline means the server answered. Known reason codes map to their own
        // messages, and any other or missing reason gets the invalid-key message.
        bool offline = !ok && License.IsOffline;

        // 서버가 알린 거절 사유(LastReason)를 그대로 보여준다.
        string msg = ok ? "활성화됐어요! 🎉"
            : offline ? "지금 오프라인이에요. 키는 저장됐고, 인터넷이 연결되면 자동 적용됩니다."
            : NasBackend.LastReason switch
            {
                "device_limit" => "기기 한도를 초과했어요 (최대 3대). 다른 기기에서 '라이선스 해제'를 한 뒤 다시 시도해 주세요.",
                "expired" => "구독이 만료됐어요. 갱신 후 다시 시도해 주세요.",
                "inactive" => "비활성 상태인 라이선스예요. 문의해 주세요.",
                _ => "키가 올바르지 않습니다. 이메일과 키를 다시 확인해 주세요."
            };
        MessageBox.Show(this, msg, AppName, MessageBoxButtons.OK,
            (ok || offline) ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        ApplyState();
        // The form stays open after a failure so the user can correct the input.
        if (ok) { DialogResult = DialogResult.OK; Close(); }
    }
}
