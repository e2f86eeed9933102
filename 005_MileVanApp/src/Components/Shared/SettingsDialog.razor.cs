/*
 * Matches checks whether the trimmed Filter text appears, ignoring case, in the title, description
 * or summary, and is true for a blank filter. The section opens a browser dialog through
 * JavaScript interop. Opening only sets flags, so the JS call is deferred to OnAfterRenderAsync
 * once the next render has finished.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace MileVan.App.Components.Shared;

public partial class SettingsDialog : ComponentBase
{
	ElementReference _dialog;
	bool _loaded;
	bool _openAfterRender;

	[Parameter] [EditorRequired] public string Id { get; set; } = "";
	[Parameter] [EditorRequired] public string Title { get; set; } = "";
	[Parameter] public string Description { get; set; } = "";
	[Parameter] public string? Summary { get; set; }
	[Parameter] public string? Filter { get; set; }
	[Parameter] public string? Message { get; set; }
	[Parameter] public bool IsError { get; set; }
	[Parameter] public RenderFragment? ChildContent { get; set; }
	[Parameter] public string? Open { get; set; }

	string DialogId => $"sc-settings-{Id}";

	bool Matches =>
		string.IsNullOrWhiteSpace(Filter) ||
		(Title + " " + Description + " " + (Summary ?? ""))
			.Contains(Filter.Trim(), StringComparison.OrdinalIgnoreCase);

	Task OpenAsync()
	{
		_loaded = true;
		_openAfterRender = true;
		return Task.CompletedTask;
	}

	protected override async Task OnAfterRenderAsync(bool first)
	{
		// When the Open parameter names this section, ignoring case, the first render only sets
		// the flags and asks for another render, and that next pass makes the JS call.
		if (first && string.Equals(Open, Id, StringComparison.OrdinalIgnoreCase))
		{
			_loaded = true;
			_openAfterRender = true;
			StateHasChanged();
			return;
		}
		if (_openAfterRender)
		{
			_openAfterRender = false;
			await JS.InvokeVoidAsync("milevan.openDialog", _dialog);
		}
	}

	Task CloseAsync() =>
		JS.InvokeVoidAsync("milevan.closeDialog", _dialog).AsTask();
}
