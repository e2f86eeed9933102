/*
 * Names the four results of handling a user bug report.
 */
namespace MileVan.App.Services;

internal enum UserBugIntakeOutcome
{
    NotHandled,
    MissingDescription,
    Saved,
    Failed
}
