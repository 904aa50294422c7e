/*
 * Lays out the tool tiles inside the content area in one of three states: every view filling the
 * area, a grid where each tile gets a header band and a view sized from its cell, or a focus state
 * where one tile fills the area. In the grid state, thin bars sit on tile borders, and dragging
 * them changes column and row spans live, then saves on release. In the edit state, the real views
 * are moved off-screen and a single overlay control paints the tiles, grid lines and a snap
 * preview. That overlay tracks a free pixel rectangle while dragging and converts it to grid cells
 * on release. Splitter drags share _splDrag/_splTile/_splVertical, and edit drags share
 * _dragPane/_dragRect/_dragMode/_dragShift between the down, move and up handlers.
 */
using System.Drawing.Drawing2D;

namespace memo_gallebex3;

internal sealed partial class MainForm
{
    /// <summary>
    /// Central layout entry. It picks the edit, focus, grid or plain arrangement from
    /// _layoutActive, _editMode and _zoom, and places bands and views for every tab.
    /// </summary>
    private void RelayoutView()
    {
        Size sz = _content.ClientSize;
        // A zero or negative width skips the whole pass, so controls keep their previous bounds.
        if (sz.Width <= 0) return;

        _emptyHint.Visible = _tabs.Count == 0;
        if (_emptyHint.Visible)
        {
            _emptyHint.ForeColor = _design.Dark ? _design.StatusRight : C(138, 143, 150);
            _emptyHint.BackColor = _design.ContentBg;
            _emptyHint.Location = new Point(Math.Max(8, (sz.Width - _emptyHint.Width) / 2),
                                            Math.Max(8, (sz.Height - _emptyHint.Height) / 2));
            _emptyHint.BringToFront();
        }

        // Splitter bars are disposed and rebuilt on every pass except while one is being dragged,
        // because that bar holds mouse capture and must survive until SplitterUp.
        if (_splDrag == null) ClearSplitters();

        // Edit mode returns here, so the band invalidation at the end of the method is not reached
        // for it.
        if (_layoutActive && _editMode) { RenderEdit(); return; }
        if (_gridOv != null) _gridOv.Visible = false;

        // A zoom target that is no longer in _tabs is ignored, and the normal grid arrangement is
        // used instead.
        if (_layoutActive && _zoom != null && _tabs.Contains(_zoom))
        {
            // 포커스 모드: 선택한 도구창을 화면에 채우고 나머지는 숨김
            Rectangle all = _content.ClientRectangle;
            foreach (var t in _tabs)
            {
                if (t == _zoom)
                {
                    EnsureBand(t);
                    t.Band!.Bounds = new Rectangle(0, 0, all.Width, BandH);
                    t.Band.Visible = true; t.Band.BringToFront();
                    // Math.Max(10, …) keeps the view at least 10 px tall even when the area is
                    // barely taller than the band.
                    PlaceView(t, new Rectangle(0, BandH, all.Width, Math.Max(10, all.Height - BandH)));
                    t.View?.BringToFront();
                }
                else
                {
                    if (t.Band != null) t.Band.Visible = false;
                    if (t.Bar != null) t.Bar.Visible = false;
                    if (t.View != null) t.View.Visible = false;
                }
            }
        }
        else if (_layoutActive)
        {
            foreach (var t in _tabs)
            {
                Rectangle cell = CellRect(t.Col, t.Row, t.ColSpan, t.RowSpan);
                EnsureBand(t);
                t.Band!.Bounds = new Rectangle(cell.X, cell.Y, cell.Width, BandH);
                t.Band.Visible = true; t.Band.BringToFront();
                PlaceView(t, new Rectangle(cell.X, cell.Y + BandH, cell.Width, Math.Max(10, cell.Height - BandH)));
            }
            // Bars are built after the bands are placed, and each bar is brought to the front, so
            // they sit above the bands along the borders.
            if (_splDrag == null) BuildSplitters();
        }
        else
        {
            // Without a grid, every view gets the whole area, and only the current tab's bar and
            // view are raised above the rest.
            foreach (var t in _tabs)
            {
                if (t.Band != null) t.Band.Visible = false;
                PlaceView(t, _content.ClientRectangle);
            }
            _cur?.Bar?.BringToFront();
            _cur?.View?.BringToFront();
        }

        foreach (var t in _tabs) t.Band?.Invalidate();
    }

    // ============================ 타일 경계 슬라이더 ============================
    private void ClearSplitters()
    {
        // Each bar is removed and disposed. Exceptions are swallowed so that one failing bar does
        // not stop the list from being emptied.
        foreach (var s in _splitters)
        { try { _content.Controls.Remove(s); s.Dispose(); } catch { } }
        _splitters.Clear();
    }

    /// <summary>
    /// Creates one bar for each right or bottom tile edge that is not on the outer border, so every
    /// inner border gets a bar from the tile on its left or above. Example: width 1000 with 4
    /// columns gives cw = 250; a tile at Col 1 with ColSpan 2 gets a vertical bar at x = 750,
    /// covering 747–753 over the tile's own height.
    /// </summary>
    private void BuildSplitters()
    {
        if (!_layoutActive || _editMode) return;
        float cw = (float)_content.ClientSize.Width / _gridCols;
        float ch = (float)_content.ClientSize.Height / _gridRows;
        foreach (var t in _tabs)
        {
            Rectangle cell = CellRect(t.Col, t.Row, t.ColSpan, t.RowSpan);
            if (t.Col + t.ColSpan < _gridCols)          // 오른쪽에 이웃 있음: 수직 슬라이더
            {
                int x = (int)Math.Round((t.Col + t.ColSpan) * cw);
                AddSplitter(new Rectangle(x - 3, cell.Y, 6, cell.Height), t, true);
            }
            if (t.Row + t.RowSpan < _gridRows)          // 아래 이웃 있음: 수평 슬라이더
            {
                int y = (int)Math.Round((t.Row + t.RowSpan) * ch);
                AddSplitter(new Rectangle(cell.X, y - 3, cell.Width, 6), t, false);
            }
        }
    }

    private void AddSplitter(Rectangle b, TabInfo t, bool vertical)
    {
        // The Tag carries the tile and the orientation, which SplitterDown reads back when a drag
        // starts.
        var s = new FlatBar
        {
            Bounds = b,
            BackColor = _content.BackColor,
            Cursor = vertical ? Cursors.SizeWE : Cursors.SizeNS,
            Tag = new SplitMeta { Tile = t, Vertical = vertical },
        };
        // The hover flag is captured per bar by the lambdas, so each bar tracks its own hover
        // state.
        bool hov = false;
        s.MouseEnter += (_, _) => { hov = true; s.Invalidate(); };
        s.MouseLeave += (_, _) => { hov = false; s.Invalidate(); };
        s.Paint += (_, e) =>
        {
            // The blue line is drawn only while this bar is hovered or being dragged; otherwise
            // the bar just shows the background colour.
            if (!hov && _splDrag != s) return;  // 평소 보이지 않다가 호버/드래그 때만 표시 (보기 좋도록)
            var g = e.Graphics; var cr = s.ClientRectangle;
            using var p = new Pen(C(26, 115, 232), 2f);
            if (vertical) { int cx = cr.Width / 2; g.DrawLine(p, cx, 1, cx, cr.Height - 1); }
            else { int cy = cr.Height / 2; g.DrawLine(p, 1, cy, cr.Width - 1, cy); }
        };
        s.MouseDown += SplitterDown;
        s.MouseMove += SplitterMove;
        s.MouseUp += SplitterUp;
        _content.Controls.Add(s);
        s.BringToFront();
        _splitters.Add(s);
    }

    // t 가 오른쪽으로 변경 가능한 한계 열(내가 차지한 행과 겹치는 타일 중 왼쪽에 있는 것)
    private int RightLimit(TabInfo t)
    {
        // Starts at the grid width and takes the smallest Col among tiles that share rows with t
        // and begin at or beyond its right edge. Example: t at Col 0 with span 2 and a tile in the
        // same rows at Col 3 gives limit 3, so t may span at most 3 columns.
        int lim = _gridCols;
        foreach (var o in _tabs)
            if (!ReferenceEquals(o, t) && RowsOverlap(o, t) && o.Col >= t.Col + t.ColSpan)
                lim = Math.Min(lim, o.Col);
        return lim;
    }

    // t 가 아래로 변경 가능한 한계 행(내가 차지한 열과 겹치는 타일 중 위에 있는 것)
    private int BottomLimit(TabInfo t)
    {
        int lim = _gridRows;
        foreach (var o in _tabs)
            if (!ReferenceEquals(o, t) && ColsOverlap(o, t) && o.Row >= t.Row + t.RowSpan)
                lim = Math.Min(lim, o.Row);
        return lim;
    }

    private void SplitterDown(object? s, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        var bar = (FlatBar)s!;
        var meta = (SplitMeta)bar.Tag!;
        // These fields stay set for the whole drag. They tell SplitterMove and RelayoutDuringSplit
        // which tile and which edge are moving.
        _splDrag = bar; _splTile = meta.Tile; _splVertical = meta.Vertical;
        _splShift = (ModifierKeys & Keys.Shift) == Keys.Shift;   // 드래그 시작 시점 스냅(shift) 상태
        // Capturing the mouse keeps move and up events coming to this bar even after the cursor
        // leaves its 6 px strip.
        bar.Capture = true; bar.Invalidate();
    }

    /// <summary>
    /// The cursor position is read from the screen and mapped into content coordinates, because
    /// e.Location is relative to the bar, which is itself being moved.
    /// </summary>
    private void SplitterMove(object? s, MouseEventArgs e)
    {
        if (_splDrag == null || _splTile == null) return;
        TabInfo t = _splTile;
        // Shift is read again on every move, so switching between the two resize styles takes
        // effect mid-drag.
        _splShift = (ModifierKeys & Keys.Shift) == Keys.Shift;
        Point pt = _content.PointToClient(Cursor.Position);
        // Math.Max(1, …) keeps the cell size non-zero, so the divisions below cannot produce
        // infinity.
        float cw = (float)Math.Max(1, _content.ClientSize.Width) / _gridCols;
        float ch = (float)Math.Max(1, _content.ClientSize.Height) / _gridRows;
        if (_splVertical)
        {
            // 이 타일의 오른쪽 모서리 위치(열 단위)
            int newRight = Math.Clamp((int)Math.Round(pt.X / cw), t.Col + 1, _gridCols);
            if (_splShift)
                t.ColSpan = Math.Clamp(newRight, t.Col + 1, RightLimit(t)) - t.Col;   // Shift: 오른쪽 도구창과 크기 변경
            else
                ResizeRightEdge(t, newRight);                                          // 연쇄 큰창/덮은창
        }
        else
        {
            int newBottom = Math.Clamp((int)Math.Round(pt.Y / ch), t.Row + 1, _gridRows);
            if (_splShift)
                t.RowSpan = Math.Clamp(newBottom, t.Row + 1, BottomLimit(t)) - t.Row;  // Shift: 아래 도구창과 크기 변경
            else
                ResizeBottomEdge(t, newBottom);
        }
        // A light relayout is used instead of RelayoutView, so the captured bar is not disposed
        // mid-drag.
        RelayoutDuringSplit();
    }

    private void SplitterUp(object? s, MouseEventArgs e)
    {
        if (_splDrag == null) return;
        var bar = _splDrag;
        // Drag state is cleared before RelayoutView, since that method only rebuilds splitters
        // when _splDrag is null.
        _splDrag = null; _splTile = null;
        try { bar.Capture = false; } catch { }
        ClampPanes();
        RelayoutView();      // 슬라이더도 새 경계로 다시 배치
        // The layout is saved once per drag, on release, not on every move.
        SaveLayout();
    }

    /// <summary>
    /// Only sets the band and view bounds from the current spans, without creating bands or
    /// rebuilding bars. The dragged bar then follows its tile's new edge, while the other bars stay
    /// at their old positions until release.
    /// </summary>
    private void RelayoutDuringSplit()
    {
        foreach (var t in _tabs)
        {
            Rectangle cell = CellRect(t.Col, t.Row, t.ColSpan, t.RowSpan);
            if (t.Band != null) t.Band.Bounds = new Rectangle(cell.X, cell.Y, cell.Width, BandH);
            if (t.View != null) t.View.Bounds = new Rectangle(cell.X, cell.Y + BandH, cell.Width, Math.Max(10, cell.Height - BandH));
        }
        if (_splDrag != null && _splTile != null)
        {
            Rectangle cell = CellRect(_splTile.Col, _splTile.Row, _splTile.ColSpan, _splTile.RowSpan);
            float cw = (float)Math.Max(1, _content.ClientSize.Width) / _gridCols;
            float ch = (float)Math.Max(1, _content.ClientSize.Height) / _gridRows;
            if (_splVertical)
            {
                int x = (int)Math.Round((_splTile.Col + _splTile.ColSpan) * cw);
                _splDrag.Bounds = new Rectangle(x - 3, cell.Y, 6, cell.Height);
            }
            else
            {
                int y = (int)Math.Round((_splTile.Row + _splTile.RowSpan) * ch);
                _splDrag.Bounds = new Rectangle(cell.X, y - 3, cell.Width, 6);
            }
            _splDrag.BringToFront();
        }
    }

    // ============================= 편집(격자) 모드 =============================
    private void EnsureGridOv()
    {
        // The overlay is created once, on first entry to edit mode, and reused. RelayoutView hides
        // it outside edit mode.
        if (_gridOv != null) return;
        _gridOv = new FlatBar { Visible = false };
        _gridOv.Paint += (s, e) => PaintEdit(e.Graphics);
        _gridOv.MouseDown += EditMouseDown;
        _gridOv.MouseMove += EditMouseMove;
        _gridOv.MouseUp += EditMouseUp;
        _content.Controls.Add(_gridOv);
    }

    /// <summary>
    /// Paints in a fixed order: tile fills, borders, labels and close buttons first, then dashed
    /// grid lines over them, then the snap preview on top.
    /// </summary>
    private void PaintEdit(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.None;
        g.Clear(C(245, 246, 250));
        int W = _content.ClientSize.Width, H = _content.ClientSize.Height;

        foreach (var t in _tabs)
        {
            Color pc = PaneColor(t);
            // The tile being dragged is drawn at its free pixel rectangle, not at its grid cell,
            // so it follows the mouse smoothly.
            Rectangle cell = ReferenceEquals(t, _dragPane) ? _dragRect : CellRect(t.Col, t.Row, t.ColSpan, t.RowSpan);
            using (var br = new SolidBrush(Color.FromArgb(55, pc))) g.FillRectangle(br, cell);
            using (var pen = new Pen(pc, 2f)) g.DrawRectangle(pen, cell.X + 1, cell.Y + 1, cell.Width - 3, cell.Height - 3);
            // The name colour is the pane colour darkened by 55 per channel, with a floor of 0.
            // For example, (100, 200, 40) becomes (45, 145, 0).
            Color tc = C(Math.Max(0, pc.R - 55), Math.Max(0, pc.G - 55), Math.Max(0, pc.B - 55));  // 이름 글자만 진하게
            using (var f = new Font("맑은 고딕", 10f, FontStyle.Bold))
                TextRenderer.DrawText(g, t.Name, f, cell, tc, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            using (var f2 = new Font("맑은 고딕", 8.5f))
                TextRenderer.DrawText(g, $"{t.ColSpan}×{t.RowSpan}", f2, new Rectangle(cell.X, cell.Bottom - 20, cell.Width - 6, 18), C(120, 124, 132), TextFormatFlags.Right | TextFormatFlags.Bottom | TextFormatFlags.NoPrefix);

            // 닫기(X) 원형 버튼 (오른쪽 위)
            Rectangle xr = CloseBtnRect(cell);
            // Anti-aliasing is switched on only for the round button and reset afterwards, so the
            // rectangles and grid lines stay crisp.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var br = new SolidBrush(ReferenceEquals(_hotClose, t) ? C(208, 47, 47) : C(224, 85, 85))) g.FillEllipse(br, xr);
            using (var px = new Pen(Color.White, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            { int m = 8; g.DrawLine(px, xr.X + m, xr.Y + m, xr.Right - m, xr.Bottom - m); g.DrawLine(px, xr.Right - m, xr.Y + m, xr.X + m, xr.Bottom - m); }
            g.SmoothingMode = SmoothingMode.None;
        }

        // 격자
        using (var dot = new Pen(C(150, 170, 220)) { DashStyle = DashStyle.Dash })
        {
            // Integer division places the lines. For example, W = 1000 with 3 columns draws lines
            // at x = 333 and x = 666.
            for (int i = 1; i < _gridCols; i++) { int x = i * W / _gridCols; g.DrawLine(dot, x, 0, x, H); }
            for (int j = 1; j < _gridRows; j++) { int y = j * H / _gridRows; g.DrawLine(dot, 0, y, W, y); }
        }
        // 스냅 미리보기
        if (_snapPrev != Rectangle.Empty)
        {
            using (var br = new SolidBrush(Color.FromArgb(70, 60, 120, 240))) g.FillRectangle(br, _snapPrev);
            using (var pen = new Pen(C(70, 120, 235), 2f)) g.DrawRectangle(pen, _snapPrev);
        }
    }

    /// <summary>
    /// Views are not hidden but moved far off-screen, keeping at least 50×50. The overlay then
    /// covers the whole content area and takes all mouse input.
    /// </summary>
    private void RenderEdit()
    {
        // 편집 중엔 실제 전용창은 화면 밖으로(미니 프리뷰 없이 이동/크기만)
        foreach (var t in _tabs)
        {
            if (t.View != null)
                t.View.Bounds = new Rectangle(-30000, -30000, Math.Max(50, t.View.Width), Math.Max(50, t.View.Height));
            if (t.Band != null) t.Band.Visible = false;
        }
        EnsureGridOv();
        _gridOv!.Bounds = _content.ClientRectangle;
        _gridOv.Visible = true; _gridOv.BringToFront();
        _gridOv.Invalidate();
    }

    /// <summary>
    /// Returns the drag zone used by the edit handlers: 0 move, 1 right edge, 2 bottom edge, 3 left
    /// edge, 4 bottom-right corner. The order of tests matters. The 14 px corner square wins over
    /// the 8 px right strip, the right strip wins over the left strip on very narrow tiles, and the
    /// left strip wins over the bottom strip at the bottom-left corner.
    /// </summary>
    private int ZoneOf(TabInfo t, Point p)
    {
        Rectangle a = CellRect(t.Col, t.Row, t.ColSpan, t.RowSpan);
        int lx = p.X - a.X, ly = p.Y - a.Y;
        if (lx > a.Width - 14 && ly > a.Height - 14) return 4;   // 우하단: 크기
        if (lx > a.Width - 8) return 1;                          // 오른쪽 가장자리: 크기
        if (lx < 8) return 3;                                    // 왼쪽 가장자리: 왼쪽 크기/이동
        if (ly > a.Height - 8) return 2;                         // 아래 가장자리: 크기
        return 0;
    }

    // 닫기(X) 버튼 영역 (타일 우상단)
    private static Rectangle CloseBtnRect(Rectangle cell) => new Rectangle(cell.Right - 32, cell.Y + 6, 24, 24);

    private void EditMouseDown(object? s, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        var t = PaneAt(e.Location);
        if (t == null) return;
        Rectangle cell = CellRect(t.Col, t.Row, t.ColSpan, t.RowSpan);
        // The close button is tested before any drag starts. CloseTab is queued with BeginInvoke
        // so it runs after this mouse event has returned.
        if (CloseBtnRect(cell).Contains(e.Location)) { BeginInvoke(new Action(() => CloseTab(t.Id, true))); return; }
        SetCur(t);
        // The zone found at press time fixes the drag mode for the whole drag, and the free
        // rectangle starts at the tile's current cell.
        _dragPane = t; _dragMode = ZoneOf(t, e.Location); _dragRect = cell;
        _dragLastScr = Cursor.Position;
        _dragShift = (ModifierKeys & Keys.Shift) == Keys.Shift;   // 드래그 시작 시점의 스냅(shift) 상태
    }

    private void EditMouseMove(object? s, MouseEventArgs e)
    {
        if (_dragPane != null)
        {
            Point cur = Cursor.Position;
            int dx = cur.X - _dragLastScr.X, dy = cur.Y - _dragLastScr.Y;
            _dragLastScr = cur;            // 누적 대신 증분(마우스 이동량)만 적용
            Rectangle r = _dragRect;
            switch (_dragMode)
            {
                case 0: r.X += dx; r.Y += dy; break;   // 이동
                // Every resize mode keeps at least 24 px in the changed dimension.
                case 1: r.Width = Math.Max(24, r.Width + dx); break;                     // 오른쪽
                case 2: r.Height = Math.Max(24, r.Height + dy); break;                   // 아래
                case 3:                                                                  // 왼쪽: 좌표·가로 동시
                {
                    int newW = Math.Max(24, r.Width - dx);
                    // The right edge stays fixed while the left edge moves. Example: X = 100,
                    // Width = 200, dx = 30 gives newW = 170 and X = 130. Once the width reaches
                    // 24, X stops moving.
                    r.X += r.Width - newW;
                    r.Width = newW;
                    break;
                }
                case 4: r.Width = Math.Max(24, r.Width + dx); r.Height = Math.Max(24, r.Height + dy); break; // 우하단
            }
            _dragRect = r;
            var cellSnap = SnapCell(r);
            // The preview shows the cell SnapCell would choose for the free rectangle. It is
            // cleared again in EditMouseUp.
            _snapPrev = CellRect(cellSnap.col, cellSnap.row, cellSnap.cs, cellSnap.rs);
            _gridOv?.Invalidate();
            return;
        }
        // 닫기(X) 호버 커서
        if (_gridOv != null)
        {
            var t = PaneAt(e.Location);
            var hit = (t != null && CloseBtnRect(CellRect(t.Col, t.Row, t.ColSpan, t.RowSpan)).Contains(e.Location)) ? t : null;
            // The overlay is repainted only when the hovered close button changes, not on every
            // move.
            if (!ReferenceEquals(hit, _hotClose)) { _hotClose = hit; _gridOv.Invalidate(); }
            if (hit != null) { _gridOv.Cursor = Cursors.Hand; return; }
            int zone = t != null ? ZoneOf(t, e.Location) : -1;
            _gridOv.Cursor = zone switch
            {
                4 => Cursors.SizeNWSE,
                1 or 3 => Cursors.SizeWE,
                2 => Cursors.SizeNS,
                0 => Cursors.SizeAll,
                _ => Cursors.Default,
            };
        }
    }

    /// <summary>
    /// Converts the free pixel rectangle to grid columns and rows according to the drag mode, then
    /// saves.
    /// </summary>
    private void EditMouseUp(object? s, MouseEventArgs e)
    {
        if (_dragPane == null) return;
        var t = _dragPane;
        // Clearing _dragPane first ends the drag for EditMouseMove and makes PaintEdit draw the
        // tile at its cell again.
        _dragPane = null; _snapPrev = Rectangle.Empty;
        float cw = (float)Math.Max(1, _content.ClientSize.Width) / _gridCols;
        float ch = (float)Math.Max(1, _content.ClientSize.Height) / _gridRows;
        Rectangle r = _dragRect;
        bool shift = _dragShift;   // 드래그 시작 시점 스냅 상태

        switch (_dragMode)
        {
            case 0:   // 이동: 크기 유지, 다른 전용창과 겹치면 밀어냄(Shift: 겹쳐두기)
            {
                // A move keeps the spans and rounds the left and top edges to the nearest cell,
                // clamped so the tile stays inside the grid. Example: cw = 250 and r.Left = 380
                // gives round(1.52) = 2.
                int col = Math.Clamp((int)Math.Round(r.Left / cw), 0, _gridCols - t.ColSpan);
                int row = Math.Clamp((int)Math.Round(r.Top / ch), 0, _gridRows - t.RowSpan);
                t.Col = col; t.Row = row;
                if (!shift) PushOverlaps(t);
                break;
            }
            case 1: // 오른쪽
            {
                int newRight = Math.Clamp((int)Math.Round(r.Right / cw), t.Col + 1, _gridCols);
                // With Shift, the span is set directly, even if that overlaps or leaves a gap next
                // to a neighbour. Otherwise the shared edge moves together with the neighbours.
                if (shift) t.ColSpan = newRight - t.Col; else ResizeRightEdge(t, newRight);
                break;
            }
            case 2: // 아래
            {
                int newBottom = Math.Clamp((int)Math.Round(r.Bottom / ch), t.Row + 1, _gridRows);
                if (shift) t.RowSpan = newBottom - t.Row; else ResizeBottomEdge(t, newBottom);
                break;
            }
            case 3: // 왼쪽
            {
                // The new left edge may go at most to one column short of the fixed right edge.
                int newLeft = Math.Clamp((int)Math.Round(r.Left / cw), 0, t.Col + t.ColSpan - 1);
                if (shift) { int right = t.Col + t.ColSpan; t.Col = newLeft; t.ColSpan = right - newLeft; }
                else ResizeLeftEdge(t, newLeft);
                break;
            }
            case 4: // 우하단
            {
                int newRight = Math.Clamp((int)Math.Round(r.Right / cw), t.Col + 1, _gridCols);
                int newBottom = Math.Clamp((int)Math.Round(r.Bottom / ch), t.Row + 1, _gridRows);
                if (shift) { t.ColSpan = newRight - t.Col; t.RowSpan = newBottom - t.Row; }
                else { ResizeRightEdge(t, newRight); ResizeBottomEdge(t, newBottom); }
                break;
            }
        }
        _gridOv?.Invalidate();
        SaveLayout();   // 이동/크기 조정은 실시간으로 저장
    }

    /// <summary>
    /// Spans are rounded first, with at least one cell each, and the position is then clamped so
    /// that span fits. Example: 4 columns with cw = 250 and a rectangle at x = 900, width 300,
    /// gives cs = 1 and col = round(3.6) = 4, which is clamped to 3.
    /// </summary>
    private (int col, int row, int cs, int rs) SnapCell(Rectangle r)
    {
        float cw = (float)Math.Max(1, _content.ClientSize.Width) / _gridCols;
        float ch = (float)Math.Max(1, _content.ClientSize.Height) / _gridRows;
        int cs = Math.Clamp((int)Math.Round(r.Width / cw), 1, _gridCols);
        int rs = Math.Clamp((int)Math.Round(r.Height / ch), 1, _gridRows);
        int col = Math.Clamp((int)Math.Round(r.Left / cw), 0, _gridCols - cs);
        int row = Math.Clamp((int)Math.Round(r.Top / ch), 0, _gridRows - rs);
        return (col, row, cs, rs);
    }

    /// <summary>
    /// Both overlap tests treat spans as half-open ranges, so tiles that only touch at an edge do
    /// not overlap.
    /// </summary>
    private static bool RowsOverlap(TabInfo a, TabInfo b) => a.Row < b.Row + b.RowSpan && b.Row < a.Row + a.RowSpan;
    private static bool ColsOverlap(TabInfo a, TabInfo b) => a.Col < b.Col + b.ColSpan && b.Col < a.Col + a.ColSpan;

    // t 의 오른쪽 경계를 newRight 로 이동(양방향) — 연쇄 크게하기/덮기 허용
    private void ResizeRightEdge(TabInfo t, int newRight)
    {
        // The neighbours are tiles whose left edge lies exactly on t's old right edge and that
        // share at least one row. When growing, d is capped so each neighbour keeps one column, or
        // by RightLimit if there are none. Example: t at Col 0 with Span 2, a neighbour at Col 2
        // with Span 3, and newRight 4 give d = 2, leaving the neighbour at Col 4 with Span 1 and t
        // with Span 4.
        newRight = Math.Clamp(newRight, t.Col + 1, _gridCols);
        int oldRight = t.Col + t.ColSpan;
        if (newRight == oldRight) return;
        var right = _tabs.Where(p => !ReferenceEquals(p, t) && p.Col == oldRight && RowsOverlap(p, t)).ToList();
        if (newRight > oldRight)   // 키우기(판 가득이면 겹침): 오른쪽 도구창이 작아지거나 밀려나 연쇄
        {
            int d = newRight - oldRight;
            d = right.Count > 0 ? Math.Min(d, right.Min(p => p.ColSpan - 1)) : Math.Min(d, RightLimit(t) - oldRight);
            if (d <= 0) return;   // 키울 방향이 하나도 없으면 그대로
            foreach (var q in right) { q.Col += d; q.ColSpan -= d; }
            t.ColSpan += d;
        }
        else                       // 줄이기: 줄어든 만큼 오른쪽 도구창들이 확대
        {
            // When shrinking, t keeps at least one column, and the neighbours extend left by the
            // same amount, so the border stays shared.
            int d = Math.Min(oldRight - newRight, t.ColSpan - 1);
            if (d <= 0) return;
            foreach (var q in right) { q.Col -= d; q.ColSpan += d; }
            t.ColSpan -= d;
        }
    }

    private void ResizeLeftEdge(TabInfo t, int newLeft)
    {
        newLeft = Math.Clamp(newLeft, 0, t.Col + t.ColSpan - 1);
        int oldLeft = t.Col;
        if (newLeft == oldLeft) return;
        // This mirrors ResizeRightEdge. The neighbours are tiles whose right edge equals t's old
        // left edge in shared rows.
        var left = _tabs.Where(p => !ReferenceEquals(p, t) && p.Col + p.ColSpan == oldLeft && RowsOverlap(p, t)).ToList();
        if (newLeft < oldLeft)     // 키우기(판 가득이면 겹침): 왼쪽 도구창이 붙어서 줄어들거나 밀려나 연쇄
        {
            // Each neighbour must keep one column. With no neighbours, growth stops at the right
            // edge of the nearest tile to the left in shared rows, else at column 0. Example:
            // oldLeft 3, newLeft 1 and a neighbour with span 2 give d = min(2, 1) = 1.
            int d = left.Count > 0 ? Math.Min(oldLeft - newLeft, left.Min(p => p.ColSpan - 1))
                : Math.Min(oldLeft - newLeft, oldLeft - _tabs.Where(p => !ReferenceEquals(p, t) && RowsOverlap(p, t) && p.Col + p.ColSpan <= oldLeft)
                                                             .Select(p => p.Col + p.ColSpan).DefaultIfEmpty(0).Max());
            if (d <= 0) return;   // 키울 방향이 하나도 없으면 그대로
            foreach (var q in left) q.ColSpan -= d;
            t.Col -= d; t.ColSpan += d;
        }
        else                       // 줄이기: 줄어든 만큼 왼쪽 도구창들이 확대(작은 쪽 한계까지만)
        {
            int d = Math.Min(newLeft - oldLeft, t.ColSpan - 1);
            if (d <= 0) return;
            foreach (var q in left) q.ColSpan += d;
            t.Col += d; t.ColSpan -= d;
        }
    }

    private void ResizeBottomEdge(TabInfo t, int newBottom)
    {
        // Same rules as ResizeRightEdge, applied to rows. The neighbours start exactly on t's old
        // bottom edge and share a column, and without neighbours, BottomLimit caps the growth.
        newBottom = Math.Clamp(newBottom, t.Row + 1, _gridRows);
        int oldBottom = t.Row + t.RowSpan;
        if (newBottom == oldBottom) return;
        var below = _tabs.Where(p => !ReferenceEquals(p, t) && p.Row == oldBottom && ColsOverlap(p, t)).ToList();
        if (newBottom > oldBottom)  // 키우기(판 가득이면 겹침): 아래 도구창이 작아지거나 밀려나 연쇄
        {
            int d = newBottom - oldBottom;
            d = below.Count > 0 ? Math.Min(d, below.Min(p => p.RowSpan - 1)) : Math.Min(d, BottomLimit(t) - oldBottom);
            if (d <= 0) return;   // 키울 방향이 하나도 없으면 그대로
            foreach (var q in below) { q.Row += d; q.RowSpan -= d; }
            t.RowSpan += d;
        }
        else
        {
            // When shrinking, t keeps at least one row, and the tiles below move up and grow by
            // the same amount.
            int d = Math.Min(oldBottom - newBottom, t.RowSpan - 1);
            if (d <= 0) return;
            foreach (var q in below) { q.Row -= d; q.RowSpan += d; }
            t.RowSpan -= d;
        }
    }
}
