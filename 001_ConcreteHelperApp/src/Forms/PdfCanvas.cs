/*
 * Draws one PDF page at a chosen zoom, optionally turned by the calibration's skew, and overlays
 * members, formwork faces of the selection, rebar spots, calibration lines and any pick in
 * progress. Every position is kept in page points; ToView and ToPage convert through Scale, the
 * optional turn and Origin. Origin depends on the scroll position, so zoom, scroll and calibration
 * changes all end in UpdateExtent or Invalidate. PickPoints starts a pick that the mouse and key
 * handlers fill point by point, snapping through SnapPoint, until Finish hands the points to the
 * callback. Rendered images and extracted segments are cached per document and page.
 */
using System.Drawing.Drawing2D;
using ConcreteHelper.App.Model;
using ConcreteHelper.App.Pdf;
using ConcreteHelper.App.Project;
using ConcreteHelper.Quantity;

namespace ConcreteHelper.App.Forms;

/// <summary>
/// The page view: the PDF page as PDFium renders it, zoom and scroll, the overlays (calibration,
/// members, formwork faces, rebar spots) and point picking with snap. Points are PDF points from
/// the page's top-left corner, Y down, whatever way the view is turned.
/// </summary>
public sealed class PdfCanvas : ScrollableControl
{
    /// <summary>
    /// Margin in pixels kept around the page when centring it, and added on each side of the scroll
    /// extent.
    /// </summary>
    private const int Pad = 20;
    /// <summary>
    /// Snap reach in screen pixels; Tolerance turns it into page points. For example, 8 / (96 / 72)
    /// gives 6 points at 100 % on a 96 dpi screen.
    /// </summary>
    private const float SnapPixels = 8;
    /// <summary>
    /// Zoom in percent; ZoomAt clamps it to 5..1600, while fitting enforces only the lower bound of
    /// 5.
    /// </summary>
    private double _zoom = 100;
    /// <summary>
    /// While this is true, resizes and calibration changes refit the page; ZoomAt clears it.
    /// </summary>
    private bool _fitted = true;
    private Bitmap? _image;
    /// <summary>
    /// Document Id, page and render scale of _image; any change renders the page again.
    /// </summary>
    private (Guid, int, double) _imageKey;
    private List<(PointF A, PointF B)> _segments = [];
    /// <summary>
    /// Document Id and page of _segments.
    /// </summary>
    private (Guid, int) _segmentsKey;
    /// <summary>
    /// The pick in progress, or null; all pick handling checks this first.
    /// </summary>
    private Pick? _pick;
    /// <summary>
    /// Last pointer position in page points after snapping, used as the loose end of the pick
    /// preview.
    /// </summary>
    private PointF _cursor;
    /// <summary>
    /// Kind of snap that produced _cursor, or null when the point was not moved.
    /// </summary>
    private SnapKind? _snap;
    /// <summary>
    /// Where the middle button went down while panning; _panScroll holds the scroll offset at that
    /// moment as a positive value.
    /// </summary>
    private Point? _panFrom;
    private Point _panScroll;
    /// <summary>
    /// Previous press location, used to accept a double click only near the first press.
    /// </summary>
    private Point _lastPress;

    public PdfCanvas()
    {
        // UserPaint, AllPaintingInWmPaint and OptimizedDoubleBuffer let OnPaint draw everything
        // into a buffer; Selectable lets Focus take the keyboard for pick keys.
        SetStyle(ControlStyles.Selectable | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        AutoScroll = true;
        BackColor = Color.FromArgb(150, 154, 160);
    }

    public ConcreteProject? Project { get; set; }
    public QuantityCalculator? Calculator { get; set; }
    public PdfDocumentSource? Document { get; private set; }
    public int PageIndex { get; private set; }
    public double ZoomPercent => _zoom;
    /// <summary>
    /// A new calibration can change the skew turn and so the extent, hence the call to
    /// UpdateExtent.
    /// </summary>
    public PageCalibration? Calibration { get => _calibration; set { _calibration = value; UpdateExtent(); } }
    private PageCalibration? _calibration;
    /// <summary>Turns the page image by the skew so the skew line shows level.</summary>
    public bool RotateWithSkew { get => _rotate; set { _rotate = value; UpdateExtent(); } }
    private bool _rotate;
    public bool ShowCalibration { get; set; }
    public bool ShowFormwork { get; set; }
    public bool Snap { get; set; }
    /// <summary>
    /// Members drawn highlighted and whose formwork DrawFormwork shows; ShowPage empties this list
    /// when the page changes.
    /// </summary>
    public List<Member> Selection { get; } = [];
    public RebarSpot? SelectedSpot { get; set; }
    public Color VoidColor { get; set; } = Color.DimGray;
    public Func<FormworkType?, Color> FormworkColorOf { get; set; } = _ => Color.Orange;
    public bool IsPicking => _pick is not null;
    /// <summary>Hit and snap distance in page points.</summary>
    public float Tolerance => SnapPixels / (float)Scale;

    public event Action<string>? HintChanged;
    public event Action? PickCancelled;
    public event Action? ZoomChanged;
    /// <summary>A click outside a pick, in page points.</summary>
    public event Action<PointF, MouseEventArgs>? PageClicked;

    public void ShowPage(PdfDocumentSource? doc, int page)
    {
        // Selection, spot and pick are dropped only when the document or page actually changes,
        // but the page is always refitted.
        if (doc != Document || page != PageIndex) { Selection.Clear(); SelectedSpot = null; CancelPick(); }
        Document = doc;
        PageIndex = page;
        FitToWindow();
    }

    /// <summary>
    /// Zooms around the control's centre, so the middle of the view stays put.
    /// </summary>
    public void ZoomBy(double factor) => ZoomAt(_zoom * factor, new Point(ClientSize.Width / 2, ClientSize.Height / 2));

    /// <summary>
    /// Turns a target percent into a factor: at 80 % a request for 100 gives 1.25, and 80 × 1.25 is
    /// 100.
    /// </summary>
    public void SetZoomPercent(int percent) => ZoomBy(percent / _zoom);

    public void FitToWindow()
    {
        _fitted = true;
        UpdateExtent();
    }

    /// <summary>Lets the user pick count points on the page; done gets them in page points. Esc cancels.</summary>
    public void PickPoints(int count, Func<int, string> hint, Action<List<PointF>> done) =>
        PickPoints(count, hint, done, PickShape.Line);

    /// <summary>
    /// Open-ended picks (count int.MaxValue) end with Enter or a double click once minimum points
    /// are in; closeOnFirst also ends one by a click on the first point.
    /// </summary>
    public void PickPoints(int count, Func<int, string> hint, Action<List<PointF>> done, PickShape shape,
        int minimum = 0, bool closeOnFirst = false)
    {
        // Replaces any pick in progress without calling its done callback.
        _pick = new Pick(count, hint, done, shape, minimum, closeOnFirst);
        Cursor = Cursors.Cross;
        // Focus is needed so that Esc, Backspace and Enter reach OnKeyDown.
        Focus();
        ShowPickHint();
        Invalidate();
    }

    /// <summary>Drops a pick in progress without telling anyone.</summary>
    public void CancelPick()
    {
        _pick = null;
        _snap = null;
        Cursor = Cursors.Default;
        Invalidate();
    }

    /// <summary>
    /// Empty when no project is set.
    /// </summary>
    public IEnumerable<Member> VisibleMembers =>
        Project?.MembersOn(Document, PageIndex).Where(m => m.Visible) ?? [];

    public List<PointF> OutlineOf(Member member) => MemberGeometry.OutlinePdf(member, Calibration);

    /// <summary>The smallest visible member under the point: inside its outline or on its line.</summary>
    public Member? MemberAt(PointF p, Func<Member, bool>? filter = null)
    {
        // Keeps the hit with the smallest outline area, so a member inside a larger one wins. Line
        // members count as area 0 and so beat any closed outline, and on equal areas the first one
        // found stays.
        Member? best = null;
        double bestArea = double.MaxValue;
        foreach (var m in VisibleMembers.Where(filter ?? (_ => true)))
        {
            var outline = OutlineOf(m).Select(ToPt).ToList();
            bool closed = outline.Count >= 3;
            // Outlines of three or more points are tested as polygons. Otherwise the member's own
            // points are tested as a polyline, so a member with fewer than two points never hits.
            bool hit = closed ? PolygonMath.Touches(outline, ToPt(p), Tolerance)
                : Enumerable.Range(0, Math.Max(0, m.Points.Count - 1)).Any(i => DistanceToSegment(p, m.Points[i], m.Points[i + 1]) <= Tolerance);
            double area = closed ? PolygonMath.Area(outline) : 0;
            if (hit && area < bestArea) { best = m; bestArea = area; }
        }
        return best;
    }

    public (Member Member, RebarSpot Spot)? SpotAt(PointF p)
    {
        // Returns the first spot within Tolerance in member order, not the nearest one.
        foreach (var m in VisibleMembers)
            foreach (var s in m.RebarSpots)
                if (Distance(s.Point, p) <= Tolerance) return (m, s);
        return null;
    }

    public static double DistanceToSegment(PointF p, PointF a, PointF b) => PolygonMath.DistanceToSegment(ToPt(a), ToPt(b), ToPt(p));

    private static Pt ToPt(PointF p) => new(p.X, p.Y);

    private static double Distance(PointF a, PointF b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    // ---- view transform -------------------------------------------------

    /// <summary>Pixels per PDF point: 100 % shows the paper at its real size.</summary>
    private double Scale => _zoom / 100 * _dpi / 72.0;

    /// <summary>Screen pixels per inch, read once the window exists.</summary>
    private float _dpi = 96;

    /// <summary>
    /// The real screen dpi is read only once a handle exists; until then Scale uses 96.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        using var g = CreateGraphics();
        _dpi = g.DpiX;
    }

    /// <summary>
    /// The skew angle the page image is turned by; 0 when the view is not turned or there is no
    /// calibration.
    /// </summary>
    private double Angle => RotateWithSkew && Calibration is { } c ? c.RotationRad : 0;

    /// <summary>Page to turned view coordinates: the calibration's own skew rotation, when the view turns.</summary>
    private PointF Turn(PointF p) => RotateWithSkew && Calibration is { } c ? c.Rotate(p) : p;

    private PointF TurnBack(PointF p) => RotateWithSkew && Calibration is { } c ? c.RotateBack(p) : p;

    /// <summary>The turned page's bounding box in points.</summary>
    private RectangleF Extent()
    {
        // Without a document, a size of 1 by 1 point is used.
        var size = Document?.PageSizes[PageIndex] ?? new SizeF(1, 1);
        var pts = new[] { new PointF(0, 0), new PointF(size.Width, 0), new PointF(size.Width, size.Height), new PointF(0, size.Height) }
            .Select(Turn).ToList();
        // Bounding box of the four turned corners; its X and Y can be negative once the page is
        // turned.
        float x = pts.Min(p => p.X), y = pts.Min(p => p.Y);
        return new RectangleF(x, y, pts.Max(p => p.X) - x, pts.Max(p => p.Y) - y);
    }

    /// <summary>
    /// Pixel position of page point (0, 0). The turned extent is centred when it is smaller than
    /// the client area, and otherwise starts Pad pixels in. It is then shifted by the scroll
    /// offset, which is zero or negative, and by the extent's own corner. For a 1000 px client and
    /// a 600 px wide extent, the left margin is (1000 - 600) / 2 = 200.
    /// </summary>
    private PointF Origin()
    {
        var e = Extent();
        double k = Scale;
        return new PointF(
            (float)(Math.Max(Pad, (ClientSize.Width - e.Width * k) / 2) + AutoScrollPosition.X - e.X * k),
            (float)(Math.Max(Pad, (ClientSize.Height - e.Height * k) / 2) + AutoScrollPosition.Y - e.Y * k));
    }

    public PointF ToView(PointF page)
    {
        var t = Turn(page);
        var o = Origin();
        return new PointF((float)(t.X * Scale + o.X), (float)(t.Y * Scale + o.Y));
    }

    /// <summary>
    /// Inverse of ToView: undoes the offset and scale first, then the turn.
    /// </summary>
    public PointF ToPage(PointF view)
    {
        var o = Origin();
        return TurnBack(new PointF((float)((view.X - o.X) / Scale), (float)((view.Y - o.Y) / Scale)));
    }

    private void UpdateExtent()
    {
        // Fitting needs room for the padding on both sides; in a smaller control the previous zoom
        // is kept.
        if (_fitted && Document is not null && ClientSize.Width > 2 * Pad && ClientSize.Height > 2 * Pad)
        {
            var e = Extent();
            // The pixels per point that fit, times 7200 / dpi, give the percent, because Scale is
            // zoom / 100 × dpi / 72. For a 1040 × 800 client and a 595 × 842 point page at 96 dpi,
            // min(1000 / 595, 760 / 842) = 0.9026, which gives 67.7 %.
            _zoom = Math.Max(5, Math.Min((ClientSize.Width - 2 * Pad) / e.Width, (ClientSize.Height - 2 * Pad) / e.Height) * 7200 / _dpi);
        }
        var ext = Extent();
        // The scroll area is the scaled extent plus Pad on each side.
        AutoScrollMinSize = Document is null ? Size.Empty
            : new Size((int)(ext.Width * Scale) + 2 * Pad, (int)(ext.Height * Scale) + 2 * Pad);
        Invalidate();
        // Raised on every call, even when the zoom did not change.
        ZoomChanged?.Invoke();
    }

    private void ZoomAt(double percent, Point anchor)
    {
        if (Document is null) return;
        // The page point under the anchor is taken before zooming and brought back under it by
        // scrolling afterwards, so the spot under the cursor or the centre stays put.
        var p = ToPage(anchor);
        _zoom = Math.Max(5, Math.Min(1600, percent));
        _fitted = false;
        UpdateExtent();
        var v = ToView(p);
        // AutoScrollPosition reads back as negative but is set with positive offsets, hence the
        // negation.
        AutoScrollPosition = new Point((int)(-AutoScrollPosition.X + v.X - anchor.X), (int)(-AutoScrollPosition.Y + v.Y - anchor.Y));
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Only a fitted view follows the window size; a manual zoom keeps its percent.
        if (_fitted) UpdateExtent();
    }

    protected override void OnScroll(ScrollEventArgs se)
    {
        base.OnScroll(se);
        // Origin depends on the scroll offset, so everything must be drawn again.
        Invalidate();
    }

    // ---- painting -------------------------------------------------------

    private Bitmap PageImage()
    {
        var size = Document!.PageSizes[PageIndex];
        // The bitmap is kept under about 40 million pixels; deeper zoom stretches it.
        double scale = Math.Min(Scale, Math.Sqrt(40e6 / (size.Width * size.Height)));
        var key = (Document.Id, PageIndex, scale);
        // The key holds the render scale, so every zoom below the cap renders a new bitmap, and
        // the old one is disposed first.
        if (_image is null || _imageKey != key)
        {
            _image?.Dispose();
            _image = Document.RenderPage(PageIndex, scale);
            _imageKey = key;
        }
        return _image;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        if (Document is null)
        {
            TextRenderer.DrawText(g, "ファイル > PDFを開く (Ctrl+Shift+O) で図面を追加してください", Font, ClientRectangle,
                Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }
        var size = Document.PageSizes[PageIndex];
        double a = Angle, k = Scale, c = Math.Cos(a), s = Math.Sin(a);
        var o = Origin();
        // One matrix turns by the skew, scales to pixels and moves to Origin, so the page image
        // can be drawn in page points.
        g.Transform = new Matrix((float)(c * k), (float)(-s * k), (float)(s * k), (float)(c * k), o.X, o.Y);
        g.InterpolationMode = InterpolationMode.HighQualityBilinear;
        // The image is drawn into the page size in points, so a bitmap rendered at a capped scale
        // is stretched to the current zoom.
        g.DrawImage(PageImage(), new RectangleF(0, 0, size.Width, size.Height));
        // The overlays below work in view pixels through ToView, so the transform is cleared
        // first.
        g.ResetTransform();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (Project is null) return;
        // The drawing order sets the stacking: members first, then formwork, spots and
        // calibration, with the pick preview on top.
        DrawMembers(g);
        if (ShowFormwork) DrawFormwork(g);
        DrawSpots(g);
        if (ShowCalibration && Calibration is not null) DrawCalibration(g, Calibration);
        DrawPick(g);
    }

    private PointF[] View(IEnumerable<PointF> page) => page.Select(ToView).ToArray();

    private void DrawMembers(Graphics g)
    {
        using var font = new Font(Font.FontFamily, 8f);
        foreach (var m in VisibleMembers)
        {
            // Voids use VoidColor; other members use their kind's colour, or grey when the kind is
            // not found.
            var color = m.IsVoid ? VoidColor : Project!.FindKind(m.KindId)?.Color ?? Color.Gray;
            var outline = View(OutlineOf(m));
            bool selected = Selection.Contains(m);
            using var pen = new Pen(color, selected ? 2.5f : 1.5f);
            if (outline.Length >= 3)
            {
                using Brush fill = m.IsVoid
                    ? new HatchBrush(HatchStyle.WideDownwardDiagonal, Color.FromArgb(150, color), Color.FromArgb(40, color))
                    : new SolidBrush(Color.FromArgb(selected ? 90 : 50, color));
                // Voids are hatched; other closed members are filled translucent, more densely
                // when selected.
                g.FillPolygon(fill, outline);
                // The wide glow goes under the outline pen so the coloured edge stays visible.
                if (selected) using (var glow = new Pen(Color.FromArgb(160, 255, 200, 0), 7f)) g.DrawPolygon(glow, outline);
                g.DrawPolygon(pen, outline);
            }
            else if (m.Points.Count >= 2) g.DrawLines(pen, View(m.Points));
            if (outline.Length == 0 && m.Points.Count < 2) continue;
            var pts = outline.Length >= 3 ? outline : View(m.Points);
            // The name sits at the average of the vertices, not at the area centroid.
            var center = new PointF(pts.Average(p => p.X), pts.Average(p => p.Y));
            var text = TextRenderer.MeasureText(m.Name, font);
            g.DrawString(m.Name, font, Brushes.Black, center.X - text.Width / 2f, center.Y - text.Height / 2f);
        }
    }

    /// <summary>The selected members' formwork: sides as thick lines, bottoms hatched, coloured by type.</summary>
    private void DrawFormwork(Graphics g)
    {
        // Formwork faces come from the calculator in millimetre space, so both the calculator and
        // a calibration are needed.
        if (Calculator is null || Calibration is not { } cal) return;
        PointF ToViewFromSpace(Pt p)
        {
            // Goes from calculation space to calibration millimetres with cal.Transform.ToPage,
            // then to page points with FromMm, then to view pixels.
            var mm = cal.Transform.ToPage(p);
            return ToView(cal.FromMm(new PointF((float)mm.X, (float)mm.Y)) ?? PointF.Empty);
        }
        // Only selected solid members are shown; voids are skipped.
        foreach (var m in Selection.Where(m => !m.IsVoid))
        {
            var faces = Calculator.FacesOf(m);
            foreach (var ring in faces.BottomRings.Where(r => r.Count >= 3))
            {
                var color = FormworkColorOf(faces.BottomType);
                using var hatch = new HatchBrush(HatchStyle.BackwardDiagonal, color, Color.FromArgb(30, color));
                g.FillPolygon(hatch, ring.Select(ToViewFromSpace).ToArray());
            }
            foreach (var side in faces.Sides)
            {
                // Sides not counted in the quantity are drawn dotted.
                using var pen = new Pen(FormworkColorOf(side.Type), 5f) { DashStyle = side.Counted ? DashStyle.Solid : DashStyle.Dot };
                g.DrawLine(pen, ToViewFromSpace(side.Segment.A), ToViewFromSpace(side.Segment.B));
            }
        }
    }

    private void DrawSpots(Graphics g)
    {
        foreach (var m in VisibleMembers)
            foreach (var spot in m.RebarSpots)
            {
                var v = ToView(spot.Point);
                var color = Project!.FindRebarSpotKind(spot.KindId)?.Color ?? Color.Gray;
                // The selection ring is drawn before the dot so the dot stays on top.
                if (ReferenceEquals(spot, SelectedSpot))
                    using (var ring = new Pen(Color.FromArgb(255, 200, 0), 4f)) g.DrawEllipse(ring, v.X - 10, v.Y - 10, 20, 20);
                using var brush = new SolidBrush(color);
                g.FillEllipse(brush, v.X - 5, v.Y - 5, 10, 10);
                g.DrawLine(Pens.White, v.X - 3, v.Y - 3, v.X + 3, v.Y + 3);
                g.DrawLine(Pens.White, v.X - 3, v.Y + 3, v.X + 3, v.Y - 3);
            }
    }

    private void DrawCalibration(Graphics g, PageCalibration cal)
    {
        // The skew label shows RotationRad in degrees, so 0.01 rad appears as 0.57°.
        if (cal.SkewA is { } sa && cal.SkewB is { } sb)
            Line(g, Color.Magenta, sa, sb, $"傾き {cal.RotationRad * 180 / Math.PI:0.00}°");
        if (cal.ReferenceX is { } rx) Line(g, Color.Red, rx.A, rx.B, $"X {rx.ActualMm:#,0} mm");
        if (cal.ReferenceY is { } ry) Line(g, Color.Blue, ry.A, ry.B, $"Y {ry.ActualMm:#,0} mm");
        // Each alignment anchor gets a circle with a cross and its building coordinates.
        if (cal.Alignment is { } al)
            foreach (var anchor in new[] { al.First, al.Second })
            {
                var v = ToView(anchor.Page);
                using var pen = new Pen(Color.DarkGreen, 1.5f);
                g.DrawEllipse(pen, v.X - 7, v.Y - 7, 14, 14);
                g.DrawLine(pen, v.X - 11, v.Y, v.X + 11, v.Y);
                g.DrawLine(pen, v.X, v.Y - 11, v.X, v.Y + 11);
                g.DrawString($"({anchor.XMm:#,0}, {anchor.YMm:#,0})", Font, Brushes.DarkGreen, v.X + 9, v.Y + 4);
            }
    }

    private void Line(Graphics g, Color color, PointF a, PointF b, string label)
    {
        PointF va = ToView(a), vb = ToView(b);
        using var pen = new Pen(color, 1.5f) { DashStyle = DashStyle.Dash };
        using var brush = new SolidBrush(color);
        g.DrawLine(pen, va, vb);
        g.FillEllipse(brush, va.X - 3, va.Y - 3, 6, 6);
        g.FillEllipse(brush, vb.X - 3, vb.Y - 3, 6, 6);
        g.DrawString(label, Font, brush, (va.X + vb.X) / 2 + 4, (va.Y + vb.Y) / 2 + 2);
    }

    private void DrawPick(Graphics g)
    {
        if (_pick is null) return;
        // The live cursor is appended so the preview shows the segment still being placed.
        var pts = _pick.Points.Concat([_cursor]).ToList();
        using var pen = new Pen(Color.FromArgb(0, 120, 215), 1.5f);
        // A rectangle pick draws its corners from the placed corner and the cursor, through
        // MemberGeometry with the calibration.
        if (_pick.Shape == PickShape.Rectangle && pts.Count == 2)
            g.DrawPolygon(pen, View(MemberGeometry.RectangleCorners(pts[0], pts[1], Calibration)));
        else if (pts.Count >= 2)
        {
            g.DrawLines(pen, View(pts));
            // With closeOnFirst, a dashed line previews the closing edge once three points, cursor
            // included, exist.
            if (_pick.CloseOnFirst && pts.Count >= 3)
                using (var dash = new Pen(pen.Color) { DashStyle = DashStyle.Dash }) g.DrawLine(dash, ToView(pts[^1]), ToView(pts[0]));
        }
        foreach (var v in View(_pick.Points)) g.FillRectangle(Brushes.RoyalBlue, v.X - 3, v.Y - 3, 6, 6);
        if (_snap is null) return;
        var c = ToView(_cursor);
        using var mark = new Pen(Color.LimeGreen, 2f);
        // Snap marks: a square for an end point, a cross for an intersection, and a circle for a
        // point on a member edge.
        if (_snap == SnapKind.Endpoint) g.DrawRectangle(mark, c.X - 6, c.Y - 6, 12, 12);
        else if (_snap == SnapKind.Intersection) { g.DrawLine(mark, c.X - 6, c.Y - 6, c.X + 6, c.Y + 6); g.DrawLine(mark, c.X - 6, c.Y + 6, c.X + 6, c.Y - 6); }
        else g.DrawEllipse(mark, c.X - 6, c.Y - 6, 12, 12);
    }

    // ---- mouse and keys -------------------------------------------------

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Taking focus on a click keeps the pick keys working after clicks elsewhere.
        Focus();
        if (Document is null) return;
        // A second press counts as a double click only on the spot of the first one.
        var near = Math.Abs(e.X - _lastPress.X) <= 4 && Math.Abs(e.Y - _lastPress.Y) <= 4;
        _lastPress = e.Location;
        // Clicks is rewritten to 2 only for a press within 4 pixels of the previous one; a far
        // second press counts as a new single click.
        e = new MouseEventArgs(e.Button, e.Clicks >= 2 && near ? 2 : 1, e.X, e.Y, e.Delta);
        // A middle-button drag pans in any mode; the scroll offset is stored as a positive value
        // for OnMouseMove.
        if (e.Button == MouseButtons.Middle) { _panFrom = e.Location; _panScroll = new Point(-AutoScrollPosition.X, -AutoScrollPosition.Y); return; }
        // Outside a pick, every button press goes to PageClicked with its page point.
        if (_pick is null) { PageClicked?.Invoke(ToPage(e.Location), e); return; }
        // A right click removes the last point.
        if (e.Button == MouseButtons.Right) { TakeBack(); return; }
        if (e.Button != MouseButtons.Left) return;
        // The second press of a double click ends an open pick instead of adding the same point again.
        if (e.Clicks >= 2) { if (_pick.Count == int.MaxValue) Finish(); return; }
        var p = SnapPoint(ToPage(e.Location));
        // Clicking within Tolerance of the first point, once Minimum points exist, closes the
        // shape without adding the click.
        if (_pick.CloseOnFirst && _pick.Points.Count >= _pick.Minimum && Distance(p, _pick.Points[0]) <= Tolerance) { Finish(); return; }
        _pick.Points.Add(p);
        // A fixed-count pick ends when its last point is in; open picks with int.MaxValue
        // practically never end here.
        if (_pick.Points.Count >= _pick.Count) Finish(); else ShowPickHint();
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_panFrom is { } from)
        {
            // The scroll offset moves against the drag so the page follows the pointer.
            AutoScrollPosition = new Point(_panScroll.X - (e.X - from.X), _panScroll.Y - (e.Y - from.Y));
            Invalidate();
        }
        if (_pick is null || Document is null) return;
        var had = _snap;
        _cursor = SnapPoint(ToPage(e.Location));
        // The hint is refreshed only when the snap kind changes.
        if (had != _snap) ShowPickHint();
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _panFrom = null;
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        if (Document is null) return;
        // Ctrl zooms around the pointer; the factors 1.25 and 0.8 undo each other.
        if (ModifierKeys.HasFlag(Keys.Control)) { ZoomAt(_zoom * (e.Delta > 0 ? 1.25 : 0.8), e.Location); return; }
        // Shift scrolls sideways; otherwise the wheel scrolls vertically by its delta in pixels,
        // such as 120 per notch. Wheel up scrolls toward the top.
        int dx = ModifierKeys.HasFlag(Keys.Shift) ? -e.Delta : 0, dy = dx == 0 ? -e.Delta : 0;
        AutoScrollPosition = new Point(-AutoScrollPosition.X + dx, -AutoScrollPosition.Y + dy);
        Invalidate();
    }

    /// <summary>
    /// These keys count as input keys so they reach OnKeyDown instead of being used for dialog
    /// navigation.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        (keyData & Keys.KeyCode) is Keys.Escape or Keys.Enter or Keys.Back or Keys.Home or Keys.End
            or Keys.PageUp or Keys.PageDown || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // These keys are taken only during a pick; otherwise the base handles them.
        if (_pick is not null && e.KeyCode is Keys.Escape or Keys.Back or Keys.Enter)
        {
            e.Handled = true;
            // Backspace removes a point, while Enter ends only open picks.
            if (e.KeyCode == Keys.Back) TakeBack();
            else if (e.KeyCode == Keys.Enter) { if (_pick.Count == int.MaxValue) Finish(); }
            else
            {
                CancelPick();
                // Unlike a call to CancelPick alone, Esc also raises PickCancelled.
                PickCancelled?.Invoke();
            }
            return;
        }
        base.OnKeyDown(e);
    }

    private void TakeBack()
    {
        // Nothing happens while no points are placed, and the pick stays open.
        if (_pick is null || _pick.Points.Count == 0) return;
        _pick.Points.RemoveAt(_pick.Points.Count - 1);
        ShowPickHint();
        Invalidate();
    }

    private void Finish()
    {
        var pick = _pick!;
        // With fewer than max(1, Minimum) points, the pick keeps running.
        if (pick.Points.Count < Math.Max(1, pick.Minimum)) return;
        // The pick is cleared before Done runs, so Done may start a new pick without it being
        // wiped.
        CancelPick();
        pick.Done(pick.Points);
    }

    private void ShowPickHint()
    {
        if (_pick is null) return;
        var snap = _snap switch
        {
            SnapKind.Endpoint => "　［スナップ：端点］",
            SnapKind.Intersection => "　［スナップ：交点］",
            SnapKind.OnLine => "　［スナップ：辺上］",
            _ => "",
        };
        // Hint receives the number of points placed so far, which is 0 for the first point.
        HintChanged?.Invoke(_pick.Hint(_pick.Points.Count) + "（Backspace で 1 点戻す・Esc で中止）" + snap);
    }

    // ---- snap -----------------------------------------------------------

    /// <summary>The PDF's line segments of the shown page, read once per page.</summary>
    private List<(PointF A, PointF B)> Segments()
    {
        var key = (Document!.Id, PageIndex);
        if (_segmentsKey != key)
        {
            // A null result is kept as an empty list, so the page is not read again.
            _segments = PdfiumPaths.ExtractSegments(Document.Bytes, PageIndex, 50000) ?? [];
            _segmentsKey = key;
        }
        return _segments;
    }

    /// <summary>
    /// Snaps to a PDF line end or a member corner, else to an intersection of nearby lines, else
    /// onto a member edge; the pointer stays where it is when nothing lies within the tolerance.
    /// </summary>
    private PointF SnapPoint(PointF p)
    {
        _snap = null;
        // With snapping off, the point is returned as is and _snap stays null.
        if (!Snap) return p;
        double tol = Tolerance;
        var edges = new List<(PointF A, PointF B)>();
        foreach (var m in VisibleMembers)
        {
            var o = OutlineOf(m);
            // Member outline edges, closing each ring back to its first point.
            for (int i = 0; i < o.Count; i++) edges.Add((o[i], o[(i + 1) % o.Count]));
        }
        // At most 200 segments near the pointer are kept, which bounds the pairwise intersection
        // test below to 19,900 pairs.
        var near = Segments().Concat(edges).Where(s => DistanceToSegment(p, s.A, s.B) <= tol).Take(200).ToList();
        var ends = near.SelectMany(s => new[] { s.A, s.B }).Where(q => Distance(q, p) <= tol).ToList();
        // End points win over other snaps, nearest first.
        if (ends.Count > 0) { _snap = SnapKind.Endpoint; return ends.OrderBy(q => Distance(q, p)).First(); }
        var crossings = new List<PointF>();
        for (int i = 0; i < near.Count; i++)
            for (int j = i + 1; j < near.Count; j++)
                if (Intersection(near[i], near[j]) is { } x && Distance(x, p) <= tol) crossings.Add(x);
        if (crossings.Count > 0) { _snap = SnapKind.Intersection; return crossings.OrderBy(q => Distance(q, p)).First(); }
        var edge = edges.Where(s => DistanceToSegment(p, s.A, s.B) <= tol).OrderBy(s => DistanceToSegment(p, s.A, s.B)).ToList();
        if (edge.Count == 0) return p;
        _snap = SnapKind.OnLine;
        var (a, b) = edge[0];
        // Projects p onto the nearest edge's line: for a = (0, 0), b = (10, 0) and p = (4, 2), t =
        // 0.4 gives (4, 0).
        double dx = b.X - a.X, dy = b.Y - a.Y, t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / (dx * dx + dy * dy);
        return new PointF((float)(a.X + t * dx), (float)(a.Y + t * dy));
    }

    private static PointF? Intersection((PointF A, PointF B) s, (PointF A, PointF B) t)
    {
        // Treats the segments as s.A + u·r and t.A + v·q, where d is the cross product of r and q.
        double rx = s.B.X - s.A.X, ry = s.B.Y - s.A.Y, qx = t.B.X - t.A.X, qy = t.B.Y - t.A.Y;
        double d = rx * qy - ry * qx;
        // Parallel or nearly parallel segments have no single crossing.
        if (Math.Abs(d) < 1e-9) return null;
        double u = ((t.A.X - s.A.X) * qy - (t.A.Y - s.A.Y) * qx) / d, v = ((t.A.X - s.A.X) * ry - (t.A.Y - s.A.Y) * rx) / d;
        // Both parameters must lie in 0..1, with a small slack so that crossings at end points
        // count. For (0, 0)-(10, 0) and (5, -5)-(5, 5), d = 100 and u = v = 0.5, so the crossing
        // is (5, 0).
        return u is < -1e-6 or > 1 + 1e-6 || v is < -1e-6 or > 1 + 1e-6 ? null
            : new PointF((float)(s.A.X + u * rx), (float)(s.A.Y + u * ry));
    }

    /// <summary>
    /// The state of one pick: Count is the number of points to collect, int.MaxValue for open
    /// picks, and Points fills as the user clicks before it goes to Done.
    /// </summary>
    private sealed record Pick(int Count, Func<int, string> Hint, Action<List<PointF>> Done, PickShape Shape,
        int Minimum, bool CloseOnFirst)
    {
        public List<PointF> Points { get; } = [];
    }
}
