/*
 * Builds two cards of the settings page into a Blazor render tree and saves a credential from the
 * secrets form. The self-improvement card two-way binds its inputs to the shared
 * `_selfImprovement` object, except the idle minutes, which go to the page field
 * `_selfImprovementIdleMinutes`; the save button hands the edited values to
 * `SaveSelfImprovementAsync`. The data card only shows paths and the key store's status, with
 * buttons that open folders. `SaveSecretAsync` checks the form fields, stores the secret, then
 * clears the fields and reloads the list. The shared `_busy` flag disables the self-improvement
 * save button while a save runs. `LaneRow` and `CheckRow` are plain editable rows with non-null
 * string defaults.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using MileVan.App.Services;
using MileVan.Hosting;
using SydeTor.Coding;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Routing;
using SydeTor.LlmRouting.Configuration;
using SydeTor.Secrets;

namespace MileVan.App.Components.Pages;

public partial class Settings : ComponentBase, IDisposable
{
    /// <summary>
    /// Writes the self-improvement card as a `section` element. Each `OpenElement` is matched by a
    /// `CloseElement` in nested order, and the integer passed to every call is a fixed sequence
    /// number the renderer uses to match frames between renders. Adding or moving elements means
    /// keeping those numbers unique and increasing within the method. Inputs write straight into
    /// `_selfImprovement` or `_selfImprovementIdleMinutes`. Nothing is saved until the button at
    /// the end calls `SaveSelfImprovementAsync`.
    /// </summary>
    private void RenderSelfImprovementCard(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
    {
        __builder2.OpenElement(1275, "section");
        __builder2.AddAttribute(1276, "class", "sc-card");
        __builder2.AddMarkupContent(1277, "<h2 class=\"sc-card__title\">Self-improvement</h2>\n        ");
        __builder2.AddMarkupContent(1278, "<p class=\"sc-card__copy\">Lanverel Code fixes its own defects and builds features people asked it for, in an isolated worktree of its source, while nobody is using it. Each cycle must pass the build and test checks before its branch is kept. See the <a href=\"/self-improvement\">Self-improvement</a> page for the backlog.</p>\n        ");
        __builder2.OpenElement(1279, "div");
        __builder2.AddAttribute(1280, "class", "sc-list");
        __builder2.OpenElement(1281, "div");
        __builder2.AddAttribute(1282, "class", "sc-list__row");
        __builder2.OpenElement(1283, "label");
        __builder2.AddAttribute(1284, "class", "sc-toggle");
        __builder2.OpenElement(1285, "input");
        __builder2.AddAttribute(1286, "type", "checkbox");
        // The checkbox is shown from the current flag, and the binder on the next line writes the
        // new boolean back on each change. Together they form a two-way binding on `Enabled`.
        __builder2.AddAttribute(1287, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_selfImprovement.Enabled, null));
        __builder2.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(1288, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, new System.Action<System.Boolean>(__value => _selfImprovement.Enabled = __value), _selfImprovement.Enabled, null));
        // Tells the renderer that the change handler updates `checked`, so the value in the
        // browser and the bound field stay in step after a click.
        __builder2.SetUpdatesAttributeName("checked");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1289, "\n                    <span class=\"sc-toggle__track\"></span>\n                    ");
        __builder2.AddMarkupContent(1290, "<span>Observe defects and feature requests, and run improvement cycles when idle</span>");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1291, "\n            ");
        __builder2.OpenElement(1292, "div");
        __builder2.AddAttribute(1293, "class", "sc-list__row");
        __builder2.AddMarkupContent(1294, "<label class=\"sc-field__label\" for=\"sc-si-repo\">Lanverel Code source repository</label>\n                ");
        __builder2.OpenElement(1295, "input");
        __builder2.AddAttribute(1296, "id", "sc-si-repo");
        __builder2.AddAttribute(1297, "class", "sc-input sc-input--mono");
        // The placeholder shows the detected checkout path when one was found. Otherwise it shows
        // the prompt, so an empty box tells the user what an empty value will mean.
        __builder2.AddAttribute(1298, "placeholder", _selfImprovementDetected ?? "Not found: enter the checkout folder");
        __builder2.AddAttribute(1299, "value", _selfImprovement.RepositoryRoot);
        // The handler is written by hand, not with a binder, so blank input is stored as null
        // rather than as an empty string. For example, "   " becomes null, and "  C:\src  "
        // becomes "C:\src" after trimming. The note below says that an empty value uses the
        // detected checkout.
        __builder2.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(1300, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) => { _selfImprovement.RepositoryRoot = string.IsNullOrWhiteSpace(e.Value?.ToString()) ? null : e.Value!.ToString()!.Trim(); }));
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1301, "\n                ");
        __builder2.OpenElement(1302, "p");
        __builder2.AddAttribute(1303, "class", "sc-muted sc-note");
        // The note depends only on whether a checkout was detected. With none, it warns that
        // cycles stay off until a folder is entered. With one, it names the path used for an empty
        // box.
        __builder2.AddContent(1304, _selfImprovementDetected is null ? "No checkout was detected near this build; cycles stay off until a folder is set." : "Empty uses the detected checkout: " + _selfImprovementDetected);
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1305, "\n            ");
        __builder2.OpenElement(1306, "div");
        __builder2.AddAttribute(1307, "class", "sc-row");
        __builder2.OpenElement(1308, "div");
        __builder2.AddAttribute(1309, "class", "sc-field");
        __builder2.AddMarkupContent(1310, "<label class=\"sc-field__label\" for=\"sc-si-idle\">Quiet minutes before a cycle starts</label>");
        __builder2.OpenElement(1311, "input");
        __builder2.AddAttribute(1312, "id", "sc-si-idle");
        __builder2.AddAttribute(1313, "class", "sc-input");
        __builder2.AddAttribute(1314, "type", "number");
        // The range of 1 to 720 quiet minutes is given to the browser as input attributes. The
        // binder below does not check it.
        __builder2.AddAttribute(1315, "min", "1");
        __builder2.AddAttribute(1316, "max", "720");
        // Formatting and parsing use the invariant culture, so the number reads and writes the
        // same way in every user locale.
        __builder2.AddAttribute(1317, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_selfImprovementIdleMinutes, System.Globalization.CultureInfo.InvariantCulture));
        // Unlike the other inputs, this one binds to a separate page field, not to a property of
        // `_selfImprovement`. Whatever reads `_selfImprovementIdleMinutes` must carry the value
        // over when saving.
        __builder2.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(1318, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, new System.Action<System.Int32>(__value => _selfImprovementIdleMinutes = __value), _selfImprovementIdleMinutes, System.Globalization.CultureInfo.InvariantCulture));
        __builder2.SetUpdatesAttributeName("value");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1319, "\n                ");
        __builder2.OpenElement(1320, "div");
        __builder2.AddAttribute(1321, "class", "sc-field");
        __builder2.AddMarkupContent(1322, "<label class=\"sc-field__label\" for=\"sc-si-attempts\">Attempts per item</label>");
        __builder2.OpenElement(1323, "input");
        __builder2.AddAttribute(1324, "id", "sc-si-attempts");
        __builder2.AddAttribute(1325, "class", "sc-input");
        __builder2.AddAttribute(1326, "type", "number");
        __builder2.AddAttribute(1327, "min", "1");
        __builder2.AddAttribute(1328, "max", "10");
        // Attempts per item are limited to 1 to 10 in the browser only. The value is bound as an
        // integer with the invariant culture, like the idle minutes.
        __builder2.AddAttribute(1329, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_selfImprovement.MaxAttemptsPerItem, System.Globalization.CultureInfo.InvariantCulture));
        __builder2.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(1330, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, new System.Action<System.Int32>(__value => _selfImprovement.MaxAttemptsPerItem = __value), _selfImprovement.MaxAttemptsPerItem, System.Globalization.CultureInfo.InvariantCulture));
        __builder2.SetUpdatesAttributeName("value");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1331, "\n                ");
        __builder2.OpenElement(1332, "div");
        __builder2.AddAttribute(1333, "class", "sc-field");
        __builder2.AddMarkupContent(1334, "<label class=\"sc-field__label\" for=\"sc-si-lane\">Lane (empty: your default)</label>");
        __builder2.OpenElement(1335, "input");
        __builder2.AddAttribute(1336, "id", "sc-si-lane");
        __builder2.AddAttribute(1337, "class", "sc-input");
        // Lane is a free-text string bound with no culture. The label tells the user that leaving
        // it empty means their default lane.
        __builder2.AddAttribute(1338, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_selfImprovement.Lane, null));
        __builder2.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(1339, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, new System.Action<System.String>(__value => _selfImprovement.Lane = __value), _selfImprovement.Lane, null));
        __builder2.SetUpdatesAttributeName("value");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1340, "\n            ");
        __builder2.OpenElement(1341, "div");
        __builder2.AddAttribute(1342, "class", "sc-list__row");
        __builder2.OpenElement(1343, "label");
        __builder2.AddAttribute(1344, "class", "sc-toggle");
        __builder2.OpenElement(1345, "input");
        __builder2.AddAttribute(1346, "type", "checkbox");
        // Toggles whether the native command-line lanes named in the label may run cycles without
        // anyone watching. It uses the same checked-and-binder pattern as the other checkboxes.
        __builder2.AddAttribute(1347, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_selfImprovement.AllowNativeLanes, null));
        __builder2.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(1348, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, new System.Action<System.Boolean>(__value => _selfImprovement.AllowNativeLanes = __value), _selfImprovement.AllowNativeLanes, null));
        __builder2.SetUpdatesAttributeName("checked");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1349, "<span class=\"sc-toggle__track\"></span>");
        __builder2.AddMarkupContent(1350, "<span>Let native CLI lanes (Claude Code, Codex) run cycles unattended</span>");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1351, "\n            ");
        __builder2.OpenElement(1352, "div");
        __builder2.AddAttribute(1353, "class", "sc-list__row");
        __builder2.OpenElement(1354, "label");
        __builder2.AddAttribute(1355, "class", "sc-toggle");
        __builder2.OpenElement(1356, "input");
        __builder2.AddAttribute(1357, "type", "checkbox");
        // Controls whether a running cycle stops when the user comes back. The label says the
        // cycle then waits for the next quiet period.
        __builder2.AddAttribute(1358, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_selfImprovement.StopWhenUserReturns, null));
        __builder2.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(1359, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, new System.Action<System.Boolean>(__value => _selfImprovement.StopWhenUserReturns = __value), _selfImprovement.StopWhenUserReturns, null));
        __builder2.SetUpdatesAttributeName("checked");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1360, "<span class=\"sc-toggle__track\"></span>");
        __builder2.AddMarkupContent(1361, "<span>Stop a running cycle when you come back (it waits for the next quiet moment)</span>");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1362, "\n            ");
        __builder2.OpenElement(1363, "div");
        __builder2.AddAttribute(1364, "class", "sc-list__row");
        __builder2.OpenElement(1365, "label");
        __builder2.AddAttribute(1366, "class", "sc-toggle");
        __builder2.OpenElement(1367, "input");
        __builder2.AddAttribute(1368, "type", "checkbox");
        // Binds `AllowUnderDebugger`, which lets cycles start while a debugger is attached.
        __builder2.AddAttribute(1369, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_selfImprovement.AllowUnderDebugger, null));
        __builder2.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(1370, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, new System.Action<System.Boolean>(__value => _selfImprovement.AllowUnderDebugger = __value), _selfImprovement.AllowUnderDebugger, null));
        __builder2.SetUpdatesAttributeName("checked");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1371, "<span class=\"sc-toggle__track\"></span>");
        __builder2.AddMarkupContent(1372, "<span>Let cycles start while a debugger is attached (the \"self-improvement\" VS Code launch profile sets this)</span>");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1373, "\n            ");
        __builder2.OpenElement(1374, "div");
        __builder2.AddAttribute(1375, "class", "sc-list__row");
        __builder2.OpenElement(1376, "label");
        __builder2.AddAttribute(1377, "class", "sc-toggle");
        __builder2.OpenElement(1378, "input");
        __builder2.AddAttribute(1379, "type", "checkbox");
        // Binds `MergeVerifiedFixes`. When it is on, the label says a verified fix is
        // fast-forwarded into the source checkout, but only if that checkout is clean and
        // unchanged.
        __builder2.AddAttribute(1380, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_selfImprovement.MergeVerifiedFixes, null));
        __builder2.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(1381, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, new System.Action<System.Boolean>(__value => _selfImprovement.MergeVerifiedFixes = __value), _selfImprovement.MergeVerifiedFixes, null));
        __builder2.SetUpdatesAttributeName("checked");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1382, "<span class=\"sc-toggle__track\"></span>");
        __builder2.AddMarkupContent(1383, "<span>Fast-forward a verified fix into the source checkout when it is clean and unchanged</span>");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1384, "\n                ");
        __builder2.OpenElement(1385, "p");
        __builder2.AddAttribute(1386, "class", "sc-muted sc-note");
        __builder2.AddContent(1387, "Off: every verified fix stays on its own ");
        __builder2.AddMarkupContent(1388, "<code>milevan/self-improvement-…</code> branch for you to review and merge. Build and test commands are discovered from the repository; override them under ");
        __builder2.AddMarkupContent(1389, "<code>Coding:SelfImprovement:Checks</code> in ");
        __builder2.OpenElement(1390, "code");
        // Shows the actual settings file path inline, so the user knows which file to edit to
        // override the discovered build and test commands.
        __builder2.AddContent(1391, SettingsFile.Path);
        __builder2.CloseElement();
        __builder2.AddContent(1392, ".");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1393, "\n            ");
        __builder2.OpenElement(1394, "div");
        __builder2.AddAttribute(1395, "class", "sc-row");
        __builder2.OpenElement(1396, "button");
        __builder2.AddAttribute(1397, "type", "button");
        __builder2.AddAttribute(1398, "class", "sc-btn sc-btn--primary");
        // The button is disabled while `_busy` is true. `SaveSecretAsync` also sets that flag, so
        // this save cannot be clicked while a credential is being stored.
        __builder2.AddAttribute(1399, "disabled", _busy);
        // Created with `this` as the receiver, so the component re-renders when
        // `SaveSelfImprovementAsync` finishes.
        __builder2.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(1400, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(SaveSelfImprovementAsync)));
        __builder2.AddContent(1401, "Save self-improvement settings");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.CloseElement();
    }
    /// <summary>
    /// Writes the data card, a read-only list of where data is kept: the data folder, the secret
    /// vault file with a status chip, and the log file. It changes no state. Its buttons only ask
    /// `FolderLauncher` or `OpenLogFolder` to open a folder.
    /// </summary>
    private void RenderDataCard(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
    {
        __builder2.OpenElement(1410, "section");
        __builder2.AddAttribute(1411, "class", "sc-card");
        __builder2.AddMarkupContent(1412, "<h2 class=\"sc-card__title\">Data</h2>\n        ");
        __builder2.AddMarkupContent(1413, "<p class=\"sc-card__copy\">Where Lanverel Code keeps its sessions, settings, secrets, and logs on this computer.</p>\n        ");
        __builder2.OpenElement(1414, "div");
        __builder2.AddAttribute(1415, "class", "sc-list");
        __builder2.OpenElement(1416, "div");
        __builder2.AddAttribute(1417, "class", "sc-list__row");
        __builder2.OpenElement(1418, "div");
        __builder2.AddAttribute(1419, "class", "sc-grow");
        __builder2.AddMarkupContent(1420, "<div class=\"sc-field__label\">Data folder</div>");
        __builder2.OpenElement(1421, "div");
        __builder2.AddAttribute(1422, "class", "sc-mono");
        // The data folder's path comes from `State.Paths.RootDirectory`, the same value the button
        // below opens.
        __builder2.AddContent(1423, State.Paths.RootDirectory);
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1424, "\n                ");
        __builder2.OpenElement(1425, "button");
        __builder2.AddAttribute(1426, "type", "button");
        __builder2.AddAttribute(1427, "class", "sc-btn sc-btn--sm");
        // A lambda passes the root directory to `FolderLauncher.OpenAsync`. The component
        // re-renders after the returned task completes.
        __builder2.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(1428, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(() => FolderLauncher.OpenAsync(State.Paths.RootDirectory))));
        __builder2.AddContent(1429, "Open folder");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1430, "\n            ");
        __builder2.OpenElement(1431, "div");
        __builder2.AddAttribute(1432, "class", "sc-list__row");
        __builder2.OpenElement(1433, "div");
        __builder2.AddAttribute(1434, "class", "sc-grow");
        __builder2.AddMarkupContent(1435, "<div class=\"sc-field__label\">Secret vault</div>");
        __builder2.OpenElement(1436, "div");
        __builder2.AddAttribute(1437, "class", "sc-mono");
        __builder2.AddContent(1438, State.Paths.SecretsDbPath);
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1439, "\n                ");
        __builder2.OpenElement(1440, "span");
        // The chip's modifier class is picked from `State.KeyStore.IsAvailable`: "sc-chip--ok"
        // when available, "sc-chip--warn" when not. The text comes from `KeyStoreLabel`.
        __builder2.AddAttribute(1441, "class", "sc-chip " + (State.KeyStore.IsAvailable ? "sc-chip--ok" : "sc-chip--warn"));
        __builder2.AddContent(1442, KeyStoreLabel);
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1443, "\n            ");
        __builder2.OpenElement(1444, "div");
        __builder2.AddAttribute(1445, "class", "sc-list__row");
        __builder2.OpenElement(1446, "div");
        __builder2.AddAttribute(1447, "class", "sc-grow");
        __builder2.AddMarkupContent(1448, "<div class=\"sc-field__label\">Log file</div>");
        __builder2.OpenElement(1449, "div");
        __builder2.AddAttribute(1450, "class", "sc-mono");
        // Prefers the log path reported by `DesktopHost` and falls back to `State.Paths.LogPath`
        // only when that path is null.
        __builder2.AddContent(1451, DesktopHost.LogPath ?? State.Paths.LogPath);
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1452, "\n                ");
        __builder2.OpenElement(1453, "button");
        __builder2.AddAttribute(1454, "type", "button");
        __builder2.AddAttribute(1455, "class", "sc-btn sc-btn--sm");
        // Clicking runs `OpenLogFolder` instead of an inline `FolderLauncher` call like the data
        // folder row uses.
        __builder2.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(1456, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(OpenLogFolder)));
        __builder2.AddContent(1457, "Open folder");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.CloseElement();
    }

    /// <summary>
    /// Checks and stores the credential typed into the secrets form. Both checks run before `_busy`
    /// is set, so a rejected form never disables the buttons. A successful store clears the form,
    /// reloads the list and tells the user the placeholder the agent can use. Any exception from
    /// storing or reloading is shown as an error, and `finally` always clears `_busy`.
    /// </summary>
    private async Task SaveSecretAsync()
    {
        // `SecretNames.TryNormalize` both validates the typed name and produces the form used from
        // here on. Every later step, and the message, uses `name`, not the raw `_secretName`.
        if (!SecretNames.TryNormalize(_secretName, out var name)) { Show("Give the credential a name (letters, digits, dots, dashes).", true); return; }
        // Only null or empty values are rejected. A value made of spaces passes and is stored
        // exactly as typed, without trimming.
        if (string.IsNullOrEmpty(_secretValue)) { Show("Paste the value to store.", true); return; }
        _busy = true;
        try
        {
            // The kind is "password" when either the site or the username has non-blank text, and
            // null only when both are blank. For example, site "example.org" with an empty
            // username gives "password".
            var kind = string.IsNullOrWhiteSpace(_secretSite) && string.IsNullOrWhiteSpace(_secretUsername) ? null : "password";
            // Site and username are trimmed, and blank ones become null. The secret value itself
            // is passed through unchanged.
            await State.SecretIntake.StoreAsync(name, _secretValue, kind,
                site: string.IsNullOrWhiteSpace(_secretSite) ? null : _secretSite.Trim(),
                username: string.IsNullOrWhiteSpace(_secretUsername) ? null : _secretUsername.Trim());
            // The fields are cleared only after the store succeeds. If `StoreAsync` throws, the
            // catch keeps what the user typed so they can try again.
            _secretName = _secretValue = _secretSite = _secretUsername = "";
            // The list is reloaded before the success message. If the reload throws, the user sees
            // the error message even though the secret was already stored.
            await RefreshSecretsAsync();
            // The message shows the normalized name and the reference string from
            // `SecretReference.Placeholder`.
            Show($"Saved {name}. The agent can use it as {SecretReference.Placeholder(name)}.", false);
        }
        catch (Exception ex) { Show("Could not save the credential: " + ex.Message, true); }
        finally { _busy = false; }
    }

    /// <summary>
    /// A mutable row describing one lane. Its strings default to empty rather than null so bound
    /// inputs always have a value. `Description` is the only optional field.
    /// </summary>
    private sealed class LaneRow
    {
        public string Name { get; set; } = "";
        public string Provider { get; set; } = "";
        public string Model { get; set; } = "";
        public string? Description { get; set; }
    }

    /// <summary>
    /// A mutable row describing one check command: the program to run, its arguments, a time limit
    /// and what counts as success.
    /// </summary>
    private sealed class CheckRow
    {
        public string Name { get; set; } = "";
        public string FileName { get; set; } = "";
        public string Arguments { get; set; } = "";
        /// <summary>
        /// A new row gets a 300-second (five-minute) limit unless the user changes it.
        /// </summary>
        public int TimeoutSeconds { get; set; } = 300;
        public string? WorkingDirectory { get; set; }
        /// <summary>
        /// Defaults to 0, so a new check expects exit code 0 unless set otherwise.
        /// </summary>
        public int ExpectedExitCode { get; set; }
        /// <summary>
        /// Null means no output text is required, and a value names text the check's output must
        /// contain.
        /// </summary>
        public string? RequiredOutput { get; set; }
    }
}
