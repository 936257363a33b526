/*
 * Round-trips a project through ProjectFile, refuses unreadable or newer files, and opens the
 * shipped sample. BuildSample rebuilds in code the project the shipped sample holds. The
 * round-trip test also writes that project out when CONCRETEHELPER_SAMPLE_OUT names a path. The
 * round trip compares ids, names, order, points, settings, calibration and quantities. It then
 * saves the loaded project a second time and requires the same text.
 */
using ConcreteHelper.App.Import;
using ConcreteHelper.App.Model;
using ConcreteHelper.App.Pdf;
using ConcreteHelper.App.Project;

namespace ConcreteHelper.Tests;

public class ProjectFileTests
{
    private static readonly string Samples = Path.Combine(AppContext.BaseDirectory, "Samples");

    /// <summary>
    /// The sample project (Samples/sample.chp is this, saved): the 1:100 plan sample-plan.pdf with X1/Y1 at
    /// page (250, 405), six columns, four perimeter beams, a slab and a slab opening.
    /// </summary>
    private static ConcreteProject BuildSample()
    {
        // Page points per building millimetre at 1:100, the inverse of MmPerPt × 100.
        const float K = (float)(1 / PaperUnit.MmPerPt / 100);
        // Maps building millimetres to page points with X1/Y1 at (250, 405). Building +Y runs up
        // the page, so it is subtracted from page Y; At(0, 7000) lies 7000 × K points above 405.
        static PointF At(double x, double y) => new(250 + (float)x * K, 405 - (float)y * K);
        var p = new ConcreteProject();
        p.Info.Name = "サンプル物件";
        p.Info.Memo = "2 階床伏図 S=1/100。通り芯 X1–X3 が 6000 mm ピッチ、Y1–Y2 が 7000 mm。";
        var doc = PdfDocumentSource.Load(Path.Combine(Samples, "sample-plan.pdf"));
        p.AddDrawing(doc);
        var cal = p.GetOrCreateCalibration(doc, 0);
        cal.SetReference(CalibrationAxis.X, At(0, 0), At(12000, 0), 12000);
        cal.SetReference(CalibrationAxis.Y, At(0, 0), At(0, 7000), 7000);
        // The page origin and 12000 mm along X tie the page to building coordinates, which the
        // round trip later checks through IsAligned.
        cal.SetAlignment(new AlignmentAnchor { Page = At(0, 0) }, new AlignmentAnchor { Page = At(12000, 0), XMm = 12000 });

        Member Add(string template, ShapeKind shape, string floor, params PointF[] points)
        {
            var m = new Member { DrawingId = doc.Id, Shape = shape, ConcreteGradeId = p.DefaultGradeId };
            m.Points.AddRange(points);
            p.Templates.First(t => t.Name == template).ApplyTo(m);
            m.FloorId = p.Floors.First(f => f.Name == floor).Id;
            // The kind is read after ApplyTo, since the member is created without a KindId.
            m.Name = p.NextMemberName(p.FindKind(m.KindId)!);
            p.AddMember(m);
            return m;
        }
        // Six 600 mm square columns, each centred ±300 mm on one of the 3 × 2 grid points.
        foreach (var y in new[] { 0, 7000 })
            foreach (var x in new[] { 0, 6000, 12000 })
                Add("柱 600角", ShapeKind.Rectangle, "1F", [.. MemberGeometry.RectangleCorners(At(x - 300, y - 300), At(x + 300, y + 300), cal)]);
        Add("大梁 400×600", ShapeKind.Band, "2F", At(0, 0), At(12000, 0));
        Add("大梁 400×600", ShapeKind.Band, "2F", At(0, 7000), At(12000, 7000));
        Add("大梁 400×600", ShapeKind.Band, "2F", At(0, 0), At(0, 7000));
        Add("大梁 400×600", ShapeKind.Band, "2F", At(12000, 0), At(12000, 7000));
        Add("スラブ t=150", ShapeKind.Rectangle, "2F", [.. MemberGeometry.RectangleCorners(At(0, 0), At(12000, 7000), cal)]);
        // A 1500 × 1000 mm opening in the slab, renamed and flagged as a void after the template
        // is applied.
        var opening = Add("スラブ t=150", ShapeKind.Rectangle, "2F", [.. MemberGeometry.RectangleCorners(At(1500, 4500), At(3000, 5500), cal)]);
        opening.Name = p.NextVoidName();
        opening.IsVoid = true;
        return p;
    }

    [Fact]
    public void SavedProjectOpensWithSameContentAndQuantities()
    {
        var project = BuildSample();
        project.ToleranceMm = 2;
        project.Kinds[0].Color = Color.FromArgb(10, 20, 30, 40);
        // A nearly level skew, set so the reload can check SkewB.
        project.GetOrCreateCalibration(project.Drawings[0], 0).SetSkew(new PointF(0, 0), new PointF(800, 1));
        var first = Path.GetTempFileName();
        var second = Path.GetTempFileName();
        try
        {
            // Set CONCRETEHELPER_SAMPLE_OUT to write the shipped sample (after a model change) from BuildSample.
            if (Environment.GetEnvironmentVariable("CONCRETEHELPER_SAMPLE_OUT") is { Length: > 0 } sample)
                ProjectFile.Save(BuildSample(), sample);
            ProjectFile.Save(project, first);
            var loaded = ProjectFile.Load(first);
            // A freshly loaded project is not dirty and keeps the path it came from.
            Assert.False(loaded.Dirty);
            Assert.Equal(first, loaded.Path);
            Assert.Equal(project.Members.Select(m => (m.Id, m.Name, m.Order)), loaded.Members.Select(m => (m.Id, m.Name, m.Order)));
            Assert.Equal(project.Members[0].Points, loaded.Members[0].Points);
            Assert.Equal(2, loaded.ToleranceMm);
            Assert.Equal(Color.FromArgb(10, 20, 30, 40).ToArgb(), loaded.Kinds[0].Color.ToArgb());
            var cal = loaded.TryGetCalibration(loaded.Drawings[0], 0)!;
            Assert.True(cal.IsAligned);
            Assert.Equal(new PointF(800, 1), cal.SkewB);

            QuantityCalculator before = new(project), after = new(loaded);
            Assert.Equal(before.ProjectNetM3(), after.ProjectNetM3(), 9);
            Assert.Equal(before.ProjectFormworkM2(), after.ProjectFormworkM2(), 9);
            // Everything else: saving the loaded project again writes the same file.
            ProjectFile.Save(loaded, second);
            // Compares the whole text, so any value not written back the same way fails the test.
            Assert.Equal(File.ReadAllText(first), File.ReadAllText(second));
        }
        finally { File.Delete(first); File.Delete(second); }
    }

    [Fact]
    public void NewerOrUnreadableFileIsRefused()
    {
        var path = Path.GetTempFileName();
        try
        {
            // Version 4 must be refused with a message containing 新しい版; version 3 with a string
            // where ToleranceMm wants a number must fail as well.
            File.WriteAllText(path, "{\"FormatVersion\": 4, \"Project\": {}}");
            Assert.Contains("新しい版", Assert.Throws<InvalidDataException>(() => ProjectFile.Load(path)).Message);
            File.WriteAllText(path, "{\"FormatVersion\": 3, \"Project\": {\"ToleranceMm\": \"x\"}}");
            Assert.Throws<InvalidDataException>(() => ProjectFile.Load(path));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ShippedSampleOpensWithQuantities()
    {
        var project = ProjectFile.Load(Path.Combine(Samples, "sample.chp"));
        var calculator = new QuantityCalculator(project);
        // 6 columns + 4 beams + 1 slab + 1 opening = 12 members.
        Assert.Equal(12, project.Members.Count);
        Assert.True(calculator.ProjectNetM3() > 0);
        Assert.True(calculator.ProjectFormworkM2() > 0);
        // Single throws unless exactly one void exists; its gross volume must be positive.
        Assert.True(calculator.Of(project.Voids.Single()).GrossM3 > 0);
    }
}
