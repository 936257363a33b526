/*
 * Reads one PDF page through PDFium's native API and flattens the paths it reaches into straight
 * line segments in display coordinates. ExtractSegments pins the byte array, opens the document
 * and page, and hands each top-level object to WalkObject. WalkObject descends into form objects
 * up to depth 8, multiplying their matrices into the accumulated transform. Path points are mapped
 * through that transform and then ExtractState.ToDisplay, and cubic Béziers are cut into eight
 * chords. ExtractState collects the segments, drops near-zero lengths and reports Full at
 * maxSegments so the walking loops stop.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace ConcreteHelper.App.Pdf;

/// <summary>
/// PDFium のネイティブ API を P/Invoke で直接叩いてパス（線）の座標を抜き出す。
/// 戻り値はすべて「紙面座標（表示座標）」で、回転補正と基準寸法に依存しない分析用の素材。
/// </summary>
internal static class PdfiumPaths
{
    /// <summary>
    /// Matches PDFium's six-float matrix layout so it can be filled through an out parameter; a
    /// point maps as x' = A·x + C·y + E and y' = B·x + D·y + F.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FS_MATRIX
    {
        /// <summary>
        /// Multiply applies this matrix first and outer second: a translation with E = 10 followed
        /// by an outer scale A = D = 2 yields E = 20, so x = 0 lands at 20.
        /// </summary>
        public float A, B, C, D, E, F;

        /// <summary>点にこの行列を作用させる。</summary>
        public readonly PointF Transform(PointF p) =>
            new(A * p.X + C * p.Y + E, B * p.X + D * p.Y + F);

        /// <summary>自分 → outer の順で作用させる（転置規約・outer は右から掛ける）。</summary>
        public readonly FS_MATRIX Multiply(in FS_MATRIX outer) => new()
        {
            A = A * outer.A + B * outer.C,
            B = A * outer.B + B * outer.D,
            C = C * outer.A + D * outer.C,
            D = C * outer.B + D * outer.D,
            E = E * outer.A + F * outer.C + outer.E,
            F = E * outer.B + F * outer.D + outer.F
        };

        public static FS_MATRIX Identity => new() { A = 1, D = 1 };
    }

    private const int FPDF_PAGEOBJ_PATH = 2;
    private const int FPDF_PAGEOBJ_FORM = 5;
    private const int FPDF_SEGMENT_LINETO = 0, FPDF_SEGMENT_BEZIERTO = 1, FPDF_SEGMENT_MOVETO = 2;
    /// <summary>
    /// Each cubic Bézier becomes this many straight chords.
    /// </summary>
    private const int BezierSteps = 8;
    /// <summary>紙面座標をこの比率でスケールして PageToDevice に渡す（ピクセルを詰めない）。</summary>
    private const int DeviceScale = 64;

    [DllImport("pdfium.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern nint FPDF_LoadMemDocument(nint data, int size, nint password);
    [DllImport("pdfium.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern void FPDF_CloseDocument(nint document);
    [DllImport("pdfium.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern nint FPDF_LoadPage(nint document, int pageIndex);
    [DllImport("pdfium.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern void FPDF_ClosePage(nint page);
    [DllImport("pdfium.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern double FPDF_GetPageWidth(nint page);
    [DllImport("pdfium.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern double FPDF_GetPageHeight(nint page);
    [DllImport("pdfium.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern void FPDF_PageToDevice(nint page, int startX, int startY, int sizeX, int sizeY,
        int rotate, double pageX, double pageY, out int deviceX, out int deviceY);
    [DllImport("pdfium.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFPage_CountObjects(nint page);
    [DllImport("pdfium.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern nint FPDFPage_GetObject(nint page, int index);
    [DllImport("pdfium.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFPageObj_GetType(nint pageObject);
    [DllImport("pdfium.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFPageObj_GetMatrix(nint pageObject, out FS_MATRIX matrix);
    [DllImport("pdfium.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFFormObj_CountObjects(nint formObject);
    [DllImport("pdfium.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern nint FPDFFormObj_GetObject(nint formObject, int index);
    [DllImport("pdfium.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFPath_CountSegments(nint pathObject);
    [DllImport("pdfium.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern nint FPDFPath_GetPathSegment(nint pathObject, int index);
    [DllImport("pdfium.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFPathSegment_GetPoint(nint segment, out float x, out float y);
    [DllImport("pdfium.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFPathSegment_GetType(nint segment);
    [DllImport("pdfium.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFPathSegment_GetClose(nint segment);

    /// <summary>指定ページのパスを線分として抜き出す。maxSegments 本で打ち切る。</summary>
    public static List<(PointF A, PointF B)>? ExtractSegments(byte[] pdfBytes, int pageIndex, int maxSegments)
    {
        // Pinned so the native loader gets a fixed address for the managed array while the
        // document is open; it is freed in the outermost finally, after the page and the document
        // are closed.
        var pin = GCHandle.Alloc(pdfBytes, GCHandleType.Pinned);
        try
        {
            // A zero handle means the load failed, and the method returns null rather than a list.
            var doc = FPDF_LoadMemDocument(pin.AddrOfPinnedObject(), pdfBytes.Length, IntPtr.Zero);
            if (doc == IntPtr.Zero) return null;
            try
            {
                var page = FPDF_LoadPage(doc, pageIndex);
                // An unloadable page also yields null, whereas an empty list means the page loaded
                // but produced no segments.
                if (page == IntPtr.Zero) return null;
                try
                {
                    // With maxSegments of zero or less, Full is already true, so no object is
                    // walked and an empty list comes back.
                    var state = new ExtractState(page, maxSegments);
                    int count = FPDFPage_CountObjects(page);
                    for (int i = 0; i < count && !state.Full; i++)
                        WalkObject(FPDFPage_GetObject(page, i), FS_MATRIX.Identity, state, 0);
                    return state.Segments;
                }
                finally { FPDF_ClosePage(page); }
            }
            finally { FPDF_CloseDocument(doc); }
        }
        finally { pin.Free(); }
    }

    /// <summary>
    /// オブジェクトを再帰的に走査する。parent は「上位の行列 → ページ座標」の累積行列で、
    /// オブジェクトの行列（FPDFPageObj_GetMatrix）は親オブジェクトの座標系の中を指す。
    /// </summary>
    private static void WalkObject(nint obj, FS_MATRIX parent, ExtractState state, int depth)
    {
        // Returns on a null handle, on nesting deeper than 8 levels, or once the collector is
        // full.
        if (obj == IntPtr.Zero || depth > 8 || state.Full) return;
        int type = FPDFPageObj_GetType(obj);

        if (type == FPDF_PAGEOBJ_FORM)
        {
            var m = FS_MATRIX.Identity;
            FPDFPageObj_GetMatrix(obj, out m);
            // The form's own matrix is applied before the parent's accumulated one, and the
            // product is passed down, so nested forms compose from the innermost outward.
            var toPage = m.Multiply(parent);
            int n = FPDFFormObj_CountObjects(obj);
            for (int i = 0; i < n && !state.Full; i++)
                WalkObject(FPDFFormObj_GetObject(obj, i), toPage, state, depth + 1);
            return;
        }
        // Only path objects contribute lines; all other object types are ignored.
        if (type != FPDF_PAGEOBJ_PATH) return;

        var pm = FS_MATRIX.Identity;
        FPDFPageObj_GetMatrix(obj, out pm);
        var matrix = pm.Multiply(parent);

        // Each path point goes from object space to page space through matrix, then to display
        // space through ToDisplay.
        PointF Map(float x, float y) => state.ToDisplay(matrix.Transform(new PointF(x, y)));

        int segments = FPDFPath_CountSegments(obj);
        PointF start = default, current = default;
        // Until a current point exists, a line-to or a completed curve only sets the current point
        // and emits no segment.
        bool have = false;
        var bezier = new List<PointF>(3);
        for (int i = 0; i < segments && !state.Full; i++)
        {
            var seg = FPDFPath_GetPathSegment(obj, i);
            // A segment whose point can't be read is skipped entirely, including its close flag.
            if (seg == IntPtr.Zero || FPDFPathSegment_GetPoint(seg, out float x, out float y) == 0) continue;
            int kind = FPDFPathSegment_GetType(seg);
            var p = Map(x, y);
            switch (kind)
            {
                case FPDF_SEGMENT_MOVETO:
                    // Starting a subpath discards any unfinished Bézier control points.
                    start = current = p; have = true; bezier.Clear();
                    break;
                case FPDF_SEGMENT_LINETO:
                    if (have) state.Add(current, p);
                    current = p; have = true;
                    break;
                case FPDF_SEGMENT_BEZIERTO:
                    // PDFium reports a cubic curve as three consecutive Bézier segments (two
                    // control points, then the end point), so the curve is emitted only when all
                    // three have arrived.
                    bezier.Add(p);
                    if (bezier.Count == 3)
                    {
                        if (have) AddBezier(state, current, bezier[0], bezier[1], bezier[2]);
                        current = bezier[2]; have = true;
                        bezier.Clear();
                    }
                    break;
            }
            // A close flag draws back to the subpath start: move to A, line to B, then line to C
            // with close set yields A-B, B-C and C-A.
            if (FPDFPathSegment_GetClose(seg) != 0 && have)
            {
                state.Add(current, start);
                current = start;
            }
        }
    }

    /// <summary>三次ベジェを短い直線へ分割する。</summary>
    private static void AddBezier(ExtractState state, PointF p0, PointF c1, PointF c2, PointF p3)
    {
        var prev = p0;
        for (int i = 1; i <= BezierSteps; i++)
        {
            // t runs from 1/8 to 1, so the first chord starts at p0 and the last ends exactly on
            // p3 (u = 0); at t = 0.5 the weights are 1/8, 3/8, 3/8 and 1/8.
            float t = i / (float)BezierSteps;
            float u = 1 - t;
            var next = new PointF(
                u * u * u * p0.X + 3 * u * u * t * c1.X + 3 * u * t * t * c2.X + t * t * t * p3.X,
                u * u * u * p0.Y + 3 * u * u * t * c1.Y + 3 * u * t * t * c2.Y + t * t * t * p3.Y);
            // Chords go through Add, so very short ones on tight curves are dropped.
            state.Add(prev, next);
            prev = next;
        }
    }

    private sealed class ExtractState
    {
        private readonly nint _page;
        private readonly int _deviceW, _deviceH;
        private readonly int _maxSegments;
        public readonly List<(PointF A, PointF B)> Segments;

        public ExtractState(nint page, int maxSegments)
        {
            _maxSegments = maxSegments;
            Segments = new List<(PointF, PointF)>();
            _page = page;
            // The device size is the page size in points times DeviceScale, so a 595 pt wide page
            // becomes 38080 device units.
            _deviceW = (int)Math.Round(FPDF_GetPageWidth(page) * DeviceScale);
            _deviceH = (int)Math.Round(FPDF_GetPageHeight(page) * DeviceScale);
        }

        /// <summary>
        /// Becomes true once the count reaches maxSegments; each walk loop checks it before taking
        /// another step.
        /// </summary>
        public bool Full => Segments.Count >= _maxSegments;

        public PointF ToDisplay(PointF user)
        {
            // Device coordinates are integers, so mapping at 64 times the page size and dividing
            // back keeps a resolution of 1/64 pt.
            FPDF_PageToDevice(_page, 0, 0, _deviceW, _deviceH, 0, user.X, user.Y, out int dx, out int dy);
            return new PointF(dx / (float)DeviceScale, dy / (float)DeviceScale);
        }

        public void Add(PointF a, PointF b)
        {
            float dx = a.X - b.X, dy = a.Y - b.Y;
            if (dx * dx + dy * dy < 0.0025f) return; // 0.05pt 未満の線分は捨てる
            Segments.Add((a, b));
        }
    }
}
