/*
 * Holds fixed design measurements as compile-time constants: font sizes, body line height, sidebar
 * and content widths, window size limits, spacing steps and corner radii.
 */
namespace MileVan.App.Design;

internal static class LanverelCodeDesign
{
    internal const string Version = "1.0.2";

    internal const double FontBody = 14;
    internal const double FontSmall = 12;
    internal const double FontMeta = 10;
    internal const double FontTitle = 22;
    internal const double FontHero = 28;
    internal const double FontBrand = 17;
    internal const double FontSession = 15;
    internal const double FontCode = 13;

    /// <summary>
    /// Body text at 14 with a 23 line height gives a ratio of about 1.64.
    /// </summary>
    internal const double LineHeightBody = 23;

    /// <summary>
    /// The default width lies inside the allowed range: 200 ≤ 236 ≤ 320.
    /// </summary>
    internal const double SidebarWidth = 236;
    internal const double SidebarMinWidth = 200;
    internal const double SidebarMaxWidth = 320;
    internal const double ConversationMaxWidth = 840;
    internal const double ComposerMaxWidth = 860;

    // Initial window, and the smallest it may be shrunk to.
    internal const double WindowWidth = 1320;
    internal const double WindowHeight = 860;
    internal const double WindowMinWidth = 850;
    internal const double WindowMinHeight = 600;

    /// <summary>
    /// Each spacing step is a multiple of this unit: 8 = 2×4, 12 = 3×4, 16 = 4×4 and 24 = 6×4.
    /// </summary>
    internal const double SpaceUnit = 4;
    internal const double SpaceSmall = 8;
    internal const double SpaceMedium = 12;
    internal const double SpaceLarge = 16;
    internal const double SpaceSection = 24;

    internal const double ControlRadius = 6;
    internal const double ButtonRadius = 7;
    internal const double ComposerRadius = 14;
    internal const double MessageRadius = 10;
}
