/*
 * Hosts the per-pane chrome and session plumbing of the main form: browser address bars, draggable
 * header bands, permission-mode and model menus, clipboard paste and copy, colour designs, saved
 * UI settings, and a loopback HTTP listener. Data moves in two directions: keystrokes and injected
 * text go to a tab's Pty, and JSON messages go to its web view. Hook events come back from a curl
 * command that WriteGallebexSettings writes into the settings file. The listener must be started
 * before WriteGallebexSettings runs, because a zero _hookPort leaves the hooks out. Results from
 * background tasks reach tab state only through BeginInvoke.
 */
using System.Text;
using System.Text.Json;
using System.Net;
using System.Net.Sockets;
using Microsoft.Web.WebView2.Core;

namespace memo_gallebex3;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Creates the bar at most once per tab and wires it to this tab's CoreWebView2. Navigation
    /// calls are wrapped in try blocks so that a failing web view cannot throw out of a click
    /// handler.
    /// </summary>
    private void EnsureBrowserBar(TabInfo t, CoreWebView2 core)
    {
        if (t.Bar != null) return;
        var bar = new BrowserBar(RealDpi());
        t.Bar = bar;
        _content.Controls.Add(bar);
        bar.Theme(_design.Dark, _design.EditBarBg, _design.Dark ? _design.MenuFg : C(43, 43, 43), _design.EditBtnBg);
        bar.Back.Click += (_, _) => { try { if (core.CanGoBack) core.GoBack(); } catch { } };
        bar.Fwd.Click += (_, _) => { try { if (core.CanGoForward) core.GoForward(); } catch { } };
        bar.Reload.Click += (_, _) => { try { core.Reload(); } catch { } };
        bar.Addr.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            // Marking the key handled and suppressing it stops Enter from reaching the text box.
            e.Handled = e.SuppressKeyPress = true;
            var url = bar.Addr.Text.Trim();
            if (url.Length == 0) return;
            if (!url.Contains("://")) url = "http://" + url;
            t.Custom = url;
            try { core.Navigate(url); } catch { }
            SaveLayout();
        };
        // Both this handler and the NavigationCompleted handler keep the address box, the arrow
        // states and t.Custom in step with the page. The box is not overwritten while it has
        // focus, so text the user is typing survives. Only NavigationCompleted saves the layout.
        core.SourceChanged += (_, _) =>
        {
            try
            {
                if (!bar.Addr.Focused) bar.Addr.Text = core.Source;
                bar.Back.Enabled = core.CanGoBack;
                bar.Fwd.Enabled = core.CanGoForward;
                t.Custom = core.Source;
            }
            catch { }
        };
        core.NavigationCompleted += (_, _) =>
        {
            try
            {
                if (!bar.Addr.Focused) bar.Addr.Text = core.Source;
                bar.Back.Enabled = core.CanGoBack;
                bar.Fwd.Enabled = core.CanGoForward;
                t.Custom = core.Source;
                SaveLayout();
            }
            catch { }
        };
    }

    /// <summary>
    /// Browser tabs with a bar split the area. The bar takes its own height at the top and the view
    /// gets the rest, never less than 10 px: with a 600 px area and a 32 px bar, the view is 568 px
    /// high. Any other tab hides its bar and fills the whole area.
    /// </summary>
    private void PlaceView(TabInfo t, Rectangle area)
    {
        if (t.View == null) return;
        if (IsBrowser(t) && t.Bar != null)
        {
            int h = t.Bar.Height;
            t.Bar.Bounds = new Rectangle(area.X, area.Y, area.Width, h);
            t.Bar.Visible = true;
            t.Bar.BringToFront();
            t.View.Bounds = new Rectangle(area.X, area.Y + h, area.Width, Math.Max(10, area.Height - h));
        }
        else
        {
            if (t.Bar != null) t.Bar.Visible = false;
            t.View.Bounds = area;
        }
        t.View.Visible = true;
    }

    /// <summary>
    /// Builds the tab's header strip once and adds it to _content. The Paint handler draws icons at
    /// fixed scaled offsets from the right edge, and the MouseDown hit zones mirror those offsets,
    /// so the two must be changed together.
    /// </summary>
    private void EnsureBand(TabInfo t)
    {
        if (t.Band != null) return;
        var band = new FlatBar { Height = BandH };
        t.Band = band;
        band.Paint += (s, e) =>
        {
            var g = e.Graphics;
            g.Clear(_design.BandBg);
            // A preview with a parent colour takes the parent's palette entry, wrapped by modulo:
            // index 9 with an 8-colour palette picks entry 1.
            Color accent = (t.Agent == "preview" && t.ParentColor >= 0) ? Palette[Math.Abs(t.ParentColor) % Palette.Length] : PaneColor(t);
            using (var b = new SolidBrush(accent))
                g.FillRectangle(b, 0, 0, Sc(3), band.Height);
            using (var pen = new Pen(_design.BandLine))
                g.DrawLine(pen, 0, band.Height - 1, band.Width, band.Height - 1);
            string name = t.Agent switch
            {
                "preview" => "🔗 " + (string.IsNullOrEmpty(t.ParentName) ? t.Name : t.ParentName + " 미리보기"),
                "web" => "🌐 " + t.Name,
                _ => t.Name
            };
            bool showLink = !IsBrowser(t);
            // Space reserved on the right: 76 scaled px when IsBrowser is false (link, pin and
            // close icons), 52 otherwise (pin and close only).
            int rw = Sc(showLink ? 76 : 52);
            int cw = 0;
            // The cover count, when present, sits just left of the reserved icons, and its width
            // cw is taken out of the title rectangle below.
            if (t.CoverCount > 0)
            {
                string cov = "🫥 " + t.CoverCount;
                using (var f = new Font("Segoe UI Emoji", 8.5f))
                {
                    cw = TextRenderer.MeasureText(g, cov, f).Width + Sc(6);
                    TextRenderer.DrawText(g, cov, f, new Rectangle(band.Width - rw - cw, 0, cw, band.Height), _design.Dark ? C(138, 147, 160) : C(150, 155, 165), TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                }
            }
            // The title gets whatever width is left, but at least Sc(10), and is cut with an ellipsis.
            var r = new Rectangle(Sc(12), 0, Math.Max(Sc(10), band.Width - Sc(12) - rw - cw), band.Height);
            using (var f = new Font("맑은 고딕", 9.5f, FontStyle.Bold))
                TextRenderer.DrawText(g, name, f, r, _design.BandText, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            if (showLink)
            {
                using (var f = new Font("Segoe UI Emoji", 9f))
                    TextRenderer.DrawText(g, "🔗", f, new Rectangle(band.Width - Sc(72), 0, Sc(22), band.Height), _design.Dark ? C(107, 115, 126) : C(154, 160, 166), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
            using (var f = new Font("Segoe UI Emoji", 9f))
                TextRenderer.DrawText(g, "📌", f, new Rectangle(band.Width - Sc(48), 0, Sc(22), band.Height), t.Pinned ? C(219, 59, 59) : (_design.Dark ? C(107, 115, 126) : C(184, 188, 196)), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            using (var f = new Font("맑은 고딕", 10.5f))
                TextRenderer.DrawText(g, "✕", f, new Rectangle(band.Width - Sc(26), 0, Sc(22), band.Height), _design.Dark ? C(138, 147, 160) : C(150, 155, 165), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        };
        band.MouseDown += (s, e) =>
        {
            int w = band.Width;
            // A right-click anywhere on the band toggles the pin. The left-click zones below are
            // checked from the right edge inward.
            if (e.Button == MouseButtons.Right) { TogglePin(t.Id); return; }
            if (e.Button != MouseButtons.Left) return;
            // Close and preview are posted with BeginInvoke, so they run after this handler
            // returns and the band is not torn down while its own event is still running.
            if (e.X >= w - Sc(28))
            {
                BeginInvoke(new Action(() => CloseTab(t.Id, true)));
                return;
            }
            if (e.X >= w - Sc(50) && e.X < w - Sc(28)) { TogglePin(t.Id); return; }
            if (!IsBrowser(t) && e.X >= w - Sc(74) && e.X < w - Sc(50))
            {
                BeginInvoke(new Action(() => OpenPreviewFor(t)));
                return;
            }
            // A left-click anywhere else selects the pane and starts a drag. _dragT holds the
            // dragged tab until MouseUp.
            SetCur(t);
            _dragT = t;
            band.Cursor = Cursors.SizeAll;
        };
        band.MouseUp += (s, e) =>
        {
            band.Cursor = Cursors.Default;
            if (_dragT == null) return;
            // The cursor position is converted to _content coordinates, so the drop target is
            // found even when the pointer is over another pane. Dropping back on the same pane
            // changes nothing.
            var pt = _content.PointToClient(Cursor.Position);
            var target = PaneAt(pt);
            if (target != null && !ReferenceEquals(target, _dragT))
            {
                SwapCells(_dragT, target);
                RelayoutView();
                SaveLayout();
            }
            _dragT = null;
        };
        _content.Controls.Add(band);
    }

    /// <summary>
    /// Maps a mode name to its position in a four-step cycle. Unknown names map to 0.
    /// </summary>
    private static int PermIdxOf(string mode) => mode switch
    {
        "accept-edits" => 1,
        "plan" => 2,
        "auto" => 3,
        _ => 0,
    };

    /// <summary>
    /// Sends n Shift+Tab sequences from a background task, 70 ms apart, so the caller is not
    /// blocked. Write errors are ignored, so a closed Pty just stops the presses having any effect.
    /// </summary>
    private void SendShiftTabs(TabInfo t, int n)
    {
        var pty = t.Pty;
        if (pty == null || n <= 0) return;
        t.LastInputTick = Environment.TickCount64;
        _ = Task.Run(async () =>
        {
            for (int i = 0; i < n; i++)
            {
                try { pty.Write(ShiftTab); } catch { }
                await Task.Delay(70);
            }
        });
    }

    /// <summary>
    /// The number of presses is the forward distance around the four-mode cycle. From 3 to 1 it is
    /// ((1-3)%4+4)%4 = 2. PermIndex is updated at once from the local count and is never read back
    /// from the session.
    /// </summary>
    private void SwitchPerm(int target)
    {
        var t = _cur;
        if (t == null || t.Pty == null) return;
        if (t.Agent != "gallebex") { FlashStatus("권한 모드는 Gallebex 세션에서만"); return; }
        int steps = (((target - t.PermIndex) % PermCount) + PermCount) % PermCount;
        SendShiftTabs(t, steps);
        t.PermIndex = target;
        RefreshPermChecks();
    }

    /// <summary>
    /// Advances one mode, wrapping 3 back to 0, with the same local tracking as SwitchPerm.
    /// </summary>
    private void CyclePerm()
    {
        var t = _cur;
        if (t == null || t.Pty == null) return;
        if (t.Agent != "gallebex") { FlashStatus("권한 모드는 Gallebex 세션에서만"); return; }
        SendShiftTabs(t, 1);
        t.PermIndex = (t.PermIndex + 1) % PermCount;
        RefreshPermChecks();
    }

    private void RefreshPermChecks()
    {
        int cur = _cur?.PermIndex ?? 0;
        for (int i = 0; i < _modeItems.Count; i++) _modeItems[i].Checked = (i == cur);
    }

    /// <summary>
    /// An item whose model string is empty is never checked, even when the current model is also
    /// empty.
    /// </summary>
    private void RefreshModelChecks()
    {
        string cur = _cur?.Model ?? "";
        foreach (var (item, m) in _modelItems)
            item.Checked = (m.Length > 0 && m == cur);
    }

    /// <summary>
    /// Reduces the "model" value in the user's .gallebex/settings.json to a short family name by
    /// case-insensitive substring tests, in the order shown. "Gallebex-Sonnet-Latest" gives "sonnet".
    /// A missing file, bad JSON, a non-string value or no match all give "".
    /// </summary>
    private static string ReadDefaultModel()
    {
        try
        {
            var settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gallebex", "settings.json");
            if (!File.Exists(settings)) return "";
            using var doc = JsonDocument.Parse(File.ReadAllText(settings));
            if (doc.RootElement.TryGetProperty("model", out var mm) && mm.ValueKind == JsonValueKind.String)
            {
                string s = (mm.GetString() ?? "").ToLowerInvariant();
                if (s.Contains("opus")) return "opus";
                if (s.Contains("fable")) return "fable";
                if (s.Contains("sonnet")) return "sonnet";
                if (s.Contains("haiku")) return "haiku";
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Writes the text, then sends a carriage return (13) as a separate write 170 ms later from a
    /// background task, rather than appending it to the text.
    /// </summary>
    private void InjectLine(TabInfo? t, string text)
    {
        if (t?.Pty == null) return;
        var pty = t.Pty;
        pty.Write(Encoding.UTF8.GetBytes(text));
        _ = Task.Run(async () =>
        {
            await Task.Delay(170);
            try { pty.Write(new byte[] { 13 }); } catch { }
        });
    }

    /// <summary>
    /// Opens a three-minute window during which PollLoginClipboard watches for a login code. The
    /// current clipboard text is recorded first, so text that was already there is not taken for a
    /// new code.
    /// </summary>
    private void StartGallebexLogin(TabInfo t)
    {
        if (t?.Pty == null) return;
        WatchLoginClipboard(t);
        InjectLine(t, "/login");
        FlashStatus("브라우저에서 로그인 후 '코드 복사'를 누르면 자동 입력돼요");
    }

    /// <summary>t의 로그인 코드 감시를 켠다 — 지금 클립보드에 있는 글은 코드로 치지 않는다.</summary>
    private void WatchLoginClipboard(TabInfo t)
    {
        _loginClipTarget = t;
        _loginClipUntil = DateTime.Now.AddMinutes(3);
        try { _clipSeen = Clipboard.ContainsText() ? Clipboard.GetText().Trim() : ""; } catch { _clipSeen = ""; }
    }

    /// <summary>
    /// Each call ends the watch once the window has expired or the target tab has left _tabs. Any
    /// new, non-empty clipboard text is remembered in _clipSeen, so it is tested against _oauthRe
    /// only once. A match clears the target before injecting, so a code is entered at most once per
    /// login.
    /// </summary>
    private void PollLoginClipboard()
    {
        if (_loginClipTarget == null) return;
        if (DateTime.Now > _loginClipUntil || !_tabs.Contains(_loginClipTarget))
        {
            _loginClipTarget = null;
            return;
        }
        string cur;
        try { cur = Clipboard.ContainsText() ? Clipboard.GetText().Trim() : ""; } catch { return; }
        if (cur.Length == 0 || cur == _clipSeen) return;
        _clipSeen = cur;
        if (!_oauthRe.IsMatch(cur)) return;
        var t = _loginClipTarget;
        _loginClipTarget = null;
        InjectLine(t, cur);
        FlashStatus("로그인 코드 자동 입력됨 — 세션 확인");
    }

    private void PasteToTab(TabInfo? t)
    {
        if (t?.Pty == null) return;
        t.LastInputTick = Environment.TickCount64;
        // Gallebex sessions get only the ESC v byte pair here; the clipboard is not read for them.
        if (t.Agent == "gallebex")
        {
            try { t.Pty.Write(Encoding.UTF8.GetBytes("\x1bv")); } catch { }
            return;
        }
        try
        {
            if (Clipboard.ContainsImage())
            {
                using var img = Clipboard.GetImage();
                if (img != null)
                {
                    // Images are saved as numbered PNGs under WorkDir/.pasted. The quoted path
                    // plus a trailing space is typed into the terminal, so paths with spaces stay
                    // one argument.
                    var dir = Path.Combine(Program.WorkDir, ".pasted");
                    Directory.CreateDirectory(dir);
                    _pasteSeq++;
                    var fn = Path.Combine(dir, $"img_{_pasteSeq}.png");
                    img.Save(fn, System.Drawing.Imaging.ImageFormat.Png);
                    t.Pty.Write(Encoding.UTF8.GetBytes("\"" + fn + "\" "));
                    return;
                }
            }
            // Text is not written to the Pty. It goes to the pane's page as a "pastetext" JSON
            // message.
            if (Clipboard.ContainsText())
                PostTo(t, JsonSerializer.Serialize(new { k = "pastetext", text = Clipboard.GetText() }));
        }
        catch { }
    }

    /// <summary>
    /// This is async void, so the catch is what keeps script or deserialisation errors from
    /// escaping. ExecuteScriptAsync returns its result JSON-encoded, so the string is deserialised
    /// before it is copied. An empty selection leaves the clipboard as it is.
    /// </summary>
    private async void CopySelection()
    {
        var core = _cur?.View?.CoreWebView2;
        if (core == null) return;
        try
        {
            var json = await core.ExecuteScriptAsync("term?term.getSelection():''");
            var txt = JsonSerializer.Deserialize<string>(json);
            if (!string.IsNullOrEmpty(txt)) TrySetClipboard(txt);
        }
        catch { }
    }

    /// <summary>
    /// Tries up to three times, sleeping 40 ms on the calling thread after each failure, because
    /// another process can hold the clipboard. After a third failure it gives up silently.
    /// </summary>
    private static void TrySetClipboard(string s)
    {
        for (int i = 0; i < 3; i++)
        {
            try { Clipboard.SetText(s); break; }
            catch { Thread.Sleep(40); }
        }
    }

    /// <summary>
    /// Clamps the size to 8–28 (30 becomes 28, 5 becomes 8), then broadcasts it to every pane and
    /// saves it.
    /// </summary>
    private void SetFont(int size)
    {
        _fsize = Math.Max(8, Math.Min(28, size));
        PostAll($"{{\"k\":\"font\",\"size\":{_fsize}}}");
        _ui.FontSize = _fsize;
        SaveUi();
    }

    private void ApplyDesignChoice(string id)
    {
        _ui.Design = id;
        SaveUi();
        // An unknown id falls back to the first design, although _ui.Design still keeps the id
        // that was given.
        _design = Designs.FirstOrDefault(d => d.Id == id) ?? Designs[0];
        // Menu items are paired with designs by position, so _designItems must be in the same
        // order as Designs.
        foreach (var (item, d) in _designItems.Zip(Designs))
            item.Checked = d.Id == id;
        ApplyDesign();
        FlashStatus("디자인: " + _design.Name);
    }

    private void ApplyDesign()
    {
        var d = _design;
        BackColor = d.Window;
        _menu.BackColor = d.MenuBg;
        _menu.Renderer = d.Dark ? new DarkMenuRenderer() : new ToolStripProfessionalRenderer();
        SetMenuFg(_menu.Items, d.MenuFg, _menu.Renderer);
        _tabStrip.SetTheme(d.TabBg, d.TabSel, d.TabUnsel, d.TabText, d.TabAccent, d.TabCloseGray, d.TabCloseCircle, d.TabPlusGray);
        _statusBar.BackColor = d.StatusBg;
        _rightLbl.ForeColor = d.StatusRight;
        _content.BackColor = d.ContentBg;
        _editBar.BackColor = d.EditBarBg;
        RecolorEditBar(_editBar.Controls);
        // Reading Handle would force the window handle to be created, so the title bar is only set
        // once it exists.
        if (IsHandleCreated) SetDarkTitle(d.Dark);
        UpdateTitle();
        RelayoutView();
        foreach (var t in _tabs)
        {
            // Bands paint from _design on each paint, so invalidating them is enough. Bars need
            // Theme again, with the same arguments EnsureBrowserBar uses.
            t.Band?.Invalidate();
            t.Bar?.Theme(d.Dark, d.EditBarBg, d.Dark ? d.MenuFg : C(43, 43, 43), d.EditBtnBg);
        }
        Invalidate(true);
    }

    private void SetDarkTitle(bool on)
    {
        int v = on ? 1 : 0;
        // Passes 1 or 0 as a 4-byte int. Failures are ignored.
        try { DwmSetWindowAttribute(Handle, 20, ref v, 4); } catch { }
    }

    /// <summary>
    /// Recurses into drop-down items, so every submenu level gets the same colour and the bar's
    /// renderer (Mono does not hand it on to the drop-downs as Windows does).
    /// </summary>
    private static void SetMenuFg(ToolStripItemCollection items, Color fg, ToolStripRenderer r)
    {
        foreach (ToolStripItem it in items)
        {
            it.ForeColor = fg;
            if (it is ToolStripMenuItem m && m.HasDropDownItems) { m.DropDown.Renderer = r; SetMenuFg(m.DropDownItems, fg, r); }
        }
    }

    /// <summary>
    /// Walks the edit bar recursively. FlowLayoutPanel derives from Panel, so it has to be tested
    /// before the Panel branch. The three buttons listed by text get the menu foreground in dark
    /// designs instead of EditBtnFg.
    /// </summary>
    private void RecolorEditBar(Control.ControlCollection cc)
    {
        foreach (Control c in cc)
        {
            if (c is FlowLayoutPanel flp)
            {
                flp.BackColor = _design.EditBarBg;
                RecolorEditBar(flp.Controls);
            }
            else if (c is Button b)
            {
                b.BackColor = _design.EditBtnBg;
                b.ForeColor = (b.Text == "−" || b.Text == "+" || b.Text == "✓ 편집 완료") ? (_design.Dark ? _design.MenuFg : C(43, 43, 43)) : _design.EditBtnFg;
                b.FlatAppearance.BorderColor = _design.Dark ? C(58, 65, 75) : C(173, 178, 184);
            }
            else if (c is Label lb) lb.ForeColor = _design.Dark ? _design.StatusRight : C(107, 112, 118);
            else if (c is Panel pn)
            {
                pn.BackColor = _design.EditBarBg;
                RecolorEditBar(pn.Controls);
            }
        }
    }

    private string UiFile => Path.Combine(Program.LocalDir, "ui.json");

    /// <summary>
    /// A missing file keeps the current _ui, while unreadable JSON resets it to defaults. An
    /// unknown skin falls back to "light", which lets WriteGallebexSettings call Skins.First without
    /// failing. Only _fsize is clamped; _ui.FontSize keeps the stored value.
    /// </summary>
    private void LoadUi()
    {
        try
        {
            if (File.Exists(UiFile))
                _ui = JsonSerializer.Deserialize<UiSettings>(File.ReadAllText(UiFile)) ?? new UiSettings();
        }
        catch { _ui = new UiSettings(); }
        if (!Skins.Any(s => s.Item1 == _ui.Skin)) _ui.Skin = "light";
        _fsize = Math.Max(8, Math.Min(28, _ui.FontSize));
    }

    private void SaveUi()
    {
        try { File.WriteAllText(UiFile, JsonSerializer.Serialize(_ui)); } catch { }
    }

    /// <summary>
    /// Writes the settings JSON by hand. The theme comes from the selected skin. When the listener
    /// is running, UserPromptSubmit, Stop and Notification each run curl, which posts the hook's
    /// stdin to /busy, /idle or /note on the loopback port. The escaped quotes decode to -H
    /// "Expect:", an empty Expect header, so curl sends the body at once instead of waiting for a
    /// 100 Continue that HandleHook never sends.
    /// </summary>
    private void WriteGallebexSettings()
    {
        var theme = Skins.First(s => s.Item1 == _ui.Skin).Item3;
        string Cmd(string ep) => $"curl -s -m 3 -H \\\"Expect:\\\" --data-binary @- http://127.0.0.1:{_hookPort}/{ep}";
        string One(string ep) => "[{\"hooks\":[{\"type\":\"command\",\"command\":\"" + Cmd(ep) + "\"}]}]";
        string hooks = _hookPort > 0
            ? $",\"hooks\":{{\"UserPromptSubmit\":{One("busy")},\"Stop\":{One("idle")},\"Notification\":{One("note")}}}"
            : "";
        try { File.WriteAllText(Program.GallebexSettingsPath, $"{{\"theme\":\"{theme}\"{hooks}}}"); } catch { }
    }

    /// <summary>
    /// Port 0 lets the OS choose a free port, and the actual port is read back after Start. The
    /// accept loop ends when accepting throws, for example after the listener stops. Each
    /// connection is handled on its own task. If startup fails, _hookPort stays 0 and no hooks are
    /// written.
    /// </summary>
    private void StartHookServer()
    {
        try
        {
            _hookSrv = new TcpListener(IPAddress.Loopback, 0);
            _hookSrv.Start();
            _hookPort = ((IPEndPoint)_hookSrv.LocalEndpoint).Port;
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient c;
                    try { c = await _hookSrv.AcceptTcpClientAsync(); } catch { break; }
                    _ = Task.Run(() => HandleHook(c));
                }
            });
        }
        catch { _hookSrv = null; _hookPort = 0; }
    }

    /// <summary>
    /// A minimal HTTP/1.1 reader: it reads headers up to the blank line, reads a body of
    /// Content-Length bytes, replies 200 with an empty body, then dispatches the event. The
    /// 5-second timeouts keep a stalled client from holding a task for ever.
    /// </summary>
    private void HandleHook(TcpClient c)
    {
        try
        {
            using (c)
            {
                c.ReceiveTimeout = 5000;
                c.SendTimeout = 5000;
                var s = c.GetStream();
                using var head = new MemoryStream();
                int b, nl = 0;
                // Headers are read byte by byte, at most 32 KB. nl counts an alternating \r\n\r\n
                // run, where even counts expect \r and odd counts expect \n. "\r\n\r\n" gives 1,
                // 2, 3, 4 and stops; any other byte resets it to 0.
                while (nl < 4 && head.Length < 32768 && (b = s.ReadByte()) >= 0)
                {
                    head.WriteByte((byte)b);
                    nl = (b == '\r' && nl % 2 == 0) || (b == '\n' && nl % 2 == 1) ? nl + 1 : 0;
                }
                var headers = Encoding.ASCII.GetString(head.ToArray());
                // The second space-separated token of the request line is the path: "POST /busy
                // HTTP/1.1" gives "/busy".
                var path = headers.Split(' ').ElementAtOrDefault(1) ?? "";
                int len = 0;
                foreach (var ln in headers.Split("\r\n"))
                    if (ln.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) int.TryParse(ln.AsSpan(15).Trim(), out len);
                // The body size is clamped to 0–4 MiB. The read loop stops early if the stream
                // ends, leaving the rest as zero bytes.
                byte[] body = new byte[Math.Clamp(len, 0, 4194304)];
                int o = 0;
                while (o < body.Length)
                {
                    int n = s.Read(body, o, body.Length - o);
                    if (n <= 0) break;
                    o += n;
                }
                var resp = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                s.Write(resp, 0, resp.Length);
                OnHookEvent(path, Encoding.UTF8.GetString(body));
            }
        }
        catch { }
    }

    /// <summary>
    /// Events without a session_id are dropped. Paths map by suffix to state 1 (busy), 2 (idle) or
    /// 3 (note). Notes are kept only when the message mentions "permission", in any case.
    /// </summary>
    private void OnHookEvent(string path, string body)
    {
        string sid = "", msg = "";
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            sid = root.TryGetProperty("session_id", out var sv) ? sv.GetString() ?? "" : "";
            msg = root.TryGetProperty("message", out var mg) ? mg.GetString() ?? "" : "";
        }
        catch { }
        if (sid.Length == 0) return;
        int st = path.EndsWith("/busy") ? 1 : path.EndsWith("/idle") ? 2 : path.EndsWith("/note") ? 3 : 0;
        if (st == 0) return;
        if (st == 3 && !msg.Contains("permission", StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            // This runs on a pool task, so the tab lookup and the state change are posted to the
            // UI thread. Session ids are compared case-insensitively, and an id with no open tab
            // is ignored.
            BeginInvoke(new Action(() =>
            {
                var t = _tabs.FirstOrDefault(x => x.SessionId.Equals(sid, StringComparison.OrdinalIgnoreCase));
                if (t == null) return;
                t.HookState = st;
                t.HookTick = Environment.TickCount64;
            }));
        }
        catch { }
    }

    /// <summary>
    /// Produces, for example, {"k":"skin","id":"light","qc":null}. A set question colour is written
    /// as a quoted string instead of null.
    /// </summary>
    private string SkinMsg() => $"{{\"k\":\"skin\",\"id\":\"{_ui.Skin}\",\"qc\":{(_ui.QuestionColor == null ? "null" : "\"" + _ui.QuestionColor + "\"")}}}";
}
