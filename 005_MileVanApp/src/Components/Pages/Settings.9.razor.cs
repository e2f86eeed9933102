using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using SydeTor.Agent;
using MileVan.Hosting;
using SydeTor.Chat;
using SydeTor.Coding;
using SydeTor.Coding.Routing;
using MileVan.App.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MileVan.App.Components.Pages;

public partial class Settings : IDisposable
{
    /// <summary>
    /// Saves the session's provider and model as the default; with no return session both resolve
    /// to null and the warning is shown instead of saving.
    /// </summary>
    private async Task ReturnToSessionAsync()
    {
        var session = _returnSessionId is null
            ? null
            : await State.Sessions.GetAsync(_returnSessionId);
        // An explicit selection wins over the session's lane, and the model falls back from
        // selection to the lane's stored choice to the model that lane is configured with.
        var lane = session?.Selection?.Route ?? session?.LaneName;
        var model = session?.Selection?.Model
                    ?? (lane is null ? null : session?.ModelChoices.GetValueOrDefault(lane))
                    ?? AvailableLanes().FirstOrDefault(configured => configured.Name == lane)?.Model;
        // Both a lane and a non-blank model are required, so a whitespace model is treated as no
        // choice.
        if (lane is null || string.IsNullOrWhiteSpace(model))
        {
            Show("Select a provider and model in the session first.", error: true);
            return;
        }
        // Fields are set before saving because the save reads them rather than taking arguments.
        _defaultModelLane = lane;
        _defaultModel = model;
        await SaveDefaultModelAsync();
    }
}
