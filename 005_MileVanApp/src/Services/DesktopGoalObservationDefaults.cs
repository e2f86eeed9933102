namespace MileVan.App.Services;

/// <summary>Passive desktop triggers that rely on the existing health fallback observations.</summary>
public sealed class DesktopGoalObservationDefaults;
