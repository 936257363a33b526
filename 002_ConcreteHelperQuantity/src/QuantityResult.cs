/*
 * Holds per-primitive volume, formwork and face results keyed by Guid, plus the overlap list, and
 * derives totals by summing those dictionaries; lookups for unknown ids return zero-valued or
 * empty entries instead of throwing.
 */
namespace ConcreteHelper.Quantity;

public sealed class QuantityResult
{
    public required IReadOnlyDictionary<Guid, PrismVolume> Volumes { get; init; }
    public required IReadOnlyDictionary<Guid, PrismFormwork> Formwork { get; init; }
    public required IReadOnlyDictionary<Guid, FormworkFaces> Faces { get; init; }
    public required IReadOnlyList<Overlap> Overlaps { get; init; }
    /// <summary>
    /// Not required, so these default to 0 when unset; the Formwork-based totals below do not
    /// include them.
    /// </summary>
    public double SolidSideM2 { get; init; }
    public double SolidBottomM2 { get; init; }
    public double SolidTopM2 { get; init; }

    /// <summary>
    /// Each total re-enumerates its dictionary on every read and is 0 when empty; GrossM3 values
    /// 2.5 and 1.5 give 4.0.
    /// </summary>
    public double TotalGrossM3 => Volumes.Values.Sum(v => v.GrossM3);
    public double TotalDeductedM3 => Volumes.Values.Sum(v => v.DeductedM3);
    public double TotalNetM3 => Volumes.Values.Sum(v => v.NetM3);
    public double TotalFormworkM2 => Formwork.Values.Sum(f => f.TotalM2);
    public double TotalSideM2 => Formwork.Values.Sum(f => f.SideM2);
    public double TotalBottomM2 => Formwork.Values.Sum(f => f.BottomM2);
    public double TotalTopAreaM2 => Formwork.Values.Sum(f => f.TopAreaM2);

    /// <summary>
    /// Per-id lookup with a zero-valued fallback.
    /// </summary>
    public PrismVolume this[Guid id] => Volumes.TryGetValue(id, out var v) ? v : new PrismVolume(id, 0, 0, 0);

    public PrismFormwork FormworkOf(Guid id) => Formwork.TryGetValue(id, out var f) ? f : new PrismFormwork(id, 0, 0, 0);

    /// <summary>
    /// An unknown id yields faces built from two empty collections.
    /// </summary>
    public FormworkFaces FacesOf(Guid id) => Faces.TryGetValue(id, out var f) ? f : new FormworkFaces([], []);
}
