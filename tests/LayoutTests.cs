/*
 * Tests drive a MainForm through the Ui helper, which reads and sets private fields by name and
 * calls private methods by reflection. They cover grid view and layout editing: zoom, presets,
 * splitter and band drags, the edit overlay, window-menu navigation, remembered window bounds, F11
 * full screen and state that comes back after a restart. They also check the pure tile rules for
 * placing, resizing, snapping and pushing. Every test opens a form and quits it in finally, and
 * restart checks reopen it with keepState. Lay and Place set tile geometry directly, and P turns
 * each tile into a "col,row,colspan,rowspan" string for exact comparison.
 */
using System.Text.Json;

namespace memo_gallebex3.Tests;

/// <summary>24·30·31·36: 격자와 배치 편집, 창 메뉴·창 위치, 전체 화면, 다시 시작; 타일 배치 규칙.</summary>
public class LayoutTests
{
    [Fact]
    public void GridViewEditZoomPresetSplitterAndDrags()
    {
        var f = Ui.Open();
        try
        {
            // Cursor.Position is later set from content-panel coordinates converted to screen
            // points, so the form is pinned at the origin.
            f.Location = Point.Empty;   // 마우스가 화면 밖으로 잘리지 않게
            var a = Ui.Tabs(f)[0];
            var b = Web(f, "웹");
            // 탭 줄의 격자 단추 → 둘이 나란히
            Strip(f, TabStrip.Part.Grid);
            Assert.True(Ui.Get<bool>(f, "_layoutActive"));
            // The grid here is 8 columns by 4 rows, so two tabs split it evenly: a gets columns
            // 0–3 and b gets columns 4–7, both at full height.
            Assert.Equal(("0,0,4,4", "4,0,4,4"), (P(a), P(b)));
            // 칸을 누르고 Alt+Z(페이지가 보내는 nav) → 확대, 앱의 Alt+Z → 복귀
            a.View!.ClickPage();
            Ui.Wait(() => Ui.Get<TabInfo?>(f, "_focused") == a, what: "칸 포커스");
            // Nav posts the message through the first tab's page, as the terminal page would, and
            // then pumps messages so the app handles it.
            Nav(f, new { k = "nav", a = "zoom" });
            Ui.Wait(() => Ui.Get<TabInfo?>(f, "_zoom") == a, what: "확대");
            Assert.False(b.View!.Visible);
            // Ui.Key returns true when the form handled the key, and a second Alt+Z while zoomed
            // clears _zoom.
            Assert.True(Ui.Key(f, Keys.Alt | Keys.Z));
            Assert.Null(Ui.Get<TabInfo?>(f, "_zoom"));
            // Alt+→ → 오른쪽 칸, Ctrl+Shift+L → 메인 + 오른쪽 스택
            Nav(f, new { k = "nav", a = "dir", d = "right" });
            Ui.Wait(() => Ui.Cur(f) == b, what: "옆 칸");
            Nav(f, new { k = "nav", a = "preset" });
            Ui.Wait(() => Ui.Status(f) == "레이아웃: 메인 + 오른쪽 스택", what: "프리셋");
            // The preset makes the current tab, b, the main pane with 5 of the 8 columns, and
            // stacks a in the remaining 3.
            Assert.Equal(("0,0,5,4", "5,0,3,4"), (P(b), P(a)));
            // 경계 슬라이더를 한 칸 오른쪽으로
            var content = Ui.Get<Panel>(f, "_content");
            // cw and ch are the pixel width of one grid column and the pixel height of one grid
            // row, used to turn target cells into pointer positions.
            float cw = content.ClientSize.Width / 8f, ch = content.ClientSize.Height / 4f;
            // Only one splitter exists because the two tiles share a single vertical boundary, at
            // column 5.
            var bar = Assert.Single(Ui.Get<List<FlatBar>>(f, "_splitters"));   // b의 오른쪽 경계
            Mouse(bar, "Down", new Point(3, 20));
            // Dropping at 6 columns' worth of x moves the boundary from 5 to 6, so b becomes 6
            // wide and a becomes 6,0,2,4.
            Cursor.Position = content.PointToScreen(new Point((int)(6 * cw), 40));
            // Move and Up receive the same screen point, converted to the bar's client
            // coordinates.
            Mouse(bar, "Move", bar.PointToClient(Cursor.Position));
            Mouse(bar, "Up", bar.PointToClient(Cursor.Position));
            Assert.Equal(("0,0,6,4", "6,0,2,4"), (P(b), P(a)));
            // 세션 바를 끌어 다른 칸에 놓으면 자리 바꿈
            Mouse(b.Band!, "Down", new Point(20, 5));
            Cursor.Position = content.PointToScreen(new Point((int)(7 * cw), 100));
            Mouse(b.Band!, "Up", new Point(20, 5));
            Assert.Equal(("6,0,2,4", "0,0,6,4"), (P(b), P(a)));
            // Panes[1] is b, the second tab, and its saved Col of 6 shows that the swap reached
            // layout.json.
            Assert.Equal(6, JsonSerializer.Deserialize<LayoutDto>(File.ReadAllText(LayoutFile))!.Panes[1].Col);   // 자리 바꿈도 저장
            // 보기 > 레이아웃 편집: 편집 바의 열 + , 덮개에서 a의 아래 가장자리를 두 줄 위로
            Ui.Menu(f, "보기", "레이아웃 편집").PerformClick();
            Assert.True(Ui.Get<Panel>(f, "_editBar").Visible);
            // The "+" button adds a column, so the count shown in _colVal goes from 8 to 9.
            Buttons(Ui.Get<Panel>(f, "_editBar")).First(x => x.Text == "+").PerformClick();
            Assert.Equal("9", Ui.Get<Label>(f, "_colVal").Text);
            var ov = Ui.Get<FlatBar>(f, "_gridOv");
            // Row height is read again now that the edit bar is showing.
            ch = content.ClientSize.Height / 4f;
            var cell = (Rectangle)Ui.Call(f, "CellRect", a.Col, a.Row, a.ColSpan, a.RowSpan)!;
            // The grab point is at the middle of a's tile, 3 px above its bottom edge, on the
            // overlay's surface.
            var p = new Point(cell.X + cell.Width / 2, cell.Bottom - 3);
            Cursor.Position = ov.PointToScreen(p);
            Mouse(ov, "Down", p);
            // Dragging up by two row heights shrinks a's row span from 4 to 2, while its columns
            // 0–5 from the splitter drag stay as they are.
            Cursor.Position = ov.PointToScreen(new Point(p.X, p.Y - (int)(2 * ch)));
            Mouse(ov, "Move", p);
            Mouse(ov, "Up", p);
            Assert.Equal("0,0,6,2", P(a));
            var saved = JsonSerializer.Deserialize<LayoutDto>(File.ReadAllText(LayoutFile))!;
            // The saved column count of 9 and pane 0's geometry show that both edit-mode changes
            // were persisted.
            Assert.Equal((9, "0,0,6,2"), (saved.Cols, string.Join(",", new[] { saved.Panes[0].Col, saved.Panes[0].Row, saved.Panes[0].ColSpan, saved.Panes[0].RowSpan })));
        }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void WindowMenuNavigatesAndWindowPlaceComesBack()
    {
        var f = Ui.Open();
        try
        {
            var a = Ui.Tabs(f)[0];
            var b = Web(f, "둘");
            var c = Web(f, "셋");
            Ui.Menu(f, "창", "다음 세션").PerformClick();
            // c was created last and is current, so "next" wraps from the end back to a, and
            // "previous" wraps from a back to c.
            Assert.Same(a, Ui.Cur(f));   // 끝에서 처음으로
            Ui.Menu(f, "창", "이전 세션").PerformClick();
            Assert.Same(c, Ui.Cur(f));
            // This item returns to the tab that was current before the last switch, which goes
            // from c back to a.
            Ui.Menu(f, "창", "직전 세션").PerformClick();
            Assert.Same(a, Ui.Cur(f));
            // Ctrl+2 selects the second tab, b. Ctrl+9 with only three tabs changes nothing, and
            // Ctrl+0 lands on a.
            Assert.True(Ui.Key(f, Keys.Control | Keys.D2));
            Assert.Same(b, Ui.Cur(f));
            Ui.Key(f, Keys.Control | Keys.D9);   // 없는 번호는 그대로
            Assert.Same(b, Ui.Cur(f));
            Ui.Key(f, Keys.Control | Keys.D0);
            Assert.Same(a, Ui.Cur(f));
            // Ctrl+Shift+Tab steps back from a and wraps to the last tab, c.
            Ui.Key(f, Keys.Control | Keys.Shift | Keys.Tab);
            Assert.Same(c, Ui.Cur(f));
            // 창 > 현재 창 위치·크기 기억 / 기억한 위치·크기로
            f.Bounds = new Rectangle(40, 30, 1000, 700);
            Ui.Menu(f, "창", "현재 창 위치").PerformClick();
            Assert.Equal("창 위치·크기 기억함", Ui.Status(f));
            f.Bounds = new Rectangle(5, 5, 700, 500);
            Ui.Menu(f, "창", "기억한 위치").PerformClick();
            // After the bounds are changed, the menu restores exactly the rectangle remembered
            // earlier.
            Assert.Equal(new Rectangle(40, 30, 1000, 700), f.Bounds);
        }
        finally { Ui.Quit(f); }
        // 새 창도 기억한 자리에
        f = Ui.Open(keepState: true);
        try { Assert.Equal(new Point(40, 30), f.Location); }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void F11GoesFullScreenAndBack()
    {
        var f = Ui.Open();
        try
        {
            // 메시지 루프처럼 키를 보인다 (Xvfb엔 창 관리자가 없어 최대화는 읽히지 않는다)
            var m = Message.Create(f.Handle, 0x100, (IntPtr)(int)Keys.F11, IntPtr.Zero);
            Assert.True(f.PreProcessMessage(ref m));
            Assert.Equal((FormBorderStyle.None, true), (f.FormBorderStyle, Ui.Get<bool>(f, "_full")));
            // The same key a second time toggles back to a sizable border, the Normal state and
            // _full false.
            Assert.True(f.PreProcessMessage(ref m));
            Assert.Equal((FormBorderStyle.Sizable, FormWindowState.Normal, false), (f.FormBorderStyle, f.WindowState, Ui.Get<bool>(f, "_full")));
        }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void EverythingSavedComesBackAfterRestart()
    {
        var f = Ui.Open();
        try
        {
            Web(f, "문서");
            // Grid view has not been entered yet, and both tabs are still written as panes.
            Ui.Call(f, "SaveLayout");   // 탭 보기: 아직 배치 안 된 탭도 저장된다
            Assert.Equal(2, JsonSerializer.Deserialize<LayoutDto>(File.ReadAllText(LayoutFile))!.Panes.Count);
            Ui.Call(f, "EnterGridView");
            // The grid is enlarged to 10×5, and the reopened form must report these same counts.
            Ui.Call(f, "SetGrid", 10, 5);
            // A right click on tab index 1 pins it, so after the restart the second tab reports
            // Pinned true.
            Strip(f, TabStrip.Part.Tab, MouseButtons.Right, 1);   // 오른쪽 클릭 = 고정
            Ui.Menu(f, "서식", "글꼴 크게").PerformClick();
            Ui.Menu(f, "서식", "앱 디자인", "콘솔").PerformClick();
            // Changing the app design asks whether to restart sessions, and answering No keeps
            // them running.
            Ui.AnswerBox(DialogResult.No);   // 세션 다시 시작? 아니요
            Ui.Menu(f, "서식", "터미널 스킨", "어둡게").PerformClick();
            // The queue dialog is answered only once the app reports it is offline, and the typed
            // message is then stored.
            Ui.Wait(() => !Ui.Get<bool>(f, "_online"), what: "오프라인");
            Ui.Answer<QueueDialog>(d => { Ui.Get<TextBox>(d, "_msg").Text = "나중에"; d.DialogResult = DialogResult.OK; });
            Ui.Menu(f, "편집", "나중에 보내기").PerformClick();
            Assert.False(Ui.Pending);
        }
        finally { Ui.Quit(f); }
        f = Ui.Open(keepState: true);
        try
        {
            var t = Ui.Tabs(f);
            // After the restart, tab order, names, pinning and grid size all come from saved
            // state.
            Assert.Equal(new[] { Me, "문서" }, t.Select(x => x.Name));
            Assert.Equal(new[] { false, true }, t.Select(x => x.Pinned));
            Assert.Equal((10, 5), (Ui.Get<int>(f, "_gridCols"), Ui.Get<int>(f, "_gridRows")));
            // The tile positions saved when grid view was entered come back unchanged, even though
            // the grid is now 10×5.
            Assert.Equal(("0,0,4,4", "4,0,4,4"), (P(t[0]), P(t[1])));
            Assert.True(Ui.Menu(f, "서식", "앱 디자인", "콘솔").Checked);
            Assert.Equal(Color.FromArgb(24, 26, 31), f.BackColor);   // 어두운 디자인
            Assert.True(Ui.Menu(f, "서식", "터미널 스킨", "어둡게").Checked);
            // The first tab's page URL carries the skin and the font size as query values, so the
            // page opens with the chosen look.
            Assert.Contains("skin=dark&fs=13", t[0].View!.CoreWebView2.Source);   // 페이지도 그 글꼴·스킨으로
            Assert.Contains("대기 1", Ui.Get<Label>(f, "_rightLbl").Text);
            // The message queued before the restart is reloaded, and the right label counts it as
            // waiting.
            Assert.Equal("나중에", Assert.Single(Ui.Get<List<QueuedMsg>>(f, "_queue")).Text);
        }
        finally { Ui.Quit(f); }
    }

    // ---------- 규칙 ----------

    [Fact]
    public void PlaceNewAutoTileAndPresets()
    {
        var f = Ui.Open();
        try
        {
            var t = Ui.Tabs(f);
            while (t.Count < 5) Web(f, "w" + t.Count);
            // 처음 것은 격자를 채운다, 다음은 가장 큰 칸을 옆으로 가른다
            Lay(f, 8, 4, "", "", "", "", "");
            Place(f, t[0]);
            Assert.Equal("0,0,8,4", P(t[0]));
            // The second tile splits the largest tile side by side, so 8 columns become 4 and 4.
            Place(f, t[1]);
            Assert.Equal(("0,0,4,4", "4,0,4,4"), (P(t[0]), P(t[1])));
            // 한 열짜리는 위아래로
            Lay(f, 1, 4, "0,0,1,4", "", "", "", "");
            Place(f, t[1]);
            Assert.Equal(("0,0,1,2", "0,2,1,2"), (P(t[0]), P(t[1])));
            // 비운 자리가 큰 칸의 절반 이상이면 그 자리를 통째로, 모자라면 가른다
            Lay(f, 8, 4, "0,0,4,4", "4,0,4,2", "", "", "");
            Place(f, t[2]);
            Assert.Equal("4,2,4,2", P(t[2]));
            // The free area 6,2,2,2 covers 4 cells, less than half of the largest tile's 24. The
            // 6×4 tile therefore splits into 3 and 3, and t[2] takes the right half.
            Lay(f, 8, 4, "0,0,6,4", "6,0,2,2", "", "", "");
            Place(f, t[2]);
            Assert.Equal(("0,0,3,4", "3,0,3,4", "6,0,2,2"), (P(t[0]), P(t[2]), P(t[1])));
            // 1×1로 가득 찬 격자는 한 줄 늘린다
            Lay(f, 2, 1, "0,0,1,1", "1,0,1,1", "", "", "");
            Place(f, t[2]);
            Assert.Equal((2, "0,1,1,1"), (Ui.Get<int>(f, "_gridRows"), P(t[2])));
            // 5개 균등 타일: 격자가 모자라면 늘리고 3+2, 짧은 줄은 넓게
            Lay(f, 2, 2, "", "", "", "", "");
            Ui.Call(f, "AutoTile");
            Assert.Equal((3, 2), (Ui.Get<int>(f, "_gridCols"), Ui.Get<int>(f, "_gridRows")));
            Assert.Equal(new[] { "0,0,1,1", "1,0,1,1", "2,0,1,1", "0,1,2,1", "2,1,1,1" }, t.Select(P));
            // 메인 + 스택 (포커스 칸이 메인)
            Lay(f, 8, 4, "", "", "", "", "");
            // The focused tab t[2] becomes the main pane. With true it takes the left 5 columns
            // and the others stack in 1-row slices of the right 3 columns. With false it takes the
            // top 8×2 and the others share row 2, 2 columns each.
            Ui.Set(f, "_focused", t[2]);
            Ui.Call(f, "MainStack", true);
            Assert.Equal(new[] { "5,0,3,1", "5,1,3,1", "0,0,5,4", "5,2,3,1", "5,3,3,1" }, t.Select(P));
            Ui.Call(f, "MainStack", false);
            Assert.Equal(new[] { "0,2,2,2", "2,2,2,2", "0,0,8,2", "4,2,2,2", "6,2,2,2" }, t.Select(P));
        }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void EdgeResizesAndSnapCell()
    {
        var f = Ui.Open();
        try
        {
            var t = Ui.Tabs(f);
            Web(f, "w");
            Web(f, "x");
            // 오른쪽: 키우면 이웃이 한 칸까지 줄고, 줄이면 이웃이 넓어진다; 이웃이 없으면 앞의 타일까지
            Lay(f, 8, 4, "0,0,2,2", "2,0,3,2", "");
            // t[1] ends at column 5 and keeps at least one column, so it starts at 4 and t[0]'s
            // right edge stops at 4 instead of 7.
            Ui.Call(f, "ResizeRightEdge", t[0], 7);
            Assert.Equal(("0,0,4,2", "4,0,1,2"), (P(t[0]), P(t[1])));
            // Shrinking t[0] to 1 column lets t[1] grow leftward to column 1 while keeping its
            // right end at 5, for a width of 4.
            Ui.Call(f, "ResizeRightEdge", t[0], 1);
            Assert.Equal(("0,0,1,2", "1,0,4,2"), (P(t[0]), P(t[1])));
            Lay(f, 8, 4, "0,0,2,2", "5,1,3,2", "");
            // t[1] does not share t[0]'s edge, but it overlaps row 1 in front of it, so growth
            // stops at column 5.
            Ui.Call(f, "ResizeRightEdge", t[0], 8);
            Assert.Equal(("0,0,5,2", "5,1,3,2"), (P(t[0]), P(t[1])));
            // 왼쪽
            Lay(f, 8, 4, "0,0,3,2", "3,0,3,2", "");
            // The left neighbour t[0] keeps one column, so t[1]'s left edge stops at 1 and it
            // spans columns 1–5.
            Ui.Call(f, "ResizeLeftEdge", t[1], 0);
            Assert.Equal(("0,0,1,2", "1,0,5,2"), (P(t[0]), P(t[1])));
            // Moving the edge to 4 widens t[0] to 4 columns and leaves t[1] with columns 4–5.
            Ui.Call(f, "ResizeLeftEdge", t[1], 4);
            Assert.Equal(("0,0,4,2", "4,0,2,2"), (P(t[0]), P(t[1])));
            Lay(f, 8, 4, "0,0,2,2", "3,0,3,2", "");   // 빈 열 너머의 타일까지만
            // The edge moves left only as far as t[0]'s right end, column 2, and t[0] itself is
            // unchanged.
            Ui.Call(f, "ResizeLeftEdge", t[1], 0);
            Assert.Equal(("0,0,2,2", "2,0,4,2"), (P(t[0]), P(t[1])));
            // 아래: 두 이웃이 함께 밀리고, 이웃이 없으면 아래 타일까지
            Lay(f, 8, 4, "0,0,4,1", "0,1,2,3", "2,1,2,2");
            // Both tiles below move down together. t[2] ends at row 3 and keeps one row, so t[0]
            // stops at height 2, t[1] becomes rows 2–3 and t[2] becomes row 2.
            Ui.Call(f, "ResizeBottomEdge", t[0], 4);
            Assert.Equal(new[] { "0,0,4,2", "0,2,2,2", "2,2,2,1" }, t.Select(P));
            // Moving the edge back to 1 lets both neighbours grow upward to their original
            // geometry.
            Ui.Call(f, "ResizeBottomEdge", t[0], 1);
            Assert.Equal(new[] { "0,0,4,1", "0,1,2,3", "2,1,2,2" }, t.Select(P));
            // t[1] sits below t[0]'s columns without touching it, so t[0] grows down to row 3,
            // giving a height of 3.
            Lay(f, 8, 4, "0,0,2,1", "1,3,2,1", "4,0,2,2");
            Ui.Call(f, "ResizeBottomEdge", t[0], 4);
            Assert.Equal("0,0,2,3", P(t[0]));
            // 픽셀 사각형 → 칸: 반올림, 최소 한 칸, 격자 안으로
            var sz = Ui.Get<Panel>(f, "_content").ClientSize;
            float cw = sz.Width / 8f, ch = sz.Height / 4f;
            // R turns cell units into a pixel rectangle, truncating each coordinate.
            Rectangle R(float x, float y, float w, float h) => new((int)(x * cw), (int)(y * ch), (int)(w * cw), (int)(h * ch));
            // The rounded values are 1, 1 and 2, and a height of 0.3 rounds to 0, which is raised
            // to the minimum of one row.
            Assert.Equal((1, 1, 2, 1), Ui.Call(f, "SnapCell", R(1.4f, 0.6f, 2.4f, 0.3f)));
            // The rounded values 8,4,3,1 are pulled back inside the 8×4 grid, which gives 5,3,3,1.
            Assert.Equal((5, 3, 3, 1), Ui.Call(f, "SnapCell", R(7.6f, 3.8f, 3.2f, 1.2f)));
            // An oversized rectangle is clamped to the whole grid.
            Assert.Equal((0, 0, 8, 4), Ui.Call(f, "SnapCell", R(-2f, -1f, 30f, 9f)));
        }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void PushOverlapsAndSaveRefusesOverlap()
    {
        var f = Ui.Open();
        try
        {
            var t = Ui.Tabs(f);
            Web(f, "w");
            // 옮긴 타일에 걸린 것은 같은 줄의 가까운 빈자리로
            Lay(f, 8, 4, "1,0,2,2", "2,0,2,2");
            Ui.Call(f, "PushOverlaps", t[0]);
            Assert.Equal("3,0,2,2", P(t[1]));
            // 같은 줄에 자리가 없으면 다른 줄로
            Lay(f, 4, 2, "1,0,2,1", "2,0,2,1");
            Ui.Call(f, "PushOverlaps", t[0]);
            Assert.Equal("2,1,2,1", P(t[1]));
            // 겹친 채로는 저장하지 않는다
            Ui.Call(f, "SaveLayout");
            var before = File.ReadAllText(LayoutFile);
            // The two tiles overlap at cell 2,0, so SaveLayout only reports the problem in the
            // status bar.
            Lay(f, 4, 2, "0,0,3,1", "2,0,2,2");
            Ui.Call(f, "SaveLayout");
            Assert.Equal("타일이 겹쳐 있어 저장 안 함 — 겹침을 풀어주세요", Ui.Status(f));
            Assert.Equal(before, File.ReadAllText(LayoutFile));
        }
        finally { Ui.Quit(f); }
    }

    [Fact]
    public void RestoreLayoutRenamesOldDefaultNames()
    {
        // Every JSON file in LocalDir is deleted, so the form reads only the layout written here.
        Directory.CreateDirectory(Program.LocalDir);
        foreach (var x in Directory.GetFiles(Program.LocalDir, "*.json")) File.Delete(x);
        // The old default name and its numbered form are renamed after the login name, while the
        // other two names stay as written.
        var names = new[] { "메모", "메모-2", "메모-x", "내 메모" };
        File.WriteAllText(LayoutFile, JsonSerializer.Serialize(new LayoutDto
        {
            Cols = 2, Rows = 2,
            Panes = names.Select((n, i) => new PaneDto { Name = n, Agent = "web", Col = i % 2, Row = i / 2 }).ToList(),
        }));
        var f = Ui.Open(keepState: true);
        try
        {
            Assert.Equal(new[] { Me, Me + "-2", "메모-x", "내 메모" }, Ui.Tabs(f).Select(x => x.Name));
        }
        finally { Ui.Quit(f); }
    }

    // ---------- 도우미 ----------

    private static string Me => (string)Ui.Call(typeof(MainForm), "LoginName")!;
    private static string LayoutFile => Path.Combine(Program.LocalDir, "layout.json");
    /// <summary>
    /// P is the geometry format that every comparison in these tests uses.
    /// </summary>
    private static string P(TabInfo t) => $"{t.Col},{t.Row},{t.ColSpan},{t.RowSpan}";

    /// <summary>브라우저 칸 하나 (CLI 없이 가볍게).</summary>
    private static TabInfo Web(MainForm f, string name) => (TabInfo)Ui.Call(f, "NewTab", name, "auto", false, "", "", "web", "", "", -1)!;

    /// <summary>
    /// Placed is cleared so that PlaceNew treats the tab as not yet placed.
    /// </summary>
    private static void Place(MainForm f, TabInfo t) { t.Placed = false; Ui.Call(f, "PlaceNew", t); }

    /// <summary>격자 크기와 탭마다 "열,행,가로,세로" — 빈 글은 배치 안 됨(멀리 치움).</summary>
    private static void Lay(MainForm f, int cols, int rows, params string[] cells)
    {
        // Tabs beyond cells.Length keep their current geometry.
        Ui.Set(f, "_gridCols", cols);
        Ui.Set(f, "_gridRows", rows);
        var t = Ui.Tabs(f);
        for (int i = 0; i < cells.Length; i++)
        {
            var v = cells[i] == "" ? new[] { 99, 99, 1, 1 } : cells[i].Split(',').Select(int.Parse).ToArray();
            (t[i].Col, t[i].Row, t[i].ColSpan, t[i].RowSpan, t[i].Placed) = (v[0], v[1], v[2], v[3], cells[i] != "");
        }
    }

    /// <summary>첫 세션의 터미널 페이지가 앱에 보내는 메시지.</summary>
    private static void Nav(MainForm f, object msg) { Ui.Tabs(f)[0].View!.CoreWebView2.Send(msg); Ui.Pump(50); }

    /// <summary>
    /// Calls the protected OnMouseDown, OnMouseMove or OnMouseUp handler by name, with a
    /// single-click event at p.
    /// </summary>
    private static void Mouse(Control c, string ev, Point p, MouseButtons b = MouseButtons.Left)
        => Ui.Call(c, "OnMouse" + ev, new MouseEventArgs(b, 1, p.X, p.Y, 0));

    /// <summary>탭 줄의 그 자리를 찾아 누르고 뗀다.</summary>
    private static void Strip(MainForm f, TabStrip.Part part, MouseButtons b = MouseButtons.Left, int index = -1)
    {
        // Scans the strip every 2 px for a point whose HitTest gives the wanted part and index,
        // then presses and releases there. It throws if no such point exists.
        var s = Ui.Get<TabStrip>(f, "_tabStrip");
        for (int x = 0; x < s.Width; x += 2)
            for (int y = 0; y < s.Height; y += 2)
                if (s.HitTest(new Point(x, y)) == (part, index))
                {
                    Mouse(s, "Down", new Point(x, y), b);
                    Mouse(s, "Up", new Point(x, y), b);
                    return;
                }
        throw new Exception(part + " 없음");
    }

    /// <summary>
    /// Collects Button controls depth-first through nested containers.
    /// </summary>
    private static IEnumerable<Button> Buttons(Control c)
        => c.Controls.Cast<Control>().SelectMany(x => x is Button bt ? new[] { bt } : Buttons(x));
}
