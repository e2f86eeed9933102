namespace MileVan.App.Services;

/// <summary>Visible result of the local user-reported bug intake command.</summary>
internal enum UserBugIntakeOutcome
{
    NotHandled,
    MissingDescription,
    Saved,
    Failed,
}
