/*
 * Holds a view point and a zoom-and-pan transform as immutable values.
 */
namespace DorriRix.Core.Input;

public readonly record struct ViewPoint(double X, double Y);

public readonly record struct ViewportTransform(double Zoom, double PanX, double PanY);
