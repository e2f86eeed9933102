/*
 * Holds shared UI measurements (font sizes, column widths, window size, spacing and corner radii)
 * as compile-time constants. The summary says desktop.css mirrors these values, so any change here
 * must be made there too.
 */
namespace MileVan.App.Design;

/// <summary>Shared UI measurements mirrored by <c>desktop.css</c>.</summary>
internal static class LanverelCodeDesign
{
    internal const string Version = "1.0.34";

    /// <summary>Primary desktop body text.</summary>
    internal const double FontBody = 14;

    internal const double FontSmall = 12;
    internal const double FontMeta = 10;
    internal const double FontTitle = 22;
    internal const double FontHero = 28;
    internal const double FontBrand = 17;
    internal const double FontSession = 15;
    internal const double FontCode = 13;
    /// <summary>
    /// Against FontBody 14, this gives a line-height ratio of about 1.64.
    /// </summary>
    internal const double LineHeightBody = 23;

    /// <summary>Primary navigation and activity column.</summary>
    internal const double SidebarWidth = 236;

    /// <summary>
    /// These bound the sidebar, and the default SidebarWidth of 236 lies between 200 and 320.
    /// </summary>
    internal const double SidebarMinWidth = 200;
    internal const double SidebarMaxWidth = 320;

    internal const double ConversationMaxWidth = 840;
    internal const double ComposerMaxWidth = 860;
    internal const double TerminalViewportMaxHeight = 224;

    /// <summary>Initial desktop window outer size.</summary>
    internal const double WindowWidth = 1320;

    /// <summary>
    /// The initial 1320 by 860 window is larger than the 850 by 600 minimum in both dimensions.
    /// </summary>
    internal const double WindowHeight = 860;
    internal const double WindowMinWidth = 850;
    internal const double WindowMinHeight = 600;

    /// <summary>
    /// The spacing steps are multiples of this unit: 8, 12, 16 and 24 are 2, 3, 4 and 6 units.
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
