/*
 * Defines a two-option enum with implicit values 0 and 1.
 */
namespace DorriRix;

public enum DensityProfile
{
    /// <summary>
    /// Being first, Compact is the enum's default value.
    /// </summary>
    Compact,
    Comfortable,
}
