namespace MileVan.App.Components;

/// <summary>
/// Empty class that only gives the imports file a type in this namespace.
/// </summary>
public partial class _Imports
{
}
