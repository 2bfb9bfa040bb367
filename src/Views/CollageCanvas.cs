using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CyneNia.Core;

namespace CyneNia.Views;

/// <summary>
/// The collage editing surface: draws the chosen layout, numbers cells as they appear, and accepts the direct manipulation
/// of a layout — drag a divider to resize, drag an image to reposition, mouse-wheel to zoom an image.
/// </summary>
public sealed class CollageCanvas : Control
{
    CollageSpec _spec;
    List<Bitmap> _images = [];
    double _scale = 1, _ox, _oy;

    // drag state
    DragKind _drag;
    int _dragRow, _dragCol;  // the divider / cell being dragged
    Point _start;
    double _orig1, _orig2;   // the two flexes a divider drag reallocates between
    double _avail;           // the pixels those two flexes measure across
    double _startOffX, _startOffY, _sw, _sh; // an image pan-drag's origin and its drawn size
    (int r, int c) _hover = (-1, -1);

    /// <summary>
    /// Assigning null is allowed. Every drawing and input path checks _spec for null first.
    /// </summary>
    public CollageSpec? Spec { get => _spec; set { _spec = value!; InvalidateVisual(); } }
    public List<Bitmap> Images { get => _images; set { _images = value ?? []; InvalidateVisual(); } }

    /// <summary>Raised after every gesture that changed the layout or a crop.</summary>
    public event EventHandler? Changed;

    enum DragKind { None, RowDivider, ColDivider, Pan }

    public CollageCanvas()
    {
        Focusable = true;
        ClipToBounds = true;
        SizeChanged += (_, _) => InvalidateVisual();
    }

    /// <summary>Redraw without raising <see cref="Changed"/>.</summary>
    public void Refresh() => InvalidateVisual();

    IBrush Res(string key, IBrush fallback)
        => this.TryFindResource(key, ActualThemeVariant, out var o) && o is IBrush b ? b : fallback;

    /// <summary>How the whole sheet is fitted and centred into the control, leaving a 24-pixel margin on each side.</summary>
    void Layout()
    {
        if (_spec == null) return;
        double availW = Math.Max(1, Bounds.Width - 48), availH = Math.Max(1, Bounds.Height - 48);
        // A uniform scale keeps the sheet's aspect ratio. The smaller of the two ratios fits both
        // ways. Available space is floored at 1 so a collapsed control can't give a zero or
        // negative scale.
        _scale = Math.Min(availW / _spec.OutWidth, availH / _spec.OutHeight);
        // The origin is rounded to whole pixels so cell edges and hairlines fall on pixel
        // boundaries.
        _ox = Math.Round((Bounds.Width - _spec.OutWidth * _scale) / 2);
        _oy = Math.Round((Bounds.Height - _spec.OutHeight * _scale) / 2);
    }

    /// <summary>
    /// Negative sizes are clamped to zero so Avalonia's Rect accepts tiny or collapsed cells.
    /// </summary>
    static Rect ToRect(RectD r) => new(r.X, r.Y, Math.Max(0, r.W), Math.Max(0, r.H));

    static Color ParseColor(string hex)
    {
        // A null or bare hex value gets a leading '#'. Anything unparsable draws white.
        string h = (hex ?? "").Trim();
        if (!h.StartsWith('#')) h = "#" + h;
        return Color.TryParse(h, out var c) ? c : Colors.White;
    }

    public override void Render(DrawingContext dc)
    {
        // Transparent fill makes the whole control hit-testable; without it, clicks in the gaps fall through.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(Bounds.Size));
        // A spec with no rows draws only the transparent hit area.
        if (_spec == null || _spec.Rows.Count == 0) return;
        Layout();

        var accent = Res("Accent", Brushes.DarkOrange);
        var hairline = new SolidColorBrush(Color.FromArgb(70, 128, 128, 128));

        // The sheet, with a soft shadow and its background colour.
        var sheet = new Rect(_ox, _oy, _spec.OutWidth * _scale, _spec.OutHeight * _scale);
        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(70, 0, 0, 0)), null, new Rect(sheet.X + 3, sheet.Y + 5, sheet.Width, sheet.Height));
        dc.DrawRectangle(new SolidColorBrush(ParseColor(_spec.Background)), null, sheet);

        int ordinal = 0;
        var typeface = new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Bold);

        for (int r = 0; r < _spec.Rows.Count; r++)
        {
            for (int c = 0; c < _spec.Rows[r].Cells.Count; c++)
            {
                var cell = _spec.Rows[r].Cells[c];
                var rect = _spec.CellRect(r, c, _ox, _oy, _scale);

                var bmp = ImageOf(cell);
                if (bmp != null)
                {
                    // The image is drawn clipped to its cell, so zoomed or offset parts never
                    // spill into neighbouring cells or gaps.
                    var (f, ix, iy) = _spec.Place(cell, bmp.PixelSize.Width, bmp.PixelSize.Height, rect);
                    using (dc.PushClip(ToRect(rect)))
                        dc.DrawImage(bmp, new Rect(bmp.Size),
                            new Rect(ix, iy, bmp.PixelSize.Width * f, bmp.PixelSize.Height * f));
                }

                // A faint cell frame (so a reset, untouched cell still reads as a cell), brightened to the accent while
                // the pointer hovers it or its own image is being dragged, so the pan target is unambiguous.
                bool highlight = (_hover.r == r && _hover.c == c && _drag == DragKind.None) ||
                                 (_drag == DragKind.Pan && _dragRow == r && _dragCol == c);
                dc.DrawRectangle(null, new Pen(highlight ? accent : hairline, highlight ? 2 : 1), ToRect(rect));

                // The number badge: only once a cell has room for it, numbered in reading order across the whole grid.
                ordinal++;
                if (rect.W > 40 && rect.H > 40)
                {
                    var centre = new Point(rect.X + 16, rect.Y + 16);
                    dc.DrawEllipse(accent, new Pen(Brushes.White, 1.5), centre, 11, 11);
                    var ft = new FormattedText(ordinal.ToString(), System.Globalization.CultureInfo.CurrentUICulture,
                        FlowDirection.LeftToRight, typeface, 12, Brushes.White);
                    dc.DrawText(ft, new Point(centre.X - ft.Width / 2, centre.Y - ft.Height / 2));
                }
            }
        }

        // Dividers: a handle at each flex boundary, brightest while being dragged.
        var accentPen = new Pen(accent, 2);
        var idlePen = new Pen(new SolidColorBrush(Color.FromArgb(150, 255, 255, 255)), 1, new DashStyle([ 4, 4 ], 0));

        for (int r = 0; r < _spec.Rows.Count - 1; r++)
        {
            var rr = _spec.RowRect(r, _ox, _oy, _scale);
            // A divider line sits on the midline of the gap below row r. The hit test uses this
            // same formula, so drawing and grabbing agree.
            double y = rr.Bottom + _spec.Gap * _scale / 2;
            bool active = _drag == DragKind.RowDivider && _dragRow == r;
            dc.DrawLine(active ? new Pen(accent, 2) : idlePen, new Point(rr.X, y), new Point(rr.Right, y));
            dc.DrawRectangle(Brushes.White, accentPen, new Rect(rr.X + rr.W / 2 - 18, y - 5, 36, 10), 5, 5);
        }
        for (int r = 0; r < _spec.Rows.Count; r++)
            for (int c = 0; c < _spec.Rows[r].Cells.Count - 1; c++)
            {
                var rr = _spec.CellRect(r, c, _ox, _oy, _scale);
                double x = rr.Right + _spec.Gap * _scale / 2;
                bool active = _drag == DragKind.ColDivider && _dragRow == r && _dragCol == c;
                dc.DrawLine(active ? new Pen(accent, 2) : idlePen, new Point(x, rr.Y), new Point(x, rr.Bottom));
                dc.DrawRectangle(Brushes.White, accentPen, new Rect(x - 5, rr.Y + rr.H / 2 - 18, 10, 36), 5, 5);
            }
    }

    // ---- hit testing ----

    /// <summary>Which horizontal strip between two rows the point is over, within the grab zone around the gap midline.</summary>
    int HitRowDivider(Point p)
    {
        for (int r = 0; r < _spec.Rows.Count - 1; r++)
        {
            var rr = _spec.RowRect(r, _ox, _oy, _scale);
            double y = rr.Bottom + _spec.Gap * _scale / 2;
            // The grab zone is at least 6 px either side of the gap midline, or half the gap plus
            // 2 px when the gap is wider. Thin gaps stay grabbable at small scales.
            if (Math.Abs(p.Y - y) <= Math.Max(6, _spec.Gap * _scale / 2 + 2) && p.X >= rr.X && p.X <= rr.Right) return r;
        }
        return -1;
    }

    (int r, int c) HitColDivider(Point p)
    {
        for (int r = 0; r < _spec.Rows.Count; r++)
            for (int c = 0; c < _spec.Rows[r].Cells.Count - 1; c++)
            {
                var rr = _spec.CellRect(r, c, _ox, _oy, _scale);
                double x = rr.Right + _spec.Gap * _scale / 2;
                if (Math.Abs(p.X - x) <= Math.Max(6, _spec.Gap * _scale / 2 + 2) && p.Y >= rr.Y && p.Y <= rr.Bottom)
                    return (r, c);
            }
        return (-1, -1);
    }

    (int r, int c) HitCell(Point p)
    {
        for (int r = 0; r < _spec.Rows.Count; r++)
            for (int c = 0; c < _spec.Rows[r].Cells.Count; c++)
                if (_spec.CellRect(r, c, _ox, _oy, _scale).Contains(p.X, p.Y)) return (r, c);
        return (-1, -1);
    }

    /// <summary>
    /// Cells whose index is negative or beyond the image list are treated as empty, not as errors.
    /// </summary>
    Bitmap? ImageOf(CollageCell cell) => cell.Image >= 0 && cell.Image < _images.Count ? _images[cell.Image] : null;

    // ---- input ----

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (_spec == null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        Focus();
        // Recomputes the sheet's fit before hit-testing, because the control may have resized
        // since the last render.
        Layout();
        var p = e.GetPosition(this);

        // Dividers are tested before cells. A press in the gap band always resizes rather than
        // pans, even where the band overlaps a cell edge.
        int hr = HitRowDivider(p);
        if (hr >= 0)
        {
            _drag = DragKind.RowDivider; _dragRow = hr;
            // These heights are snapshotted at press. Every move recomputes from them, so the
            // divider follows the pointer absolutely.
            _orig1 = _spec.Rows[hr].Height; _orig2 = _spec.Rows[hr + 1].Height;
            var inner = _spec.Inner(_ox, _oy, _scale);
            // The pixel span that row flexes share: inner height minus one gap per row boundary.
            // It is floored at 1 because it becomes a divisor in every move.
            _avail = Math.Max(1, inner.H - _spec.Gap * _scale * (_spec.Rows.Count - 1));
        }
        else
        {
            var hc = HitColDivider(p);
            if (hc.r >= 0)
            {
                _drag = DragKind.ColDivider; _dragRow = hc.r; _dragCol = hc.c;
                var flex = _spec.Rows[hc.r].Widths;
                _orig1 = flex[hc.c]; _orig2 = flex[hc.c + 1];
                var rr = _spec.RowRect(hc.r, _ox, _oy, _scale);
                // The same rule across one row: its width minus one gap per column boundary in
                // that row.
                _avail = Math.Max(1, rr.W - _spec.Gap * _scale * (flex.Count - 1));
            }
            else
            {
                var hit = HitCell(p);
                if (hit.r < 0) return;
                var cell = _spec.Rows[hit.r].Cells[hit.c];
                var bmp = ImageOf(cell);
                // With no bitmap, a press on a cell starts no drag and leaves the pointer
                // uncaptured.
                if (bmp == null) return;                 // an empty cell has nothing to pan

                // Double-click resets the crop in place.
                if (e.ClickCount == 2) { cell.Reset(); RaiseChanged(); return; }

                var rect = _spec.CellRect(hit.r, hit.c, _ox, _oy, _scale);
                var (f, _, _) = _spec.Place(cell, bmp.PixelSize.Width, bmp.PixelSize.Height, rect);
                _drag = DragKind.Pan; _dragRow = hit.r; _dragCol = hit.c;
                // The press only records the pan's origin; it does not change the cell.
                _startOffX = cell.OffX; _startOffY = cell.OffY;
                _sw = bmp.PixelSize.Width * f; _sh = bmp.PixelSize.Height * f;
            }
        }

        _start = p;
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_spec == null) return;
        var p = e.GetPosition(this);

        switch (_drag)
        {
            case DragKind.RowDivider:
                // The delta is divided by the rows' shared height with the gaps removed, so the
                // flex moved tracks the pointer. The move is applied to the heights recorded at
                // press, not the current ones, so repeated moves don't compound.
                _spec.MoveRowDivider(_dragRow, _orig1, _orig2, (p.Y - _start.Y) / _avail);
                RaiseChanged();
                return;
            case DragKind.ColDivider:
                _spec.MoveColDivider(_dragRow, _dragCol, _orig1, _orig2, (p.X - _start.X) / _avail);
                RaiseChanged();
                return;
            case DragKind.Pan:
            {
                var cell = _spec.Rows[_dragRow].Cells[_dragCol];
                // The pixel delta is divided by the drawn size captured at press, giving the
                // offset as a fraction of image width. A 100 px drag over an 800 px-wide drawn
                // image adds 0.125. Math.Max(1, …) keeps a degenerate size from dividing by zero.
                cell.OffX = _startOffX + (p.X - _start.X) / Math.Max(1, _sw);
                cell.OffY = _startOffY + (p.Y - _start.Y) / Math.Max(1, _sh);
                var bmp = ImageOf(cell);
                if (bmp != null) _spec.ClampCell(cell, bmp.PixelSize.Width, bmp.PixelSize.Height, _spec.CellRect(_dragRow, _dragCol, _ox, _oy, _scale));
                RaiseChanged();
                return;
            }
            default:
                Layout();
                if (HitRowDivider(p) >= 0) { Cursor = new Cursor(StandardCursorType.SizeNorthSouth); SetHover(-1, -1); }
                else if (HitColDivider(p).r >= 0) { Cursor = new Cursor(StandardCursorType.SizeWestEast); SetHover(-1, -1); }
                else
                {
                    var (r, c) = HitCell(p);
                    Cursor = r >= 0 ? new Cursor(StandardCursorType.SizeAll) : new Cursor(StandardCursorType.Arrow);
                    SetHover(r, c);
                }
                return;
        }
    }

    void SetHover(int r, int c)
    {
        // This avoids a redraw on every move inside the same cell.
        if (_hover.r == r && _hover.c == c) return;
        _hover = (r, c);
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // While a drag holds capture, the hover highlight is left alone so the dragged cell keeps
        // its frame.
        if (_drag == DragKind.None) SetHover(-1, -1);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_drag == DragKind.None) return;
        // The state is cleared before Changed fires, so the redraw it triggers shows idle dividers
        // and no pan frame.
        _drag = DragKind.None;
        e.Pointer.Capture(null);
        RaiseChanged();
    }

    // Capture lost without a release (e.g. the window lost focus) ends the drag the same way.
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        if (_drag == DragKind.None) return;
        _drag = DragKind.None;
        RaiseChanged();
    }

    /// <summary>
    /// The wheel, aimed at a single cell: zoom about the point under the pointer, clamped to the 1–6 range,
    /// and re-clamped so a zoom-out can never reveal the background.
    /// </summary>
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (_spec == null || Math.Abs(e.Delta.Y) < 0.000001) return;
        Layout();
        var p = e.GetPosition(this);
        var hit = HitCell(p);
        if (hit.r < 0) return;
        var cell = _spec.Rows[hit.r].Cells[hit.c];
        var bmp = ImageOf(cell);
        if (bmp == null) return;

        int iw = bmp.PixelSize.Width, ih = bmp.PixelSize.Height;
        var rect = _spec.CellRect(hit.r, hit.c, _ox, _oy, _scale);
        var (f0, ix0, iy0) = _spec.Place(cell, iw, ih, rect);
        // The source pixel under the pointer before the zoom changes.
        double srcX = (p.X - ix0) / f0, srcY = (p.Y - iy0) / f0;

        // Each wheel notch scales zoom by 1.12, with the delta capped at ±3 so one burst zooms by
        // at most about 1.40 (1.12³). Zoom stays within 1 to 6. At 1 the image is at its base fit,
        // so zooming out never goes below that.
        cell.Zoom = Math.Clamp(cell.Zoom * Math.Pow(1.12, Math.Clamp(e.Delta.Y, -3.0, 3.0)), 1, 6);
        var (f1, _, _) = _spec.Place(cell, iw, ih, rect);
        double w1 = iw * f1, h1 = ih * f1;
        // Keep that pixel under the pointer by choosing the offset that puts it there at the new size.
        cell.OffX = (p.X - srcX * f1 + w1 / 2 - (rect.X + rect.W / 2)) / w1;
        cell.OffY = (p.Y - srcY * f1 + h1 / 2 - (rect.Y + rect.H / 2)) / h1;
        // The anchored offset can push an edge inside the cell, so it is clamped after zooming as
        // well as during pans.
        _spec.ClampCell(cell, iw, ih, rect);
        RaiseChanged();
        e.Handled = true;
    }

    void RaiseChanged()
    {
        InvalidateVisual();
        Changed?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// One photo in the selection, shaped for the panel's list: a small thumbnail, a preview, and the number the
/// canvas badge shows.
/// </summary>
public sealed class CollageEntry : ObservableObject
{
    int _n;
    public required QueueItem Item { get; init; }
    public required SourceRef Source { get; init; }
    public required string Name { get; init; }
    public required Avalonia.Media.Imaging.Bitmap Thumb { get; init; }
    /// <summary>A preview render, kept alongside <see cref="Thumb"/>.</summary>
    public required Avalonia.Media.Imaging.Bitmap Preview { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int Number { get => _n; set => Set(ref _n, value); }
}
