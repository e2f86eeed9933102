/*
 * Builds the markup for two settings cards, "Lanes" and "Fallback model search", by appending
 * elements to the render tree it is given. The lane card edits the ordered `_lanes` list in a
 * table with move and remove buttons, then binds a default-lane select, a max-lanes number, and a
 * hand-off toggle. The search card binds its toggles and limits to properties of
 * `_fallbackDiscovery`, plus two text fields held in their own fields. Every edit is written
 * straight into component state by its binder. Nothing is persisted until `SaveLanesAsync` or
 * `SaveFallbackDiscoveryAsync` runs, or state is replaced by `ResetLanesAsync`.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;

namespace MileVan.App.Components.Pages;

public partial class Settings : ComponentBase, IDisposable
{
    /// <summary>
    /// Appends both cards as sibling `section` elements to the caller's builder. Every
    /// `OpenElement` here has a matching `CloseElement`, so any edit must keep them balanced or the
    /// caller's tree nests wrongly.
    /// </summary>
    private void RenderLanesCard(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
    {
        // The first argument of each builder call is a sequence number that Blazor's diff uses to
        // match frames between renders. Each number belongs to one fixed source position, so a
        // loop reuses the same numbers on every iteration.
        __builder2.OpenElement(1030, "section");
        __builder2.AddAttribute(1031, "class", "sc-card");
        __builder2.AddMarkupContent(1032, "<h2 class=\"sc-card__title\">Lanes</h2>\n        ");
        __builder2.AddMarkupContent(1033, "<p class=\"sc-card__copy\">A lane is one model the agent can run on. Lanes higher in the list are tried first when a task is handed off.</p>");
        // An empty list shows the note instead of the table, while the provider datalist, the add
        // button and the lane controls below still render. The first lane added therefore has its
        // provider suggestions ready.
        if (_lanes.Count == 0)
        {
            __builder2.AddMarkupContent(1034, "<p class=\"sc-muted\">No custom lanes: the app is using lanes it detected automatically. Add one to take control.</p>");
        }
        else
        {
            __builder2.OpenElement(1035, "table");
            __builder2.AddAttribute(1036, "class", "sc-table");
            __builder2.AddMarkupContent(1037, "<thead><tr><th>Name</th><th>Provider</th><th>Model</th><th>Description</th><th></th></tr></thead>\n                ");
            __builder2.OpenElement(1038, "tbody");
            // Copying `i` into `index` gives each iteration its own variable for the button
            // lambdas. A `for` loop has a single `i`, so with 3 lanes every button would otherwise
            // call `Move(3, …)` or `RemoveAt(3)` after the loop ends.
            for (int i = 0; i < _lanes.Count; i++) {
                int index = i;
                // `row` is also a per-iteration local, so each row's binders write into their own
                // entry.
                LaneRow row = _lanes[i];
                // A row is dimmed only when both hold: `NativeOff` is set and `IsNativeProvider`
                // accepts the row's provider. With `NativeOff` false, no row is dimmed whatever
                // its provider.
                bool native = NativeOff && IsNativeProvider(row.Provider);
                __builder2.OpenElement(1039, "tr");
                // Blazor leaves out an attribute whose value is null, so rows that are not dimmed
                // get no `class` or `title` at all rather than empty ones.
                __builder2.AddAttribute(1040, "class", native ? "sc-lane--off" : null);
                __builder2.AddAttribute(1041, "title", native ? NativeApprovalNote : null);
                __builder2.OpenElement(1042, "td");
                __builder2.OpenElement(1043, "input");
                __builder2.AddAttribute(1044, "class", "sc-input");
                __builder2.AddAttribute(1045, "aria-label", "Lane name");
                // The value is formatted for display here. The binder on the next line writes the
                // changed text back into `row.Name` on `onchange`, which fires when the field
                // loses focus, not on each keystroke.
                __builder2.AddAttribute(1046, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(row.Name, null));
                __builder2.AddAttribute(1047, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => row.Name = __value, row.Name));
                // Tells the renderer that the `onchange` handler updates `value`, so the DOM field
                // stays in step with the bound property after the event.
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1048, "\n                            ");
                __builder2.OpenElement(1049, "td");
                __builder2.OpenElement(1050, "input");
                __builder2.AddAttribute(1051, "class", "sc-input");
                // `list` points at the datalist rendered further down with id `sc-provider-ids`,
                // which offers `KnownProviders` as suggestions. Any text can still be typed, and
                // the two ids must be renamed together.
                __builder2.AddAttribute(1052, "list", "sc-provider-ids");
                __builder2.AddAttribute(1053, "aria-label", "Provider");
                __builder2.AddAttribute(1054, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(row.Provider, null));
                // Changing the provider can change whether this row counts as native, so dimming
                // and the native note follow on the next render.
                __builder2.AddAttribute(1055, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => row.Provider = __value, row.Provider));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1056, "\n                            ");
                __builder2.OpenElement(1057, "td");
                __builder2.OpenElement(1058, "input");
                __builder2.AddAttribute(1059, "class", "sc-input sc-input--mono");
                __builder2.AddAttribute(1060, "aria-label", "Model");
                __builder2.AddAttribute(1061, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(row.Model, null));
                // The model field gets the extra mono class, presumably for readability of
                // identifiers. Its binding works the same way as the name field's.
                __builder2.AddAttribute(1062, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => row.Model = __value, row.Model));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1063, "\n                            ");
                __builder2.OpenElement(1064, "td");
                __builder2.OpenElement(1065, "input");
                __builder2.AddAttribute(1066, "class", "sc-input");
                __builder2.AddAttribute(1067, "aria-label", "Description");
                __builder2.AddAttribute(1068, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(row.Description, null));
                __builder2.AddAttribute(1069, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => row.Description = __value, row.Description));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1070, "\n                            ");
                __builder2.OpenElement(1071, "td");
                __builder2.OpenElement(1072, "div");
                __builder2.AddAttribute(1073, "class", "sc-row");
                __builder2.OpenElement(1074, "button");
                __builder2.AddAttribute(1075, "type", "button");
                __builder2.AddAttribute(1076, "class", "sc-btn sc-btn--sm");
                __builder2.AddAttribute(1077, "title", "Move up");
                __builder2.AddAttribute(1078, "aria-label", "Move up");
                // Passes -1 to move this lane one place up, which means earlier in the list and so
                // tried earlier. How `Move` treats the first row is decided inside `Move`.
                __builder2.AddAttribute(1079, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Move(index, -1)));
                __builder2.AddMarkupContent(1080, "↑");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1081, "\n                                    ");
                __builder2.OpenElement(1082, "button");
                __builder2.AddAttribute(1083, "type", "button");
                __builder2.AddAttribute(1084, "class", "sc-btn sc-btn--sm");
                __builder2.AddAttribute(1085, "title", "Move down");
                __builder2.AddAttribute(1086, "aria-label", "Move down");
                // Passes +1 to move the lane one place down.
                __builder2.AddAttribute(1087, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Move(index, 1)));
                __builder2.AddMarkupContent(1088, "↓");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1089, "\n                                    ");
                __builder2.OpenElement(1090, "button");
                __builder2.AddAttribute(1091, "type", "button");
                __builder2.AddAttribute(1092, "class", "sc-btn sc-btn--sm sc-btn--danger");
                __builder2.AddAttribute(1093, "title", "Remove");
                __builder2.AddAttribute(1094, "aria-label", "Remove lane");
                // Removes the entry straight from `_lanes`. Because the callback targets this
                // component, it re-renders afterwards, and later rows get new indexes and fresh
                // lambdas. The removal is not stored until "Save lanes".
                __builder2.AddAttribute(1095, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _lanes.RemoveAt(index)));
                __builder2.AddMarkupContent(1096, "✕");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                // Closes the `tr`. The cell, `div` and button closes above must keep this exact
                // order.
                __builder2.CloseElement();
            }
            // Closes `tbody`, then the table on the next line.
            __builder2.CloseElement();
            __builder2.CloseElement();
            // The explanatory note appears only when `NativeOff` is set and at least one lane
            // passes the same `IsNativeProvider` check used for dimming. It therefore shows
            // exactly when some row is dimmed.
            if (NativeOff)
            {
                if (_lanes.Any(r => IsNativeProvider(r.Provider)))
                {
                    __builder2.OpenElement(1097, "p");
                    __builder2.AddAttribute(1098, "class", "sc-muted sc-note");
                    __builder2.AddContent(1099, "Dimmed lanes are native agents. ");
                    __builder2.AddContent(1100, NativeApprovalNote);
                    __builder2.CloseElement();
                }
            }
        }
        // Rendered outside the empty-list branch so the `sc-provider-ids` target exists whenever a
        // provider input does. One option is written for each entry of `KnownProviders`.
        __builder2.OpenElement(1101, "datalist");
        __builder2.AddAttribute(1102, "id", "sc-provider-ids");
        foreach (var provider in KnownProviders)
        {
            __builder2.OpenElement(1103, "option");
            __builder2.AddAttribute(1104, "value", provider);
            __builder2.CloseElement();
        }
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1105, "\n\n        ");
        __builder2.OpenElement(1106, "div");
        __builder2.AddAttribute(1107, "class", "sc-row");
        __builder2.OpenElement(1108, "button");
        __builder2.AddAttribute(1109, "type", "button");
        __builder2.AddAttribute(1110, "class", "sc-btn");
        // `AddLane` appends to `_lanes`. The component re-renders after the callback, so the new
        // row appears and its name joins the default-lane options.
        __builder2.AddAttribute(1111, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, AddLane));
        __builder2.AddContent(1112, "Add lane");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1113, "\n\n        ");
        __builder2.OpenElement(1114, "div");
        __builder2.AddAttribute(1115, "class", "sc-row");
        __builder2.OpenElement(1116, "div");
        __builder2.AddAttribute(1117, "class", "sc-field");
        __builder2.AddMarkupContent(1118, "<label class=\"sc-field__label\" for=\"sc-default-lane\">Default lane</label>\n                ");
        __builder2.OpenElement(1119, "select");
        __builder2.AddAttribute(1120, "id", "sc-default-lane");
        __builder2.AddAttribute(1121, "class", "sc-select");
        // Bound to `_laneDefault`. The first option, labelled "First lane", stands for no named
        // default, and the rest are the current lane names.
        __builder2.AddAttribute(1122, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_laneDefault, null));
        __builder2.AddAttribute(1123, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _laneDefault = __value, _laneDefault));
        __builder2.SetUpdatesAttributeName("value");
        __builder2.OpenElement(1124, "option");
        __builder2.AddAttribute(1125, "value");
        __builder2.AddContent(1126, "First lane");
        __builder2.CloseElement();
        // `LaneNames()` is evaluated on every render, so a lane rename committed by its `onchange`
        // appears here on the next render.
        foreach (var name in LaneNames())
        {
            __builder2.OpenElement(1127, "option");
            __builder2.AddAttribute(1128, "value", name);
            __builder2.AddContent(1129, name);
            __builder2.CloseElement();
        }
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1130, "\n            ");
        __builder2.OpenElement(1131, "div");
        __builder2.AddAttribute(1132, "class", "sc-field");
        __builder2.AddMarkupContent(1133, "<label class=\"sc-field__label\" for=\"sc-max-lanes\">Max lanes per request</label>\n                ");
        __builder2.OpenElement(1134, "input");
        __builder2.AddAttribute(1135, "id", "sc-max-lanes");
        __builder2.AddAttribute(1136, "type", "number");
        // `min` and `max` shape the browser's number control. The binder applies no range of its
        // own when it assigns `_maxLanes`.
        __builder2.AddAttribute(1137, "min", "1");
        __builder2.AddAttribute(1138, "max", "10");
        __builder2.AddAttribute(1139, "class", "sc-input");
        // Formatting and parsing with the invariant culture matches the dot decimal format that
        // HTML number inputs use, whatever culture the server runs under.
        __builder2.AddAttribute(1140, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_maxLanes, CultureInfo.InvariantCulture));
        __builder2.AddAttribute(1141, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _maxLanes = __value, _maxLanes, CultureInfo.InvariantCulture));
        __builder2.SetUpdatesAttributeName("value");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1142, "\n            ");
        __builder2.OpenElement(1143, "label");
        __builder2.AddAttribute(1144, "class", "sc-toggle");
        __builder2.OpenElement(1145, "input");
        __builder2.AddAttribute(1146, "type", "checkbox");
        // Checkbox binding uses `checked` instead of `value`, and the next lines name `checked` as
        // the attribute the change updates.
        __builder2.AddAttribute(1147, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_handOff, null));
        __builder2.AddAttribute(1148, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _handOff = __value, _handOff));
        __builder2.SetUpdatesAttributeName("checked");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1149, "\n                <span class=\"sc-toggle__track\"></span>\n                ");
        __builder2.AddMarkupContent(1150, "<span>Try another route when a provider is unavailable or a model declines the request</span>");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1151, "\n\n        ");
        __builder2.OpenElement(1152, "div");
        __builder2.AddAttribute(1153, "class", "sc-row");
        __builder2.OpenElement(1154, "button");
        __builder2.AddAttribute(1155, "type", "button");
        __builder2.AddAttribute(1156, "class", "sc-btn sc-btn--primary");
        // Saves the lane settings: the list order, `_laneDefault`, `_maxLanes` and `_handOff` as
        // held in component state at click time.
        __builder2.AddAttribute(1157, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveLanesAsync));
        __builder2.AddContent(1158, "Save lanes");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1159, "\n            ");
        __builder2.OpenElement(1160, "button");
        __builder2.AddAttribute(1161, "type", "button");
        __builder2.AddAttribute(1162, "class", "sc-btn");
        // Replaces the edited lanes with the detected defaults through `ResetLanesAsync`. Unsaved
        // edits in the table are dropped by whatever state that method sets.
        __builder2.AddAttribute(1163, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ResetLanesAsync));
        __builder2.AddContent(1164, "Reset to detected defaults");
        __builder2.CloseElement();
        // The spinner reflects `_busy`, which the async handlers are expected to toggle. These two
        // buttons stay clickable while it shows.
        if (_busy)
        {
            __builder2.AddMarkupContent(1165, "<span class=\"sc-spinner\"></span>");
        }
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1166, "\n    ");
        // The second card is a sibling section with its own save button. Saving lanes and saving
        // model search are separate actions.
        __builder2.OpenElement(1167, "section");
        __builder2.AddAttribute(1168, "class", "sc-card");
        __builder2.AddMarkupContent(1169, "<h2 class=\"sc-card__title\">Fallback model search</h2>\n        ");
        __builder2.AddMarkupContent(1170, "<p class=\"sc-card__copy\">When a provider is unavailable, search configured catalogs for alternatives within these limits. Your model choice determines where to start. When a model declines, enabled hand-offs prefer your less restricted fallback models. All attempts count toward Max lanes per request.</p>\n        ");
        __builder2.OpenElement(1171, "label");
        __builder2.AddAttribute(1172, "class", "sc-toggle");
        __builder2.OpenElement(1173, "input");
        __builder2.AddAttribute(1174, "id", "sc-discovery-enabled");
        __builder2.AddAttribute(1175, "type", "checkbox");
        __builder2.AddAttribute(1176, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_fallbackDiscovery.Enabled, null));
        // These binders write straight into `_fallbackDiscovery`, so the object holds unsaved
        // edits until `SaveFallbackDiscoveryAsync` runs.
        __builder2.AddAttribute(1177, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _fallbackDiscovery.Enabled = __value, _fallbackDiscovery.Enabled));
        __builder2.SetUpdatesAttributeName("checked");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1178, "\n            <span class=\"sc-toggle__track\"></span>");
        __builder2.AddMarkupContent(1179, "<span>Find alternative models when a provider is unavailable</span>");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1180, "\n        ");
        __builder2.OpenElement(1181, "label");
        __builder2.AddAttribute(1182, "class", "sc-toggle");
        __builder2.OpenElement(1183, "input");
        __builder2.AddAttribute(1184, "id", "sc-response-memory");
        __builder2.AddAttribute(1185, "type", "checkbox");
        __builder2.AddAttribute(1186, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_fallbackDiscovery.RememberResponses, null));
        // A separate switch that stores `_fallbackDiscovery.RememberResponses`. It is bound
        // independently of `Enabled`, so either can be on while the other is off.
        __builder2.AddAttribute(1187, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _fallbackDiscovery.RememberResponses = __value, _fallbackDiscovery.RememberResponses));
        __builder2.SetUpdatesAttributeName("checked");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1188, "\n            <span class=\"sc-toggle__track\"></span>");
        __builder2.AddMarkupContent(1189, "<span>Remember model responses and use them to rank alternatives</span>");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1190, "\n        ");
        __builder2.OpenElement(1191, "div");
        __builder2.AddAttribute(1192, "class", "sc-row");
        __builder2.OpenElement(1193, "div");
        __builder2.AddAttribute(1194, "class", "sc-field");
        __builder2.AddMarkupContent(1195, "<label class=\"sc-field__label\" for=\"sc-discovery-providers\">Catalog providers</label>");
        __builder2.OpenElement(1196, "input");
        __builder2.AddAttribute(1197, "id", "sc-discovery-providers");
        __builder2.AddAttribute(1198, "class", "sc-input");
        __builder2.AddAttribute(1199, "placeholder", "OpenRouter");
        // Catalog providers are held as plain text in `_discoveryProviders`, not on
        // `_fallbackDiscovery`. The placeholder is only a hint and sets no value.
        __builder2.AddAttribute(1200, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_discoveryProviders, null));
        __builder2.AddAttribute(1201, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _discoveryProviders = __value, _discoveryProviders));
        __builder2.SetUpdatesAttributeName("value");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1202, "\n            ");
        __builder2.OpenElement(1203, "div");
        __builder2.AddAttribute(1204, "class", "sc-field");
        __builder2.AddMarkupContent(1205, "<label class=\"sc-field__label\" for=\"sc-discovery-namespaces\">Preferred model families</label>");
        __builder2.OpenElement(1206, "input");
        __builder2.AddAttribute(1207, "id", "sc-discovery-namespaces");
        __builder2.AddAttribute(1208, "class", "sc-input");
        __builder2.AddAttribute(1209, "placeholder", "Comma-separated catalog namespaces");
        // Preferred families are also free text in `_discoveryNamespaces`, and the placeholder
        // asks for a comma-separated list.
        __builder2.AddAttribute(1210, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_discoveryNamespaces, null));
        __builder2.AddAttribute(1211, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _discoveryNamespaces = __value, _discoveryNamespaces));
        __builder2.SetUpdatesAttributeName("value");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1212, "\n        ");
        __builder2.OpenElement(1213, "div");
        __builder2.AddAttribute(1214, "class", "sc-row");
        __builder2.OpenElement(1215, "div");
        __builder2.AddAttribute(1216, "class", "sc-field");
        __builder2.AddMarkupContent(1217, "<label class=\"sc-field__label\" for=\"sc-discovery-count\">Candidates per request</label>");
        __builder2.OpenElement(1218, "input");
        __builder2.AddAttribute(1219, "id", "sc-discovery-count");
        __builder2.AddAttribute(1220, "class", "sc-input");
        __builder2.AddAttribute(1221, "type", "number");
        __builder2.AddAttribute(1222, "min", "1");
        __builder2.AddAttribute(1223, "max", "10");
        // Bound with the invariant culture like the other numbers. The 1 to 10 limits are again
        // only attributes of the browser control.
        __builder2.AddAttribute(1224, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_fallbackDiscovery.MaxCandidates, CultureInfo.InvariantCulture));
        __builder2.AddAttribute(1225, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _fallbackDiscovery.MaxCandidates = __value, _fallbackDiscovery.MaxCandidates, CultureInfo.InvariantCulture));
        __builder2.SetUpdatesAttributeName("value");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1226, "\n            ");
        __builder2.OpenElement(1227, "div");
        __builder2.AddAttribute(1228, "class", "sc-field");
        __builder2.AddMarkupContent(1229, "<label class=\"sc-field__label\" for=\"sc-discovery-input\">Max input price per million tokens ($)</label>");
        __builder2.OpenElement(1230, "input");
        __builder2.AddAttribute(1231, "id", "sc-discovery-input");
        __builder2.AddAttribute(1232, "class", "sc-input");
        __builder2.AddAttribute(1233, "type", "number");
        __builder2.AddAttribute(1234, "min", "0");
        // A step of 0.01 lets the control accept cent amounts. Under any server culture, typed
        // "0.25" parses as 0.25 through the invariant-culture binder.
        __builder2.AddAttribute(1235, "step", "0.01");
        __builder2.AddAttribute(1236, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_fallbackDiscovery.MaxInputPricePerMillionUsd, CultureInfo.InvariantCulture));
        // The value is stored per million tokens in dollars, as the label says. A limit of 0.5
        // allows a catalog input price up to half a dollar per million.
        __builder2.AddAttribute(1237, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _fallbackDiscovery.MaxInputPricePerMillionUsd = __value, _fallbackDiscovery.MaxInputPricePerMillionUsd, CultureInfo.InvariantCulture));
        __builder2.SetUpdatesAttributeName("value");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1238, "\n            ");
        __builder2.OpenElement(1239, "div");
        __builder2.AddAttribute(1240, "class", "sc-field");
        __builder2.AddMarkupContent(1241, "<label class=\"sc-field__label\" for=\"sc-discovery-output\">Max output price per million tokens ($)</label>");
        __builder2.OpenElement(1242, "input");
        __builder2.AddAttribute(1243, "id", "sc-discovery-output");
        __builder2.AddAttribute(1244, "class", "sc-input");
        __builder2.AddAttribute(1245, "type", "number");
        __builder2.AddAttribute(1246, "min", "0");
        __builder2.AddAttribute(1247, "step", "0.01");
        __builder2.AddAttribute(1248, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_fallbackDiscovery.MaxOutputPricePerMillionUsd, CultureInfo.InvariantCulture));
        // Same handling as the input price, but for output tokens.
        __builder2.AddAttribute(1249, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _fallbackDiscovery.MaxOutputPricePerMillionUsd = __value, _fallbackDiscovery.MaxOutputPricePerMillionUsd, CultureInfo.InvariantCulture));
        __builder2.SetUpdatesAttributeName("value");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(1250, "\n        ");
        __builder2.AddMarkupContent(1251, "<p class=\"sc-muted\">Catalog prices and tool support filter candidates; they do not prove quality or willingness. The chat names every model tried and retains its result.</p>\n        ");
        __builder2.OpenElement(1252, "button");
        __builder2.AddAttribute(1253, "class", "sc-btn sc-btn--primary");
        // A boolean `true` renders the bare `disabled` attribute, and `false` leaves it out, so
        // the button is blocked only while `_busy` is set.
        __builder2.AddAttribute(1254, "disabled", _busy);
        // Saves only the model-search settings, meaning `_fallbackDiscovery` and the two text
        // fields, without touching lane state.
        __builder2.AddAttribute(1255, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveFallbackDiscoveryAsync));
        __builder2.AddContent(1256, "Save model search");
        __builder2.CloseElement();
        // Closes the second card's section, ending all output appended by this method.
        __builder2.CloseElement();
    }
}
