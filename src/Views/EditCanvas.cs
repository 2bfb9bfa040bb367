using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CyneNia.Core;

namespace CyneNia.Views
{
    // View: the enhance tab only shows the image (no crop or cut editing, as None).
    public enum EditTool { None, Crop, Cuts, View = None }
    public enum CutKind { Vertical, Horizontal }

    // Edit canvas: shows the original image (fitted, aspect kept) under the crop polygon (white corner
    // handles + accent transform handles) or the cut lines (accent vertical/horizontal lines + piece numbers).
    public sealed class EditCanvas : Control
    {
        Bitmap? _image;
        public Bitmap? Image
        {
            get => _image;
            set
            {
                // A new source of the same size (e.g. after a crop) keeps the zoom/pan, so the view does not jump;
                // only a change of size counts as "another image" and resets it
                bool keepView = _image != null && value != null && _image.PixelSize == value.PixelSize;
                _image = value;
                if (!keepView)
                {
                    _zoom = 1; _pan = new Vector(0, 0);
                    ZoomChanged?.Invoke(this, EventArgs.Empty);
                }
                InvalidateVisual();
            }
        }
        EditTool _tool = EditTool.None;
        public EditTool Tool
        {
            get => _tool;
            // Switching tools abandons any drag in progress, so a later move cannot write to the
            // other tool's points or cuts.
            set { _tool = value; _drag = DragKind.None; InvalidateVisual(); }
        }

        public CropSpec Crop { get; set; } = CropSpec.Full();
        public List<double> VCuts { get; } = new();
        public List<double> HCuts { get; } = new();
        public bool RightToLeft { get; set; }
        public CutKind ClickKind { get; set; }  // cuts tool: left click = add a vertical/horizontal line
        public event EventHandler? Changed;

        // Zoom/pan (above 1 the image is magnified)
        double _zoom = 1;
        public double Zoom => _zoom;
        public bool SpaceHeld { get; set; }   // left drag while Space is held = pan
        public event EventHandler? ZoomChanged;
        public const double MaxZoom = 8;

        public void ZoomIn() => SetZoom(_zoom * 1.25, null);
        public void ZoomOut() => SetZoom(_zoom / 1.25, null);
        public void ZoomFit() { _zoom = 1; _pan = new Vector(0, 0); InvalidateVisual(); ZoomChanged?.Invoke(this, EventArgs.Empty); }
        public void SetZoom(double z, Point? anchor)
        {
            if (_image == null) return;
            // Clamping stops zoom going below fit (1) or above MaxZoom. A request that clamps to
            // the current value changes nothing and raises no event.
            z = Math.Clamp(z, 1, MaxZoom);
            if (Math.Abs(z - _zoom) < 1e-6) return;
            // Lay out with the current zoom first, so FromScreen uses the rectangle the user is
            // seeing.
            Layout();
            var a = anchor ?? new Point(Bounds.Width / 2, Bounds.Height / 2);
            var p = FromScreen(a);                  // normalised coordinates under the anchor
            _zoom = z;
            Layout();
            var scr = ToScreen(p);                  // where the anchor lands in the new layout
            // Move the pan by the distance the anchor drifted, so the image point under the anchor
            // stays put. Example: zoom 1→2 with the anchor right of centre pushes it further
            // right, and the difference pulls it back.
            _pan += a - scr;
            // Lay out again so the new pan is clamped to the range for the new zoom and _r matches
            // it.
            Layout();
            InvalidateVisual();
            ZoomChanged?.Invoke(this, EventArgs.Empty);
        }

        public EditCanvas()
        {
            Focusable = true;
            ClipToBounds = true;      // clip to the canvas when zoomed in
            SizeChanged += (_, _) => InvalidateVisual();
        }

        // —— commands for the editor ——
        public void Refresh() => InvalidateVisual();   // redraw after the data changed (point undo/reset)
        void RaiseChanged() { InvalidateVisual(); Changed?.Invoke(this, EventArgs.Empty); }
        /// <summary>
        /// The theme's Accent brush is used when present. Otherwise the fallback is dark orange.
        /// </summary>
        IBrush Accent => this.TryFindResource("Accent", ActualThemeVariant, out var c) && c is IBrush b ? b : Brushes.DarkOrange;

        // —— coordinates (normalised 0..1 ↔ screen) ——
        Rect _r;   // the image's screen rectangle in the control (fitted, aspect kept)
        Point ToScreen(Pt p) => new(_r.X + p.X * _r.Width, _r.Y + p.Y * _r.Height);
        /// <summary>
        /// Dividing by at least 1 avoids division by zero when there is no image or _r is empty.
        /// </summary>
        Pt FromScreen(Point p) => new((p.X - _r.X) / Math.Max(1, _r.Width), (p.Y - _r.Y) / Math.Max(1, _r.Height));
        static double Distance(Point a, Point b) { var d = a - b; return Math.Sqrt(d.X * d.X + d.Y * d.Y); }

        // Pan limit: the size difference between image and canvas (plus a 22px margin)
        Vector _pan;    // pan offset while zoomed in
        void Layout()
        {
            if (_image == null) { _r = default; return; }
            var iw = _image.Size.Width; var ih = _image.Size.Height;
            // Keep 22px of margin on each side (44 in total) at fit zoom. Math.Max(1, …) keeps the
            // scale positive on a tiny or zero-size canvas.
            double aw = Math.Max(1, Bounds.Width - 44), ah = Math.Max(1, Bounds.Height - 44);
            double baseScale = Math.Min(aw / iw, ah / ih);
            var w = iw * baseScale * _zoom; var h = ih * baseScale * _zoom;
            // Pan range is half the overflow of the image past the canvas, plus 22px. Example: a
            // 1000px-wide image in a 600px canvas gives ±(200+22) = ±222. At fit zoom the overflow
            // is negative, so the range is 0 and the image stays centred.
            double rangeX = Math.Max(0, (w - Bounds.Width) / 2 + 22), rangeY = Math.Max(0, (h - Bounds.Height) / 2 + 22);
            _pan = new Vector(Math.Clamp(_pan.X, -rangeX, rangeX), Math.Clamp(_pan.Y, -rangeY, rangeY));
            // Rounding snaps the image rectangle to whole pixels. Hit tests and drawing both read
            // _r, so they agree.
            _r = new Rect(Math.Round((Bounds.Width - w) / 2 + _pan.X), Math.Round((Bounds.Height - h) / 2 + _pan.Y), Math.Round(w), Math.Round(h));
        }

        // —— drawing ——
        public override void Render(DrawingContext dc)
        {
            // A transparent fill makes the whole canvas hit-testable (clicks on empty areas reach OnPointerPressed too)
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(Bounds.Size));
            Layout();
            if (_image == null) return;
            dc.DrawImage(_image, new Rect(_image.Size), _r);
            if (_tool == EditTool.Crop) DrawCrop(dc);
            else if (_tool == EditTool.Cuts) DrawCuts(dc);
        }

        void DrawCrop(DrawingContext dc)
        {
            if (Crop == null || !Crop.IsValid) return;
            var pts = Crop.Points.Select(ToScreen).ToList();
            var poly = new PolylineGeometry(pts, true);
            // Dim the surroundings (the polygon is cut out)
            var hole = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(_r), poly);
            // Everything inside the image but outside the polygon is dimmed.
            dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(155, 5, 8, 16)), null, hole);
            // Outline (black under accent)
            dc.DrawGeometry(null, new Pen(Brushes.Black, 3.5, lineJoin: PenLineJoin.Round), poly);
            dc.DrawGeometry(null, new Pen(Accent, 2, lineJoin: PenLineJoin.Round), poly);
            // Rule-of-thirds grid for a rectangle
            if (Crop.IsAxisRect)
            {
                var grid = new Pen(new SolidColorBrush(Color.FromArgb(90, 255, 255, 255)), 1);
                var tl = ToScreen(Crop.TL); var br = ToScreen(Crop.BR);
                for (int k = 1; k <= 2; k++)
                {
                    double x = tl.X + (br.X - tl.X) * k / 3, y = tl.Y + (br.Y - tl.Y) * k / 3;
                    dc.DrawLine(grid, new Point(x, tl.Y), new Point(x, br.Y));
                    dc.DrawLine(grid, new Point(tl.X, y), new Point(br.X, y));
                }
            }
            int n = pts.Count;
            var midPen = new Pen(Accent, 1.6);
            var midFill = new SolidColorBrush(Color.FromArgb(215, 255, 255, 255));
            for (int i = 0; i < n; i++)  // edge midpoints: white circle + cross, a new point can be dragged out
            {
                var a = pts[i]; var b = pts[(i + 1) % n];
                // Edges shorter than 46px on screen get no midpoint handle. HitInsert uses the
                // same threshold, so only drawn handles can be hit.
                if (Distance(a, b) < 46) continue;
                var m = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                dc.DrawEllipse(midFill, midPen, m, 6, 6);
                dc.DrawLine(midPen, new Point(m.X - 3, m.Y), new Point(m.X + 3, m.Y));
                dc.DrawLine(midPen, new Point(m.X, m.Y - 3), new Point(m.X, m.Y + 3));
            }
            for (int i = 0; i < n; i++)  // handles: white circles at the corners, accent for the polygon's extra points
            {
                if (Crop.IsCorner(i))
                    dc.DrawEllipse(Brushes.White, new Pen(Accent, 3), pts[i], 8, 8);
                else
                    dc.DrawEllipse(Accent, new Pen(Brushes.White, 2), pts[i], 6, 6);
            }
        }

        void DrawCuts(DrawingContext dc)
        {
            var accent = Accent;
            var shadow = new Pen(new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)), 4);
            var line = new Pen(accent, 2);
            var dash = new Pen(Brushes.White, 1, new DashStyle(new double[] { 4, 4 }, 0));  // centre line: white dashes on top
            foreach (var v in VCuts)
            {
                double x = _r.X + v * _r.Width;
                var a = new Point(x, _r.Top); var b = new Point(x, _r.Bottom);
                dc.DrawLine(shadow, a, b); dc.DrawLine(line, a, b); dc.DrawLine(dash, a, b);
                Knob(dc, new Point(x, _r.Top + _r.Height / 2), accent, true);
            }
            foreach (var h in HCuts)
            {
                double y = _r.Y + h * _r.Height;
                var a = new Point(_r.Left, y); var b = new Point(_r.Right, y);
                dc.DrawLine(shadow, a, b); dc.DrawLine(line, a, b); dc.DrawLine(dash, a, b);
                Knob(dc, new Point(_r.Left + _r.Width / 2, y), accent, false);
            }
            // Piece numbers (from 1)
            var pieces = PixelOps.Pieces(VCuts, HCuts, RightToLeft);
            // With no cuts there is a single piece, so no number badge is drawn.
            if (pieces.Count < 2) return;
            var badgeFill = new SolidColorBrush(Color.FromArgb(215, 15, 23, 42));
            var typeface = new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Bold);
            // Badge numbers follow the order PixelOps.Pieces returns, starting at 1. RightToLeft
            // is passed through to it.
            for (int i = 0; i < pieces.Count; i++)
            {
                var p = pieces[i];
                var c = new Point(_r.X + (p.X + p.W / 2) * _r.Width, _r.Y + (p.Y + p.H / 2) * _r.Height);
                dc.DrawEllipse(badgeFill, new Pen(accent, 2), c, 17, 17);
                var text = new FormattedText((i + 1).ToString(), System.Globalization.CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight, typeface, 15, Brushes.White);
                dc.DrawText(text, new Point(c.X - text.Width / 2, c.Y - text.Height / 2));
            }
        }

        static void Knob(DrawingContext dc, Point c, IBrush accent, bool vertical)
        {
            var r = vertical ? new Rect(c.X - 6, c.Y - 16, 12, 32) : new Rect(c.X - 16, c.Y - 6, 32, 12);
            dc.DrawRectangle(accent, new Pen(Brushes.White, 2), r, 6, 6);
        }

        // —— hit testing ——
        int HitPoint(Point p)
        {
            if (Crop == null) return -1;
            // Picks the nearest point within 13px. A point is hit before an edge midpoint, because
            // OnPointerPressed tries HitPoint first.
            int best = -1; double bestDist = 13;
            for (int i = 0; i < Crop.Points.Count; i++)
            {
                double d = Distance(ToScreen(Crop.Points[i]), p);
                if (d < bestDist) { bestDist = d; best = i; }
            }
            return best;
        }
        // Edge midpoint hit (edge long enough, near its midpoint => a new point is inserted there and dragged)
        int HitInsert(Point p)
        {
            if (Crop == null) return -1;
            int n = Crop.Points.Count;
            for (int i = 0; i < n; i++)
            {
                var a = ToScreen(Crop.Points[i]); var b = ToScreen(Crop.Points[(i + 1) % n]);
                // Same 46px threshold as DrawCrop. Insertion is only possible where a midpoint
                // handle is drawn.
                if (Distance(a, b) < 46) continue;
                var m = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                if (Distance(m, p) < 11) return i;
            }
            return -1;
        }
        // Cut priority: vertical lines first, then horizontal; vertical lines count only within the y range
        int HitCut(Point p, out bool vertical)
        {
            vertical = true;
            for (int i = 0; i < VCuts.Count; i++)
                if (Math.Abs(_r.X + VCuts[i] * _r.Width - p.X) < 8 && p.Y >= _r.Top - 4 && p.Y <= _r.Bottom + 4) return i;
            vertical = false;
            for (int i = 0; i < HCuts.Count; i++)
                if (Math.Abs(_r.Y + HCuts[i] * _r.Height - p.Y) < 8 && p.X >= _r.Left - 4 && p.X <= _r.Right + 4) return i;
            return -1;
        }

        // —— interaction ——
        enum DragKind { None, Point, Band, VCut, HCut }
        DragKind _drag = DragKind.None;
        int _dragIndex;
        Pt _bandStart;

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            if (_image == null) return;
            var p = e.GetPosition(this);
            var pp = e.GetCurrentPoint(this).Properties;
            // Middle button / Space+left = pan (when zoomed in); with no tool the left button pans too
            if (_zoom > 1.0001 && (pp.IsMiddleButtonPressed || (pp.IsLeftButtonPressed && (SpaceHeld || _tool == EditTool.None))))
            {
                _panning = true; _panStart = p; _panOrigin = _pan;
                Cursor = new Cursor(StandardCursorType.SizeAll);
                e.Pointer.Capture(this); e.Handled = true; return;
            }
            // Right button / macOS Control+left: delete the handle or cut line under the pointer, on press
            if (pp.IsRightButtonPressed || (OperatingSystem.IsMacOS() && e.KeyModifiers.HasFlag(KeyModifiers.Control)))
            {
                if (_tool == EditTool.Crop)
                {
                    int rh = HitPoint(p);
                    if (rh >= 0 && !Crop.IsCorner(rh)) { Crop.RemovePoint(rh); RaiseChanged(); e.Handled = true; }
                }
                else if (_tool == EditTool.Cuts)
                {
                    int rc = HitCut(p, out bool rv);
                    if (rc >= 0) { if (rv) VCuts.RemoveAt(rc); else HCuts.RemoveAt(rc); RaiseChanged(); e.Handled = true; }
                }
                return;
            }
            if (!pp.IsLeftButtonPressed || _tool == EditTool.None) return;
            Focus();
            if (_tool == EditTool.Crop)
            {
                int h = HitPoint(p);
                if (h >= 0) { _drag = DragKind.Point; _dragIndex = h; }
                else
                {
                    int ins = HitInsert(p);
                    if (ins >= 0)   // edge midpoint: insert a new point and drag it out into a new shape
                    {
                        // Insert after edge start i, so the new point sits between i and i+1, and
                        // drag it straight away.
                        Crop.InsertPoint(ins + 1, Pt.Clamp(FromScreen(p)));
                        _drag = DragKind.Point; _dragIndex = ins + 1; RaiseChanged();
                    }
                    else { _drag = DragKind.Band; _bandStart = Pt.Clamp(FromScreen(p)); }
                }
            }
            else
            {
                int c = HitCut(p, out bool v);
                if (c >= 0) { _drag = v ? DragKind.VCut : DragKind.HCut; _dragIndex = c; }
                else if (_r.Contains(p))
                {
                    var n = FromScreen(p);
                    // Cuts are kept between 0.01 and 0.99, so a line never lies on the image edge
                    // and every piece keeps some width.
                    if (ClickKind == CutKind.Vertical) { VCuts.Add(Math.Clamp(n.X, 0.01, 0.99)); _drag = DragKind.VCut; _dragIndex = VCuts.Count - 1; }
                    else { HCuts.Add(Math.Clamp(n.Y, 0.01, 0.99)); _drag = DragKind.HCut; _dragIndex = HCuts.Count - 1; }
                    RaiseChanged();
                }
            }
            // Capturing the pointer keeps move and release events coming even when the pointer
            // leaves the control mid-drag.
            if (_drag != DragKind.None) { e.Pointer.Capture(this); e.Handled = true; }
        }

        bool _panning;
        Point _panStart; Vector _panOrigin;

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            if (_image == null) return;
            var p = e.GetPosition(this);
            // The pan is stored raw here. Layout, run by the redraw, clamps it to the allowed
            // range.
            if (_panning) { _pan = _panOrigin + (p - _panStart); InvalidateVisual(); return; }
            switch (_drag)
            {
                case DragKind.Point:
                    Crop.Points[_dragIndex] = Pt.Clamp(FromScreen(p)); RaiseChanged(); return;
                case DragKind.Band:    // rectangle selection
                    var q = Pt.Clamp(FromScreen(p));
                    double w = Math.Abs(q.X - _bandStart.X), hgt = Math.Abs(q.Y - _bandStart.Y);
                    // The drag must exceed 1% of the image in both directions, so a plain click
                    // does not replace the current crop with a degenerate rectangle.
                    if (w > 0.01 && hgt > 0.01)
                    {
                        Crop = CropSpec.Rect(Math.Min(q.X, _bandStart.X), Math.Min(q.Y, _bandStart.Y), w, hgt);
                        RaiseChanged();
                    }
                    return;
                case DragKind.VCut: VCuts[_dragIndex] = Math.Clamp(FromScreen(p).X, 0.01, 0.99); RaiseChanged(); return;
                case DragKind.HCut: HCuts[_dragIndex] = Math.Clamp(FromScreen(p).Y, 0.01, 0.99); RaiseChanged(); return;
            }
            // hover cursor
            var cur = _zoom > 1.0001 && _tool == EditTool.None ? StandardCursorType.Hand : StandardCursorType.Arrow;
            if (_tool == EditTool.Crop)
            {
                // corners/extra points/edge midpoints can be dragged; elsewhere a rectangle is dragged out
                cur = HitPoint(p) >= 0 || HitInsert(p) >= 0 ? StandardCursorType.Hand : StandardCursorType.Cross;
            }
            else if (_tool == EditTool.Cuts)
            {
                int c = HitCut(p, out bool v);
                if (c >= 0) cur = v ? StandardCursorType.SizeWestEast : StandardCursorType.SizeNorthSouth;
                else if (_r.Contains(p)) cur = ClickKind == CutKind.Vertical ? StandardCursorType.SizeWestEast : StandardCursorType.SizeNorthSouth;
            }
            Cursor = new Cursor(cur);
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            if (_panning)
            {
                _panning = false;
                e.Pointer.Capture(null);
                Cursor = new Cursor(StandardCursorType.Arrow);
                return;
            }
            // Raising Changed once more on release lets listeners treat the end of a drag as a
            // final state.
            if (_drag != DragKind.None) { _drag = DragKind.None; e.Pointer.Capture(null); RaiseChanged(); }
        }

        // Capture lost without a release (e.g. a window switch) ends the pan or drag as well.
        protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
        {
            base.OnPointerCaptureLost(e);
            _panning = false;
            if (_drag != DragKind.None) { _drag = DragKind.None; RaiseChanged(); }
        }

        // Wheel/trackpad pinch: zoom anchored at the pointer
        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);
            if (_image == null || Math.Abs(e.Delta.Y) < 1e-6) return;
            // Each wheel step scales by 1.15. Delta is clamped to ±3 per event, so one large
            // trackpad delta scales by at most about 1.52×.
            SetZoom(_zoom * Math.Pow(1.15, Math.Clamp(e.Delta.Y, -3, 3)), e.GetPosition(this));
            e.Handled = true;
        }
        public void Pinch(double scale, Point origin) => SetZoom(_zoom * scale, origin);
    }
}
