/*
 * Builds the Credentials card of the settings page by hand with RenderTreeBuilder. It renders an
 * introduction, a keystore warning, a count with a button that opens a dialog listing stored
 * credentials filtered by a search box, and a form to add a credential or import a CSV. The list
 * reads _secrets and FilteredSecrets(). The inputs write back to _credentialSearch, _secretName,
 * _secretValue, _secretSite and _secretUsername through binders, and the buttons call
 * OpenCredentialsAsync, CloseCredentialsAsync, DeleteSecretAsync, SaveSecretAsync and
 * ImportPasswordsAsync. Sequence numbers are fixed literals so Blazor's diff can match frames
 * between renders.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Secrets;

namespace MileVan.App.Components.Pages;

public partial class Settings
{
    // ---- Credentials ----

    private void RenderCredentials(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "sc-card");
        builder.AddMarkupContent(2, "<h2 class=\"sc-card__title\">Credentials</h2>");
        builder.OpenElement(3, "p");
        builder.AddAttribute(4, "class", "sc-card__copy");
        builder.AddMarkupContent(5, "Passwords, tokens, and keys the agent may use without ever seeing them. Each value is encrypted with a key held by ");
        // KeyStoreLabel goes in through AddContent, so it is rendered as encoded text, unlike the
        // neighbouring markup fragments.
        builder.AddContent(6, KeyStoreLabel);
        builder.AddContent(7, " and stored in ");
        builder.AddMarkupContent(8,
            "<span class=\"sc-mono\">secrets.db</span>. In chat, the agent writes "
            + "<span class=\"sc-mono\">{{secret:name}}</span> where a value belongs and it is filled in when the command runs. "
            + "You can also type <span class=\"sc-mono\">/secret name value</span> in any session.");
        builder.CloseElement();

        // The warning appears only when the keystore reports itself unavailable, and the wording
        // depends on the platform: macOS and Mac Catalyst get one message, and every other OS gets
        // the other.
        if (!State.KeyStore.IsAvailable)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "sc-notice sc-notice--error");
            builder.AddAttribute(11, "role", "alert");
            builder.AddContent(12, OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst()
                ? "Encrypted credential storage is unavailable. New credentials cannot be stored until the OS keystore is available."
                : "No OS keystore is available on this computer, so new values are stored with a plaintext marker. File permissions on the data folder are the only protection.");
            builder.CloseElement();
        }

        // With no secrets, only the placeholder line is shown and there is no button to open the
        // dialog.
        if (_secrets.Count == 0)
        {
            builder.AddMarkupContent(13, "<p class=\"sc-muted\">Nothing stored yet.</p>");
        }
        else
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "sc-row");
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "sc-muted");
            builder.AddContent(18, _secrets.Count);
            builder.AddContent(19, " saved credentials");
            builder.CloseElement();
            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "type", "button");
            builder.AddAttribute(22, "class", "sc-btn");
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCredentialsAsync));
            builder.AddContent(24, "View saved credentials");
            builder.CloseElement();
            builder.CloseElement();
        }

        // The dialog is emitted on every render, including when nothing is stored, so the
        // reference capture below runs on each render.
        builder.OpenElement(25, "dialog");
        builder.AddAttribute(26, "id", "sc-credentials-dialog");
        builder.AddAttribute(27, "class", "sc-dialog");
        builder.AddAttribute(28, "aria-labelledby", "sc-credentials-title");
        // Any close of the dialog, whether from the Close button or the browser's own dismissal,
        // raises onclose and runs ClearCredentialSearch.
        builder.AddAttribute(29, "onclose", EventCallback.Factory.Create<EventArgs>(this, ClearCredentialSearch));
        builder.AddElementReferenceCapture(30, reference => _credentialsDialog = reference);

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "sc-row sc-row--between");
        builder.AddMarkupContent(33, "<h2 id=\"sc-credentials-title\" class=\"sc-card__title\">Saved credentials</h2>");
        builder.OpenElement(34, "button");
        builder.AddAttribute(35, "type", "button");
        builder.AddAttribute(36, "class", "sc-btn");
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseCredentialsAsync));
        builder.AddContent(38, "Close");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(39, "<p class=\"sc-muted\">Names and account hints only. Passwords and tokens stay protected.</p>");
        builder.AddMarkupContent(40, "<label class=\"sc-field__label\" for=\"sc-credential-search\">Search credentials</label>");
        builder.OpenElement(41, "input");
        builder.AddAttribute(42, "id", "sc-credential-search");
        builder.AddAttribute(43, "class", "sc-input");
        builder.AddAttribute(44, "type", "search");
        builder.AddAttribute(45, "value", BindConverter.FormatValue(_credentialSearch));
        // oninput updates _credentialSearch on every keystroke, so the count line and the table
        // re-filter while the user types rather than after the field loses focus.
        builder.AddAttribute(46, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => _credentialSearch = value, _credentialSearch));
        // This marks value as the attribute the oninput event updates, so the renderer does not
        // treat the browser-side edit as a conflicting change.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.OpenElement(47, "p");
        builder.AddAttribute(48, "class", "sc-muted");
        // FilteredSecrets() is called here, in the loop and in the emptiness check, and each call
        // evaluates it afresh.
        builder.AddContent(49, FilteredSecrets().Count());
        builder.AddContent(50, " of ");
        builder.AddContent(51, _secrets.Count);
        builder.AddContent(52, " credentials");
        builder.CloseElement();

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "sc-dialog__list");
        builder.OpenElement(55, "table");
        builder.AddAttribute(56, "class", "sc-table");
        builder.AddMarkupContent(57, "<thead><tr><th>Name</th><th>Kind</th><th>Site</th><th>User</th><th>Last used</th><th></th></tr></thead>");
        builder.OpenElement(58, "tbody");
        // Every row reuses sequence numbers 59 to 80 and carries no key, so the diff matches rows
        // by position; deleting one row shifts the rows below it.
        foreach (var entry in FilteredSecrets())
        {
            builder.OpenElement(59, "tr");

            builder.OpenElement(60, "td");
            builder.OpenElement(61, "span");
            builder.AddAttribute(62, "class", "sc-mono");
            builder.AddContent(63, entry.Name);
            builder.CloseElement();
            // Entries stored without encryption get a warning chip next to their name.
            if (!entry.IsEncrypted)
                builder.AddMarkupContent(64, "<span class=\"sc-chip sc-chip--warn\" title=\"Stored without OS keystore protection\">plain</span>");
            builder.CloseElement();

            builder.OpenElement(65, "td");
            builder.AddContent(66, entry.Kind);
            builder.CloseElement();

            builder.OpenElement(67, "td");
            // When SecretNames.Host returns null, for example for an empty or unparsable site, the
            // raw Site string is shown instead.
            builder.AddContent(68, SecretNames.Host(entry.Site) ?? entry.Site);
            builder.CloseElement();

            builder.OpenElement(69, "td");
            builder.AddContent(70, entry.UsernameHint);
            builder.CloseElement();

            builder.OpenElement(71, "td");
            // A null LastUsedUtc shows "never". Otherwise the UTC time is converted to local time
            // and formatted with "g", the current culture's short date plus short time.
            builder.AddContent(72, entry.LastUsedUtc?.ToLocalTime().ToString("g") ?? "never");
            builder.CloseElement();

            builder.OpenElement(73, "td");
            builder.OpenElement(74, "button");
            builder.AddAttribute(75, "type", "button");
            builder.AddAttribute(76, "class", "sc-btn sc-btn--sm sc-btn--danger");
            builder.AddAttribute(77, "title", "Delete");
            builder.AddAttribute(78, "aria-label", "Delete secret");
            // The lambda captures this iteration's entry, because a foreach variable is fresh per
            // iteration, so each button deletes its own row's name.
            builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteSecretAsync(entry.Name)));
            builder.AddMarkupContent(80, "✕");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        // The empty message sits after the table inside the scrolling list. It covers both an
        // empty store and a search that matches nothing.
        if (!FilteredSecrets().Any())
            builder.AddMarkupContent(81, "<p class=\"sc-muted\">No matching credentials.</p>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "sc-row");
        // Field takes the sequence, id, label, CSS class, input type, placeholder, autocomplete
        // and current value, plus the setter that stores edits. Null type, placeholder or
        // autocomplete arguments leave those attributes out of the rendered input.
        Field(84, "sc-secret-name", "Name", "sc-input sc-input--mono", null, "github-token", null, _secretName, value => _secretName = value);
        // The value input is type password with autocomplete off, so the secret is masked on
        // screen and the browser is asked not to offer saved entries for it.
        Field(85, "sc-secret-value", "Value", "sc-input", "password", "Paste the password, token, or key", "off", _secretValue, value => _secretValue = value);
        Field(86, "sc-secret-site", "Site (optional)", "sc-input", null, "https://github.com", null, _secretSite, value => _secretSite = value);
        Field(87, "sc-secret-user", "Username (optional)", "sc-input", null, null, "off", _secretUsername, value => _secretUsername = value);
        builder.CloseElement();

        builder.OpenElement(88, "div");
        builder.AddAttribute(89, "class", "sc-row");
        builder.OpenElement(90, "button");
        builder.AddAttribute(91, "type", "button");
        builder.AddAttribute(92, "class", "sc-btn sc-btn--primary");
        builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSecretAsync));
        builder.AddContent(94, "Save credential");
        builder.CloseElement();
        builder.OpenElement(95, "button");
        builder.AddAttribute(96, "type", "button");
        builder.AddAttribute(97, "class", "sc-btn");
        builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportPasswordsAsync));
        builder.AddContent(99, "Import passwords (CSV)");
        builder.CloseElement();
        builder.AddMarkupContent(100, "<span class=\"sc-muted\">Chrome, Edge, Firefox, Bitwarden, 1Password, and LastPass exports are recognized.</span>");
        // The spinner shows while _busy is true.
        if (_busy)
            builder.AddMarkupContent(101, "<span class=\"sc-spinner\"></span>");
        builder.CloseElement();

        builder.CloseElement();

        // Local helper that shares the enclosing builder. OpenRegion gives each call its own
        // sequence space, so the numbers 0 to 10 inside can repeat across the four fields without
        // clashing with each other or with the outer numbering.
        void Field(int sequence, string id, string label, string inputClass, string? type, string? placeholder, string? autocomplete, string? value, Action<string?> setter)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "sc-field");
            builder.AddMarkupContent(2, $"<label class=\"sc-field__label\" for=\"{id}\">{label}</label>");
            builder.OpenElement(3, "input");
            builder.AddAttribute(4, "id", id);
            builder.AddAttribute(5, "type", type);
            builder.AddAttribute(6, "class", inputClass);
            builder.AddAttribute(7, "autocomplete", autocomplete);
            builder.AddAttribute(8, "placeholder", placeholder);
            builder.AddAttribute(9, "value", BindConverter.FormatValue(value));
            // These fields bind on onchange, so the backing field updates only when the browser
            // commits the edit, usually on blur, not on each keystroke as the search box does.
            builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }
    }
}
