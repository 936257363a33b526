namespace ConcreteHelper.Quantity;

/// <summary>
/// Formwork of one prism (m²): exposed sides and bottom, plus the exposed top area, which needs no
/// formwork and is kept apart from the total.
/// </summary>
public sealed record PrismFormwork(Guid Id, double SideM2, double BottomM2, double TopAreaM2)
{
    public double TotalM2 => SideM2 + BottomM2;
}
