/*
 * Decides when the GitHub star invitation card is shown, and handles its Open and Dismiss actions
 * through StarInvitationStore and a link opener. OnParametersSetAsync reads the stored state only
 * when the page allows the card and no work is busy. A generation counter throws away reads that
 * finish after the state was changed locally or after disposal. OpenAsync reads the state again
 * and checks that work is idle before it opens the link, then records a dismissal. Errors appear
 * either inside the card or, once it is hidden, as a status note below it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MileVan.App.Services;
using MileVan.Hosting;
using System;
using System.Threading.Tasks;

namespace MileVan.App.Components.Shared;

/// <summary>
/// Owns GitHub invitation persistence and browser launching. Pages supply eligibility and
/// current work state; this component never starts the actions that must wait until work is idle.
/// </summary>
public class GitHubStarInvitationHost : ComponentBase, IDisposable
{
    /// <summary>
    /// The first constructor argument is Eligible, going by how the dismiss paths rebuild this
    /// value. The card therefore starts out not eligible until a read replaces it.
    /// </summary>
    private StarInvitationState _state = new(false, true);
    private bool _pending;
    private bool _hiddenThisRun;
    private bool _disposed;
    /// <summary>
    /// Starts true so the first idle, allowed parameter update reads the store. Busy or disallowed
    /// updates set it again so the next idle update reads again.
    /// </summary>
    private bool _refreshWhenIdle = true;
    /// <summary>
    /// Each read keeps the value this counter had when it started. Example: a read begins at 3 and
    /// a dismiss then raises the counter to 4, so the returning read sees 3 ≠ 4 and does not
    /// overwrite the dismissed state.
    /// </summary>
    private int _readGeneration;
    private string? _error;

    [Inject] private StarInvitationStore Invitations { get; set; } = default!;

    /// <summary>Normal new interactive chat only. Pages decide this before mounting the host.</summary>
    [Parameter] public bool Allowed { get; set; }
    [Parameter] public bool Busy { get; set; }
    [Parameter] public Func<bool>? IsWorkBusy { get; set; }

    /// <summary>
    /// Opens the repository link. The default is the host-aware desktop opener.
    /// </summary>
    [Parameter] public Func<Uri, Task<bool>> OpenLinkAsync { get; set; } = DesktopPlatform.OpenUriAsync;

    private bool WorkBusy => Busy || (IsWorkBusy?.Invoke() ?? false);
    /// <summary>
    /// Passes busy-or-pending into ShouldShow, so the card's visibility can react to work in
    /// progress or a save underway.
    /// </summary>
    private bool Visible => Allowed && !_hiddenThisRun && _state.ShouldShow(WorkBusy || _pending);

    protected override async Task OnParametersSetAsync()
    {
        // Raising the generation here discards any read already in flight, because its result may
        // be out of date once work starts.
        if (!Allowed || WorkBusy)
        {
            _refreshWhenIdle = true;
            _readGeneration++;
            return;
        }

        if (!_refreshWhenIdle || _hiddenThisRun)
        {
            return;
        }

        _refreshWhenIdle = false;
        var generation = ++_readGeneration;
        var state = await Invitations.ReadAsync();
        if (!_disposed && generation == _readGeneration)
        {
            _state = state;
        }
    }

    private async Task DismissAsync()
    {
        if (!Visible || _pending)
        {
            return;
        }

        // The card is hidden at once and any in-flight read is invalidated before the save, so the
        // dismissal takes effect even if the save fails.
        _pending = true;
        _hiddenThisRun = true;
        _readGeneration++;
        try
        {
            await Invitations.DismissAsync();
            _state = new StarInvitationState(_state.Eligible, true);
            _error = null;
        }
        catch (Exception)
        {
            // _hiddenThisRun is already true, so this message shows only in the host's status note
            // and not in the hidden card.
            _error = "Hidden for now, but your choice could not be saved. Check the data folder before reopening.";
        }
        finally
        {
            _pending = false;
        }
    }

    private async Task OpenAsync()
    {
        if (!Visible || _pending)
        {
            return;
        }

        _pending = true;
        _error = null;
        var opened = false;
        try
        {
            // Reads the state again rather than trusting _state, so a dismissal stored elsewhere
            // stops the link from opening.
            _state = await Invitations.ReadAsync();
            // Work may have started during the read, so these checks run again before the link
            // opens. In that case the method returns quietly with no error.
            if (_disposed || !Allowed || WorkBusy || !_state.ShouldShow(false))
            {
                return;
            }

            var destination = new Uri(GitHubStarInvitation.RepositoryUrl);
            opened = await OpenLinkAsync(destination);
            if (!opened)
            {
                _error = "Could not open your browser. You can try again or visit the address below.";
                return;
            }

            // The card is hidden only after the browser opens. A failed open leaves the card
            // visible so the user can try again.
            _hiddenThisRun = true;
            _readGeneration++;
            await Invitations.DismissAsync();
            _state = new StarInvitationState(_state.Eligible, true);
        }
        catch (Exception)
        {
            // The message depends on opened: a failure after the link opened means only the save
            // was lost, while an earlier failure means the open itself is uncertain.
            _error = opened
                ? "The repository opened, but your choice could not be saved. The invitation is hidden for now."
                : "Could not confirm that your browser opened. Check it before trying again.";
        }
        finally
        {
            _pending = false;
        }
    }

    public void Dispose()
    {
        // Raising the generation makes any read still in flight drop its result instead of setting
        // state on a disposed component.
        _disposed = true;
        _readGeneration++;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<GitHubStarInvitation>(0);
        builder.AddComponentParameter(1, nameof(GitHubStarInvitation.Visible), Visible);
        builder.AddComponentParameter(2, nameof(GitHubStarInvitation.Busy), _pending);
        builder.AddComponentParameter(3, nameof(GitHubStarInvitation.Error), _error);
        builder.AddComponentParameter(4, nameof(GitHubStarInvitation.OnOpen), EventCallback.Factory.Create(this, OpenAsync));
        builder.AddComponentParameter(5, nameof(GitHubStarInvitation.OnDismiss), EventCallback.Factory.Create(this, DismissAsync));
        builder.CloseComponent();

        // Once the card is hidden it renders nothing, so a save failure would otherwise go unseen.
        // This note shows the error outside the card.
        if (_hiddenThisRun && _error is not null)
        {
            builder.OpenElement(6, "p");
            builder.AddAttribute(7, "class", "sc-note sc-muted");
            builder.AddAttribute(8, "role", "status");
            builder.AddContent(9, _error);
            builder.CloseElement();
        }
    }
}
