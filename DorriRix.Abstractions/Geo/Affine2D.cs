/*
 * Holds a row-vector affine transform, checks it is usable, inverts it and maps points through it.
 * TryInvert divides the 2×2 adjoint by the determinant, so Apply on the inverse undoes Apply on
 * the original.
 */
namespace DorriRix.Abstractions.Geo;

/// <summary>
/// Row-vector affine transform: <c>[X, Y] × [[M11,M12],[M21,M22]] + [Offset]</c>.
/// </summary>
public readonly record struct Affine2D(
    double M11,
    double M12,
    double M21,
    double M22,
    double OffsetX,
    double OffsetY)
{
    public static Affine2D Identity => new(1, 0, 0, 1, 0, 0);

    public bool IsKnown =>
        double.IsFinite(M11)
        && double.IsFinite(M12)
        && double.IsFinite(M21)
        && double.IsFinite(M22)
        && double.IsFinite(OffsetX)
        && double.IsFinite(OffsetY)
        && Determinant != 0;

    public double Determinant => M11 * M22 - M12 * M21;

    /// <summary>
    /// Returns <see langword="false"/> for a degenerate (singular) matrix instead of
    /// producing NaNs.
    /// </summary>
    public bool TryInvert(out Affine2D inverse)
    {
        // Sets a defined out value before any early return.
        inverse = Identity;

        double det = Determinant;
        // A singular or non-finite matrix has no usable inverse, and dividing by a zero
        // determinant would yield infinities or NaNs.
        if (!IsKnown || det == 0 || !double.IsFinite(det))
        {
            return false;
        }

        double inv00 = M22 / det;
        double inv01 = -M12 / det;
        double inv10 = -M21 / det;
        double inv11 = M11 / det;

        inverse = new Affine2D(
            inv00,
            inv01,
            inv10,
            inv11,
            -(inv00 * OffsetX + inv10 * OffsetY),
            -(inv01 * OffsetX + inv11 * OffsetY));

        return true;
    }

    /// <summary>
    /// Example: scale 2 with offset (10, 0) maps (3, 4) to (16, 8), and its inverse (scale 0.5,
    /// offset -5) maps it back.
    /// </summary>
    public (double X, double Y) Apply(double x, double y) =>
        (M11 * x + M21 * y + OffsetX, M12 * x + M22 * y + OffsetY);
}
