/*
 * Pairs an ImageFilterMode value with a DisplayName string; record equality compares both.
 */
using DorriRix.Core.Raster;

namespace DorriRix.ViewModels;

public sealed record ImageFilterChoice(
    ImageFilterMode Mode,
    string DisplayName);
