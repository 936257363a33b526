/*
 * Exercises member geometry, volume and formwork, rebar, copying between pages, reordering and the
 * view canvas against one project that holds a two-page drawing. The constructor registers the
 * drawing before any test runs. Most tests call Calibrated before Add, so the new member's points
 * can be measured. Add builds a member on the floor at level 0 and registers it with the project.
 * Some tests call private MainForm methods by name through reflection, so renaming those methods
 * fails the tests at run time rather than at build time.
 */
using System.Reflection;
using ConcreteHelper.App;
using ConcreteHelper.App.Forms;
using ConcreteHelper.App.Model;
using ConcreteHelper.App.Pdf;
using ConcreteHelper.App.Project;

namespace ConcreteHelper.Tests;

public class MemberTests
{
    private readonly ConcreteProject _project = new();
    /// <summary>
    /// Both pages are 842 × 595 points; page index 1 serves the tests that need a second page.
    /// </summary>
    private readonly PdfDocumentSource _doc = new() { DisplayName = "plan", PageSizes = [new SizeF(842, 595), new SizeF(842, 595)] };

    /// <summary>
    /// Adds the drawing to the project before any calibration or member refers to _doc.Id.
    /// </summary>
    public MemberTests() => _project.AddDrawing(_doc);

    /// <summary>Page calibrated at 10 mm per point (1 pt = 10 mm on both axes).</summary>
    private PageCalibration Calibrated(int page = 0)
    {
        var cal = _project.GetOrCreateCalibration(_doc, page);
        // A 100 pt reference measured as 1000 mm gives 10 mm per point, so Rect(0, 0, 600, 400)
        // later measures 6 m × 4 m.
        cal.SetReference(CalibrationAxis.X, new PointF(0, 0), new PointF(100, 0), 1000);
        return cal;
    }

    private Member Add(string kind, ShapeKind shape, IEnumerable<PointF> points, double heightMm, LevelBasis basis = LevelBasis.Bottom,
        bool isVoid = false, int page = 0)
    {
        // Kind and floor are looked up by name and by level in the project's own lists; First
        // throws if none matches.
        var m = new Member
        {
            DrawingId = _doc.Id, PageIndex = page, Shape = shape, IsVoid = isVoid, HeightMm = heightMm, Basis = basis,
            KindId = _project.Kinds.First(k => k.Name == kind).Id, FloorId = _project.Floors.First(f => f.LevelMm == 0).Id,
        };
        m.Points.AddRange(points);
        _project.AddMember(m);
        return m;
    }

    /// <summary>
    /// Passes no calibration, so the corners are worked from the two opposite points without a
    /// skew.
    /// </summary>
    private static List<PointF> Rect(float x0, float y0, float x1, float y1) => MemberGeometry.RectangleCorners(new(x0, y0), new(x1, y1), null);

    [Fact]
    public void RectangleSquareToSkewGivesHandWorkedVolume()
    {
        // Skew 3-4-5, 500 pt along it = 5 m; the picked corners are 200 × 100 pt apart along the turned axes = 2 m × 1 m.
        var cal = _project.GetOrCreateCalibration(_doc, 0);
        cal.SetSkew(new PointF(0, 0), new PointF(400, 300));
        cal.SetReference(CalibrationAxis.X, new PointF(0, 0), new PointF(400, 300), 5000);
        // RotateBack turns the point given along the skewed axes back onto the page, so the far
        // corner sits 200 pt along the 3-4-5 line and 100 pt across it: 2 m × 1 m at 10 mm per
        // point.
        var corners = MemberGeometry.RectangleCorners(new PointF(0, 0), cal.RotateBack(new PointF(200, 100)), cal);
        var column = Add("柱", ShapeKind.Rectangle, corners, 3000);
        // A 2 m × 1 m footprint times a 3 m height gives 6 m³.
        Assert.Equal(6.0, new QuantityCalculator(_project).Of(column).NetM3, 6);
    }

    [Fact]
    public void VoidInsideSlabLowersItsNetVolume()
    {
        Calibrated();
        var slab = Add("スラブ", ShapeKind.Rectangle, Rect(0, 0, 600, 400), 150, LevelBasis.Top);
        // The void has no parent member, yet the slab's net volume is expected to lose it.
        Add("スラブ", ShapeKind.Rectangle, Rect(100, 100, 300, 200), 150, LevelBasis.Top, isVoid: true);
        // 6 m × 4 m × 0.15 m less the 2 m × 1 m opening.
        Assert.Equal(3.6 - 0.3, new QuantityCalculator(_project).Of(slab).NetM3, 6);
    }

    [Fact]
    public void SlabRebarDeductsParentlessOpening()
    {
        Calibrated();
        var slab = Add("スラブ", ShapeKind.Rectangle, Rect(0, 0, 600, 400), 150, LevelBasis.Top);
        var opening = Add("スラブ", ShapeKind.Rectangle, Rect(100, 100, 300, 200), 150, LevelBasis.Top, isVoid: true);
        Assert.Null(opening.ParentMemberId);
        // Exactly one opening must be deductible; its 200 × 100 pt size reads back in millimetres
        // at 10 mm per point.
        var size = Assert.Single(new RebarCalculator(_project).DeductibleOpeningsOf(slab));
        Assert.Equal(2000, size.LengthMm, 3);
        Assert.Equal(1000, size.HeightMm, 3);
    }

    /// <summary>A wall 6 m long, 180 thick, 3 m high with a 900 × 2000 opening 1 m from its start, as AddWallOpening lays it.</summary>
    private (Member Wall, Member Opening) WallWithOpening(PageCalibration cal)
    {
        // The centreline runs 600 pt along y = 300, which is 6000 mm at 10 mm per point.
        var wall = Add("壁", ShapeKind.Band, [new PointF(100, 300), new PointF(700, 300)], 3000);
        wall.WidthMm = 180;
        var opening = Add("壁", ShapeKind.Band, MemberGeometry.WallOpeningCenterline(wall, 1000, 900, cal), 2000, isVoid: true);
        opening.ParentMemberId = wall.Id;
        opening.WidthMm = wall.WidthMm;
        opening.OffsetMm = 1000;
        opening.OpeningWidthMm = 900;
        opening.LevelMm = 800;
        return (wall, opening);
    }

    [Fact]
    public void WallOpeningLowersWallByTheHole()
    {
        var (wall, _) = WallWithOpening(Calibrated());
        // 3.24 m³ of wall less 0.324 m³ of hole leaves 2.916 m³.
        Assert.Equal(6 * 0.18 * 3 - 0.9 * 2.0 * 0.18, new QuantityCalculator(_project).Of(wall).NetM3, 6);
    }

    [Fact]
    public void WallOpeningOnTurnedPageTakesItsFacesOffTheFormworkWhereverItLies()
    {
        // A page at 1:100 turned by 1°; a wall 200 thick, 5400 long, 3000 high drawn along its grid.
        var cal = _project.GetOrCreateCalibration(_doc, 0);
        cal.SetSkew(new PointF(100, 100), new PointF(499.93908f, 106.98096f));
        // The skew line, 400 pt long, is the reference, measured as 400 pt of paper at a scale of
        // 1:100.
        cal.SetReference(CalibrationAxis.X, cal.SkewA!.Value, cal.SkewB!.Value, 400 * PaperUnit.MmPerPt * 100);
        var wall = Add("壁", ShapeKind.Band, [new PointF(150, 200), new PointF(303.04761f, 202.67144f)], 3000);
        wall.WidthMm = 200;
        // The opening starts with no points; the test relies on PlaceOpening to lay them out from
        // its parent, offset and width.
        var opening = Add("壁", ShapeKind.Band, [], 1100, isVoid: true);
        (opening.ParentMemberId, opening.OpeningWidthMm, opening.LevelMm) = (wall.Id, 1650, 900);
        // A private static method reached by name; the null-forgiving operator turns a rename into
        // a NullReferenceException.
        var place = typeof(MainForm).GetMethod("PlaceOpening", BindingFlags.NonPublic | BindingFlags.Static)!;

        // Near the start, middle and far end of the 5400 mm wall, so every offset must give the
        // same quantities.
        foreach (var offset in new[] { 300.0, 1700, 2500 })
        {
            opening.OffsetMm = offset;
            place.Invoke(null, [opening, wall, cal]);
            var calculator = new QuantityCalculator(_project);
            // Volume: 3.24 m³ less 1.65 × 1.1 × 0.2 = 0.363 m³. The formwork base of 33.6 m² is
            // two 5.4 × 3 faces plus two 0.2 × 3 ends.
            Assert.Equal(5.4 * 0.2 * 3 - 1.65 * 1.1 * 0.2, calculator.Of(wall).NetM3, 4);
            // Both faces and ends (33.6 m²) lose 1.65 × 1.1 twice and gain the jambs and head.
            Assert.Equal(33.6 - 2 * 1.65 * 1.1 + 2 * 0.2 * 1.1 + 1.65 * 0.2, calculator.FormworkOf(wall).TotalM2, 3);
        }
    }

    [Fact]
    public void TrialReordersMembersOnTheFirstPageOnly()
    {
        using var form = new MainForm(null);
        // Invokes a private instance method of the form by name; the call throws if no method has
        // that name.
        void Call(string name, params object[] args) => typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, args);
        Call("SetProject", _project);
        // Page 1 is tried before page 0, and each pass adds its own two columns on that page.
        foreach (var page in new[] { 1, 0 })
        {
            var (a, b) = (Add("柱", ShapeKind.Rectangle, Rect(0, 0, 10, 10), 3000, page: page), Add("柱", ShapeKind.Rectangle, Rect(20, 0, 30, 10), 3000, page: page));
            Call("GoToPage", page);
            Call("SelectMembers", new List<Member> { a });
            // Moves the selection by one place; the test expects this to take effect on page 0
            // only.
            Call("MoveSelected", 1, false);
            // Page 0 ends as b, a; page 1 keeps a, b.
            Assert.Equal(page == 0 ? [b, a] : new[] { a, b }, _project.Members.Where(m => m.PageIndex == page));
        }
    }

    [Fact]
    public void CopyOntoAlignedPageMapsPointsAndKeepsOpeningLinked()
    {
        var from = Calibrated();
        var to = Calibrated(1);
        // The same grid point (building 0,0 / 6000,0) sits 50 pt further right on page 2.
        Assert.True(from.SetAlignment(new AlignmentAnchor { Page = new PointF(100, 300) },
            new AlignmentAnchor { Page = new PointF(700, 300), XMm = 6000 }));
        // Page 1's anchors are page 0's moved 50 pt right, so a copied point gains 50 pt in X.
        Assert.True(to.SetAlignment(new AlignmentAnchor { Page = new PointF(150, 300) },
            new AlignmentAnchor { Page = new PointF(750, 300), XMm = 6000 }));
        // The wall is laid out against page 0's calibration and starts at the building origin
        // (100, 300).
        var (wall, opening) = WallWithOpening(from);

        // Clones onto page 1, mapping points through both alignments; the opening's parent is in
        // the same list, and no clone is expected to lose its link.
        var clones = MemberCopy.Clone([wall, opening], _doc, 1, null, from, to, out int unlinked);

        Assert.Equal(0, unlinked);
        Assert.Equal(150, clones[0].Points[0].X, 3);
        Assert.Equal(300, clones[0].Points[0].Y, 3);
        // The opening's first point sits 1000 mm, or 100 pt, past the wall's start at 100, then 50
        // pt further: 250.
        Assert.Equal(250, clones[1].Points[0].X, 3);
        // The cloned opening points at the cloned wall, not at the original.
        Assert.Equal(clones[0].Id, clones[1].ParentMemberId);
        Assert.All(clones, c => Assert.Equal(1, c.PageIndex));
    }

    [Fact]
    public void FaceGivenAnotherTypeMovesItsArea()
    {
        Calibrated();
        // A 2 m × 1 m column, 3 m high, has 2 × (2 + 1) × 3 = 18 m² of sides.
        var column = Add("柱", ShapeKind.Rectangle, Rect(0, 0, 200, 100), 3000);
        var plain = _project.OrderedFormworkTypes.First();
        // Needs at least two formwork types in the new project; ElementAt throws otherwise.
        var exposed = _project.OrderedFormworkTypes.ElementAt(1);
        // Face 0 is the first edge, 2 m long: 2 × 3 = 6 m² of the 18 m² of sides.
        column.FaceFormworkTypes.Add(new FaceFormwork(0, exposed.Id));

        var rows = QuantitySummary.ByFormworkType(_project, new QuantityCalculator(_project));
        // The plain type keeps 18 − 6 = 12 m².
        Assert.Equal(12, rows.Single(r => r.Type == plain.Name).TotalM2, 6);
        Assert.Equal(6, rows.Single(r => r.Type == exposed.Name).TotalM2, 6);
    }

    [Fact]
    public void SpotsOnSlabAddTheirMass()
    {
        Calibrated();
        var slab = Add("スラブ", ShapeKind.Rectangle, Rect(0, 0, 600, 400), 150, LevelBasis.Top);
        var kind = new RebarSpotKind { Name = "開口補強", Size = "D13", BarsPerSpot = 4, LengthMm = 1500 };
        _project.RebarSpotKinds.Add(kind);
        var rebar = new RebarCalculator(_project);
        // Mass before the spots, so the difference holds only what the spots add.
        double before = rebar.MassKgOf(slab);
        Assert.True(rebar.CanPlaceSpots(slab));
        slab.RebarSpots.Add(new RebarSpot { KindId = kind.Id, Point = new PointF(50, 50) });
        slab.RebarSpots.Add(new RebarSpot { KindId = kind.Id, Point = new PointF(550, 50) });
        // D13 weighs 0.995 kg/m: 2 spots × 4 bars × 1.5 m.
        Assert.Equal(2 * 4 * 1.5 * 0.995, rebar.MassKgOf(slab) - before, 2);
    }

    [Fact]
    public void TurnedViewShowsSkewLevelAndPicksPagePoints()
    {
        // A calibration standing alone, outside the project, used only to set the skew.
        var cal = new PageCalibration();
        cal.SetSkew(new PointF(100, 100), new PointF(500, 130));
        // RotateWithSkew turns the view so the skew line from (100, 100) to (500, 130) lies level.
        using var canvas = new PdfCanvas { Size = new Size(900, 700), Calibration = cal, RotateWithSkew = true };
        canvas.ShowPage(_doc, 0);
        Assert.Equal(canvas.ToView(cal.SkewA!.Value).Y, canvas.ToView(cal.SkewB!.Value).Y, 2);
        // A view point taken back to the page lands on the starting page point within 0.01.
        var back = canvas.ToPage(canvas.ToView(new PointF(300, 200)));
        Assert.Equal(300, back.X, 2);
        Assert.Equal(200, back.Y, 2);
    }
}
