/*
 * Sets up the grid for pour zones, with columns for name, date, colour and memo, editing
 * project.PourZones. The rows start in OrderedPourZones order, and the last base argument writes a
 * row's index into its Order.
 */
using ConcreteHelper.App.Model;
using ConcreteHelper.App.Project;

namespace ConcreteHelper.App.Dialogs.PourZoneDialogs;

/// <summary>打設区画の設定。区画が一つも無ければ、打設区画の管理はしない。</summary>
public sealed class PourZoneListDialog : ListEditorDialog<PourZone>
{
    public PourZoneListDialog(ConcreteProject project)
        : base("打設区画の設定", project.PourZones, project.OrderedPourZones, Create(project.PourZones.Count),
            (z, i) => z.Order = i)
    {
        Grid.AddText("区画名", z => z.Name, (z, v) => z.Name = v);
        Grid.AddDate("打設日", z => z.Date, (z, v) => z.Date = v);
        Grid.AddColor("色", z => z.Color, (z, v) => z.Color = v);
        Grid.AddText("メモ", z => z.Memo, (z, v) => z.Memo = v, required: false, width: 260);
    }

    /// <summary>New zones cycle through a few distinct colours so neighbouring zones differ in the view.</summary>
    private static Func<PourZone> Create(int count) => () => new PourZone { Color = Palette[count++ % Palette.Length] };

    /// <summary>
    /// Create captures count and increments it for each new zone. With two zones already present,
    /// the next new zones get SeaGreen and then DarkOrange, and index 6 wraps to SteelBlue because
    /// 6 % 6 is 0.
    /// </summary>
    private static readonly Color[] Palette =
    [
        Color.SteelBlue, Color.IndianRed, Color.SeaGreen, Color.DarkOrange, Color.MediumPurple, Color.Goldenrod,
    ];
}
