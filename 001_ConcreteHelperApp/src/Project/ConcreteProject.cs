/*
 * Holds the whole in-memory state of an open project: the drawings, a calibration per (drawing,
 * page), the members traced on them, and editable lists of floors, kinds, grades, formwork types,
 * zones, adjustments and rebar settings that start from their defaults. The lookup methods resolve
 * a member's grade, formwork type, rebar template and steel from stored ids. Most of them fall
 * back to a project default, so an id that no longer matches still yields a value. The drawing and
 * member mutators call MarkDirty, and Dirty stays set until ClearDirty is called. Move operations
 * rewrite each member's Order to match its list position.
 */
using ConcreteHelper.App.Model;
using ConcreteHelper.App.Pdf;
using ConcreteHelper.Quantity;

namespace ConcreteHelper.App.Project;

/// <summary>In-memory state of an open .chp file.</summary>
public sealed class ConcreteProject
{
    public const int FormatVersion = 3;
    public const string Extension = ".chp";
    public const string Filter = "建築コンクリートヘルパー ファイル (*.chp)|*.chp";

    /// <summary>
    /// Drawings in the order they were added; DisplayName uses the first one as a fallback title.
    /// </summary>
    private readonly List<PdfDocumentSource> _drawings = [];
    /// <summary>
    /// Keyed by drawing id and page index, so each page of each drawing has at most one
    /// calibration; RemoveDrawing drops all entries for a drawing.
    /// </summary>
    private readonly Dictionary<(Guid Drawing, int Page), PageCalibration> _calibrations = [];
    /// <summary>
    /// List position is the display order; Renumber keeps each member's Order equal to its index
    /// after a move.
    /// </summary>
    private readonly List<Member> _members = [];

    public ProjectInfo Info { get; } = new();
    public List<Floor> Floors { get; } = Floor.Defaults();
    public List<MemberKind> Kinds { get; } = MemberKind.Defaults();
    public List<ConcreteGrade> Grades { get; } = ConcreteGrade.Defaults();
    public List<FormworkType> FormworkTypes { get; } = FormworkType.Defaults();
    public List<PourZone> PourZones { get; } = PourZone.Defaults();
    public List<FormworkAdjustment> FormworkAdjustments { get; } = [];
    public List<ConcreteAdjustment> ConcreteAdjustments { get; } = [];
    public List<RebarAdjustment> RebarAdjustments { get; } = [];
    public List<MemberTemplate> Templates { get; } = [];
    public List<OpeningTemplate> OpeningTemplates { get; } = OpeningTemplate.Defaults();
    /// <summary>鉄筋：鋼材の種類</summary>
    public List<RebarSteel> RebarSteels { get; } = RebarSteel.Defaults();
    /// <summary>鉄筋：符号ごとの単位質量</summary>
    public List<RebarTemplate> RebarTemplates { get; } = [];
    /// <summary>鉄筋：その他の鉄筋の種類</summary>
    public List<RebarSpotKind> RebarSpotKinds { get; } = RebarSpotKind.Defaults();
    public RebarSettings Rebar { get; } = new();
    /// <summary>許容差(mm)。</summary>
    public double ToleranceMm { get; set; } = 1.0;
    /// <summary>Void として数える最小の面積(m²)。</summary>
    public double MinVoidFaceAreaM2 { get; set; } = 0.5;
    public bool CountUndergroundSides { get; set; } = true;
    public double GlLevelMm { get; set; }

    public bool CountGroundContactBottom { get; set; }
    /// <summary>グレードごとのロス率が無いとき使う既定の打設ロス率。</summary>
    public double ConcreteLossRate { get; set; } = 1.03;
    /// <summary>発注量は、この単位で切り上げる。0 は切り上げない。</summary>
    public double OrderRoundingM3 { get; set; } = 0.5;
    public double FormworkMultiplier { get; set; } = 1.0;
    /// <summary>新規部材のグレード。</summary>
    public Guid DefaultGradeId { get; set; }

    /// <summary>
    /// Field initializers have already filled Kinds, FormworkTypes, Grades and RebarSteels. The [0]
    /// indexing below therefore assumes each Defaults() list is non-empty and would throw
    /// otherwise.
    /// </summary>
    public ConcreteProject()
    {
        this.Templates.AddRange(MemberTemplate.Defaults(this.Kinds));
        var firstType = this.FormworkTypes[0];
        // Every default kind starts out pointing at the first formwork type in list order, not the
        // one with the lowest Order.
        foreach (var kind in this.Kinds)
        {
            kind.DefaultFormworkTypeId = firstType.Id;
        }

        this.DefaultGradeId = this.Grades[0].Id;

        this.RebarTemplates.AddRange(RebarTemplate.Defaults(this.Kinds));
        this.Rebar.DefaultSteelId = this.RebarSteels[0].Id;
    }

    public string? Path { get; set; }
    public bool Dirty { get; private set; }
    public void MarkDirty() => this.Dirty = true;
    public void ClearDirty() => this.Dirty = false;

    /// <summary>
    /// Fallback chain for the title: project name if set, else the file name without extension,
    /// else the first drawing's name, else a fixed placeholder.
    /// </summary>
    public string DisplayName =>
        this.Info.Name.Length > 0 ? this.Info.Name
        : this.Path is not null ? System.IO.Path.GetFileNameWithoutExtension(this.Path)
        : this._drawings.Count > 0 ? this._drawings[0].DisplayName
        : "無題";

    public IReadOnlyList<PdfDocumentSource> Drawings => this._drawings;
    public IReadOnlyList<Member> Members => this._members;
    public IEnumerable<Member> ConcreteMembers => this._members.Where(m => !m.IsVoid);
    public IEnumerable<Member> Voids => this._members.Where(m => m.IsVoid);

    public void AddDrawing(PdfDocumentSource doc)
    {
        this._drawings.Add(doc);
        this.MarkDirty();
    }

    /// <summary>
    /// Removes the drawing together with everything that depends on it: its page calibrations and
    /// every member traced on it.
    /// </summary>
    public void RemoveDrawing(PdfDocumentSource doc)
    {
        this._drawings.Remove(doc);
        // ToList snapshots the matching keys first, because removing from the dictionary while
        // enumerating Keys would throw.
        foreach (var key in this._calibrations.Keys.Where(k => k.Drawing == doc.Id).ToList())
        {
            this._calibrations.Remove(key);
        }

        this._members.RemoveAll(m => m.DrawingId == doc.Id);
        this.MarkDirty();
    }

    public PageCalibration? TryGetCalibration(PdfDocumentSource? doc, int page)
        => doc is not null && this._calibrations.TryGetValue((doc.Id, page), out var c) ? c : null;

    /// <summary>
    /// Unlike TryGetCalibration, this inserts an empty calibration on first access, so merely
    /// opening a page for calibration adds an entry.
    /// </summary>
    public PageCalibration GetOrCreateCalibration(PdfDocumentSource doc, int page)
    {
        var key = (doc.Id, page);
        if (!this._calibrations.TryGetValue(key, out var c))
        {
            this._calibrations[key] = c = new PageCalibration();
        }

        return c;
    }

    // ---- coordinates -------------------------------------------------

    public CoordinateSpace SpaceOf(PdfDocumentSource doc, int page)
    {
        // Pages whose calibration is aligned share the single Building space; any other page gets
        // its own space, identified by drawing id and page index.
        var c = this.TryGetCalibration(doc, page);
        return c is not null && c.IsAligned ? CoordinateSpace.Building : new CoordinateSpace(doc.Id, page);
    }

    /// <summary>
    /// Without a calibration the page maps through the identity transform.
    /// </summary>
    public BuildingTransform TransformFor(PdfDocumentSource doc, int page)
        => this.TryGetCalibration(doc, page)?.Transform ?? BuildingTransform.Identity;

    public int AlignedPageCount => this._calibrations.Values.Count(c => c.IsAligned);

    /// <summary>合わせた全ページの基準点。同じ位置のものは一つにまとめる。</summary>
    public IEnumerable<AlignmentAnchor> KnownAnchors
        => this._calibrations.Values
            .Where(c => c.IsAligned)
            .SelectMany(c => new[] { c.Alignment!.First, c.Alignment.Second })
            .GroupBy(a => (a.XMm, a.YMm))
            .Select(g => g.First());

    public Floor? FindFloor(Guid id) => this.Floors.FirstOrDefault(f => f.Id == id);
    public MemberKind? FindKind(Guid id) => this.Kinds.FirstOrDefault(k => k.Id == id);
    public IEnumerable<Floor> OrderedFloors => this.Floors.OrderBy(f => f.Order).ThenBy(f => f.LevelMm);
    public IEnumerable<MemberKind> OrderedKinds => this.Kinds.OrderBy(k => k.Priority);
    public IEnumerable<ConcreteGrade> OrderedGrades => this.Grades.OrderBy(g => g.Order);
    public IEnumerable<FormworkType> OrderedFormworkTypes => this.FormworkTypes.OrderBy(t => t.Order);
    public IEnumerable<PourZone> OrderedPourZones => this.PourZones.OrderBy(z => z.Order);

    /// <summary>打設区分が一つも無いときは、その管理をしないものとして通す。</summary>
    public bool UsesPourZones => this.PourZones.Count > 0;

    public PourZone? PourZoneOf(Member member) => this.PourZones.FirstOrDefault(z => z.Id == member.PourZoneId);

    /// <summary>
    /// Falls back to the lowest-Order grade when DefaultGradeId matches nothing; the result is null
    /// despite the ! if Grades is empty.
    /// </summary>
    public ConcreteGrade DefaultGrade
        => this.Grades.FirstOrDefault(g => g.Id == this.DefaultGradeId) ?? this.OrderedGrades.FirstOrDefault()!;

    public ConcreteGrade GradeOf(Member member)
        => this.Grades.FirstOrDefault(g => g.Id == member.ConcreteGradeId) ?? this.DefaultGrade;

    /// <summary>
    /// Resolves in three steps: the member's own type, then its kind's default type, then the first
    /// type by Order.
    /// </summary>
    public FormworkType FormworkTypeOf(Member member)
    {
        var type = this.FormworkTypes.FirstOrDefault(t => t.Id == member.FormworkTypeId);
        if (type is not null)
        {
            return type;
        }

        if (this.FindKind(member.KindId) is { } kind
            && this.FormworkTypes.FirstOrDefault(t => t.Id == kind.DefaultFormworkTypeId) is { } kindType)
        {
            return kindType;
        }

        return this.OrderedFormworkTypes.FirstOrDefault()!;
    }

    /// <summary>
    /// The project-wide rate applies when the grade is null or yields no rate.
    /// </summary>
    public double LossRateOf(ConcreteGrade? grade) => grade?.LossRate ?? this.ConcreteLossRate;

    public IEnumerable<FormworkAdjustment> OrderedAdjustments => this.FormworkAdjustments.OrderBy(a => a.Order);

    public FormworkType TypeOfAdjustment(FormworkAdjustment adjustment)
        => this.FormworkTypes.FirstOrDefault(t => t.Id == adjustment.FormworkTypeId) ?? this.OrderedFormworkTypes.FirstOrDefault()!;

    /// <summary>数量に数える型枠の修正</summary>
    public IEnumerable<FormworkAdjustment> CountedAdjustments
        => this.OrderedAdjustments.Where(a => a.AreaM2 != 0 && this.TypeOfAdjustment(a) is not { Counted: false });

    /// <summary>型枠の修正の合計(m²)</summary>
    public double AdjustmentTotalM2 => this.CountedAdjustments.Sum(a => a.AreaM2);

    public IEnumerable<ConcreteAdjustment> OrderedConcreteAdjustments => this.ConcreteAdjustments.OrderBy(a => a.Order);

    public ConcreteGrade GradeOfAdjustment(ConcreteAdjustment adjustment)
        => this.Grades.FirstOrDefault(g => g.Id == adjustment.ConcreteGradeId) ?? this.DefaultGrade;

    /// <summary>コンクリートの修正の合計(m³)</summary>
    public double ConcreteAdjustmentTotalM3 => this.ConcreteAdjustments.Sum(a => a.VolumeM3);

    /// <summary>種別の倍率に、全体の型枠倍率を掛けたもの</summary>
    public double MultiplierOf(FormworkType? type) => (type?.Multiplier ?? 1.0) * this.FormworkMultiplier;

    /// <summary>発注量 = 数量 × ロス率、発注単位に切り上げる</summary>
    public double OrderVolumeM3(ConcreteGrade? grade, double netM3)
    {
        // Example: net 10 m³ × 1.03 = 10.3; 10.3 / 0.5 = 20.6, ceiling 21, giving 10.5 m³. The
        // 1e-9 keeps an exact multiple whose quotient carries floating noise (say 20.0000000001)
        // from rounding up a whole step.
        var order = netM3 * this.LossRateOf(grade);
        return this.OrderRoundingM3 <= 0
            ? order
            : Math.Ceiling(order / this.OrderRoundingM3 - 1e-9) * this.OrderRoundingM3;
    }

    // ---- members -----------------------------------------------------

    public void AddMember(Member member)
    {
        // Uses max Order + 1 rather than Count, so gaps left by RemoveMember cannot produce a
        // duplicate Order.
        member.Order = this._members.Count == 0 ? 0 : this._members.Max(m => m.Order) + 1;
        this._members.Add(member);
        this.MarkDirty();
    }

    /// <summary>部材の並びを入れ替える。同じ図面、同じページの中だけ。</summary>
    public bool MoveMember(Member member, int direction)
    {
        // Only the sign of direction matters. The member swaps with the nearest member in that
        // direction on the same drawing and page, stepping over members of other pages. It returns
        // false at the page's edge or when the member is not in the list.
        var index = this._members.IndexOf(member);
        if (index < 0 || direction == 0)
        {
            return false;
        }

        var step = Math.Sign(direction);
        var other = index + step;
        while (other >= 0 && other < this._members.Count)
        {
            if (this._members[other].DrawingId == member.DrawingId && this._members[other].PageIndex == member.PageIndex)
            {
                (this._members[index], this._members[other]) = (this._members[other], this._members[index]);
                // Renumbers the whole list so every Order matches its new position, including
                // orders elsewhere that had gaps.
                this.Renumber();
                this.MarkDirty();
                return true;
            }

            other += step;
        }

        return false;
    }

    /// <summary>同じ方向に動かせるだけ動かす。</summary>
    public bool MoveMemberToEdge(Member member, int direction)
    {
        var moved = false;
        // Terminates because MoveMember returns false once no same-page member remains in that
        // direction.
        while (this.MoveMember(member, direction))
        {
            moved = true;
        }

        return moved;
    }

    private void Renumber()
    {
        for (var i = 0; i < this._members.Count; i++)
        {
            this._members[i].Order = i;
        }
    }

    /// <summary>
    /// Rebuilds list order from the stored Order values, then compacts them to 0..n-1. OrderBy is
    /// stable, so members with equal Order keep their current relative order.
    /// </summary>
    public void NormalizeOrder()
    {
        var sorted = this._members.OrderBy(m => m.Order).ToList();
        this._members.Clear();
        this._members.AddRange(sorted);
        this.Renumber();
    }

    public void RemoveMember(Member member)
    {
        // Does not renumber, so Order values may have gaps until the next move or NormalizeOrder.
        this._members.Remove(member);
        this.MarkDirty();
    }

    /// <summary>
    /// A null drawing yields an empty sequence; results are sorted by Order, matching the on-page
    /// stacking that MoveMember edits.
    /// </summary>
    public IEnumerable<Member> MembersOn(PdfDocumentSource? doc, int page)
        => doc is null ? [] : this._members.Where(m => m.DrawingId == doc.Id && m.PageIndex == page).OrderBy(m => m.Order);

    public Member? FindMember(Guid id) => this._members.FirstOrDefault(m => m.Id == id);

    // ---- rebar -------------------------------------------------------

    public IEnumerable<RebarTemplate> OrderedRebarTemplates => this.RebarTemplates.OrderBy(t => t.Order);
    public IEnumerable<RebarSteel> OrderedRebarSteels => this.RebarSteels.OrderBy(s => s.Order);
    public IEnumerable<RebarAdjustment> OrderedRebarAdjustments => this.RebarAdjustments.OrderBy(a => a.Order);
    public double RebarAdjustmentTotalKg => this.RebarAdjustments.Sum(a => a.MassKg);

    /// <summary>
    /// Guid.Empty means "not assigned" and short-circuits to null without searching.
    /// </summary>
    public RebarTemplate? FindRebarTemplate(Guid id)
        => id == Guid.Empty ? null : this.RebarTemplates.FirstOrDefault(t => t.Id == id);

    public RebarSteel? FindRebarSteel(Guid id)
        => id == Guid.Empty ? null : this.RebarSteels.FirstOrDefault(s => s.Id == id);

    public IEnumerable<RebarSpotKind> OrderedRebarSpotKinds => this.RebarSpotKinds.OrderBy(k => k.Order);

    public RebarSpotKind? FindRebarSpotKind(Guid id)
        => id == Guid.Empty ? null : this.RebarSpotKinds.FirstOrDefault(k => k.Id == id);

    public RebarTemplate? RebarOf(Member member) => this.FindRebarTemplate(member.RebarTemplateId);

    /// <summary>
    /// Uses the template's steel if it resolves, otherwise the project default steel; both may
    /// miss, giving null.
    /// </summary>
    public RebarSteel? SteelOf(RebarTemplate? template)
        => this.FindRebarSteel(template?.SteelId ?? Guid.Empty) ?? this.FindRebarSteel(this.Rebar.DefaultSteelId);

    /// <summary>
    /// A concrete member counts as lacking rebar only when it has neither a template nor a direct
    /// mass.
    /// </summary>
    public IEnumerable<Member> MembersWithoutRebar
        => this._members.Where(m => !m.IsVoid && m.RebarTemplateId == Guid.Empty && m.DirectRebarKg == 0);

    /// <summary>種別の記号と番号で、他の部材と同じ名前にならない次の名前</summary>
    public string NextMemberName(MemberKind kind)
        => this.NextName(kind.Prefix, this._members.Count(m => !m.IsVoid && m.KindId == kind.Id));

    public string NextVoidName() => this.NextName("K", this._members.Count(m => m.IsVoid));

    /// <summary>
    /// Starts at (count of same-category members + 1) and steps upward past any name already used
    /// by any member, compared case-insensitively. Example: prefix C with columns C1 and C3 starts
    /// at 3, finds C3 taken and returns C4.
    /// </summary>
    private string NextName(string prefix, int used)
    {
        var taken = this._members.Select(m => m.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var number = used + 1;
        string name;
        // HashSet.Add returns false for a taken name, so the loop both tests and records each
        // candidate.
        while (!taken.Add(name = $"{prefix}{number}"))
        {
            number++;
        }

        return name;
    }
}
