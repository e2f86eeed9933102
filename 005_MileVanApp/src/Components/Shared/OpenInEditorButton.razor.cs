using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Services;
using SydeTor.Coding.Ide;

namespace MileVan.App.Components.Shared;

/// <summary>
/// Opens a session's worktree in a locally installed editor.
///
/// One installed editor is a single button; several are a menu, so the
/// list doesn't grow the header.
///
/// The handler runs inside a session page's row markup, so both the
/// button and the menu stop the event here: a click here must never also
/// fire the session row's "open this session" handler.
/// </summary>
public class OpenInEditorButton : ComponentBase, IDisposable
{
    private string? _error;

    [Parameter]
    public IReadOnlyList<EditorTarget>? Targets { get; set; }

    /// <summary>
    /// The directory the editor opens.
    /// </summary>
    [Parameter]
    public string? RepositoryRoot { get; set; }

    /// <summary>
    /// Revalidates the exact workspace this button is about to open.
    /// </summary>
    [Parameter]
    public Func<CancellationToken, Task>? ValidateWorkspace { get; set; }

    [Inject]
    private IdeIntegration Ide { get; set; } = null!;

    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>
    /// Clears the previous failure first, so a successful retry removes the alert.
    /// </summary>
    private async Task OpenAsync(EditorTarget target)
    {
        _error = null;
        // Parameters are copied before the first await, so a re-render that changes them
        // mid-flight cannot make this attempt check one folder and open another.
        var root = RepositoryRoot;
        var token = _lifetime.Token;
        var validate = ValidateWorkspace;
        try
        {
            // The folder check and the caller's validation run off the renderer's thread. Passing
            // the token also skips them if the component is already gone.
            await Task.Run(async () =>
            {
                if (!Directory.Exists(root))
                    throw new DirectoryNotFoundException(
                        "The session's working folder is unavailable.");
                if (validate is not null)
                    await validate(token).ConfigureAwait(false);
            }, token);
            // Disposal during validation must not still launch the editor.
            token.ThrowIfCancellationRequested();
            // A null root cannot reach this line, because Directory.Exists(null) is false and
            // throws above.
            await Ide.OpenAsync(target, root!, token);
        }
        catch (OperationCanceledException)
        {
            // Navigation/disposal owns cancellation; never turn it into an
            // editor failure.
        }
        catch (Exception ex)
        {
            // The exception text is shown as-is in the alert span below.
            _error = ex.Message;
        }
    }

    public void Dispose()
    {
        // Cancel comes before Dispose so any open attempt observes cancellation rather than
        // running on.
        _lifetime.Cancel();
        _lifetime.Dispose();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var targets = Targets;
        // With no editors, nothing renders, not even a pending error.
        if (targets is null || targets.Count == 0)
            return;

        if (targets.Count == 1)
        {
            var only = targets[0];
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", "sess-editor-btn");
            builder.AddAttribute(3, "title", Ide.OpenLabel + ": " + only.Label);
            builder.AddAttribute(4, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAsync(only)));
            builder.AddEventStopPropagationAttribute(5, "onclick", true);
            builder.AddContent(6, Ide.OpenLabel);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(7, "details");
            builder.AddAttribute(8, "class", "sess-editor-menu");
            // Set on the details element, this also covers clicks on the summary that only expand
            // the menu.
            builder.AddEventStopPropagationAttribute(9, "onclick", true);

            builder.OpenElement(10, "summary");
            builder.AddAttribute(11, "class", "sess-editor-btn");
            builder.AddAttribute(12, "title", Ide.OpenLabel);
            builder.AddContent(13, Ide.OpenLabel);
            builder.AddContent(14, " (");
            builder.AddContent(15, targets.Count);
            builder.AddContent(16, ")");
            builder.CloseElement();

            builder.AddMarkupContent(17, "\n            ");
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "sess-editor-menu__list");
            builder.AddAttribute(20, "role", "menu");
            // Sequence numbers repeat per item, so each iteration's frames stay diffable.
            foreach (var item in targets)
            {
                builder.OpenElement(21, "button");
                builder.AddAttribute(22, "type", "button");
                builder.AddAttribute(23, "role", "menuitem");
                builder.AddAttribute(24, "class", "sess-editor-menu__item");
                builder.AddAttribute(25, "title", item.Label);
                builder.AddAttribute(26, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAsync(item)));
                builder.AddEventStopPropagationAttribute(27, "onclick", true);
                builder.AddContent(28, item.Label);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // The alert renders for both layouts, after the button or menu.
        if (_error is not null)
        {
            builder.OpenElement(29, "span");
            builder.AddAttribute(30, "class", "sess-error");
            builder.AddAttribute(31, "role", "alert");
            builder.AddContent(32, _error);
            builder.CloseElement();
        }
    }
}
