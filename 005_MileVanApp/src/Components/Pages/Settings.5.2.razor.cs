/*
 * Builds three cards of the Settings page by hand with RenderTreeBuilder: work limits with an
 * editable list of verification checks, Chrome and computer control, and attachment limits. Each
 * input shows a private field of the component through BindConverter and writes user edits
 * straight back to that field through an onchange binder. Those fields therefore hold unsaved
 * edits until a save button runs SaveRuntimeAsync, SaveComputerAsync or SaveAttachmentsAsync. All
 * three save buttons are disabled while _busy is set or State.AnyTurnRunning is true. Numeric
 * fields format and parse with the invariant culture, and every call site carries a fixed sequence
 * number that the renderer's diff relies on.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Services;
using SydeTor.Coding.Computer;

namespace MileVan.App.Components.Pages;

public partial class Settings : ComponentBase, IDisposable
{
    /// <summary>
    /// Renders the work card: four numeric limit inputs, one row of fields per entry in _checks, an
    /// add button, and the save button that calls SaveRuntimeAsync. This method does not check or
    /// clamp any entered value; fields hold whatever the binders accept.
    /// </summary>
    private void RenderWorkSettings(RenderTreeBuilder builder)
    {
        // The same culture is used for formatting and parsing, so numbers round-trip identically
        // on any OS locale. A browser number input always posts digits with a dot as the decimal
        // separator.
        var invariant = CultureInfo.InvariantCulture;

        // Sequence numbers are literal, unique per call site and rising in source order. The
        // renderer's diff matches frames by them, so new elements need new unused literal numbers
        // rather than computed ones.
        builder.OpenElement(703, "section");
        builder.AddAttribute(704, "class", "sc-card");
        // AddMarkupContent inserts its string as raw HTML, so these static strings must stay
        // well-formed markup. The trailing newline and spaces only add whitespace text between
        // elements.
        builder.AddMarkupContent(705, "<h2 class=\"sc-card__title\">Work limits and verification</h2>\n        ");
        builder.AddMarkupContent(706, "<p class=\"sc-card__copy\">Limits apply across all models in a job. Zero means unlimited. Verification checks run after the model finishes; a finished answer alone does not prove the task is complete.</p>\n        ");

        builder.OpenElement(707, "div");
        builder.AddAttribute(708, "class", "sc-row");

        builder.OpenElement(709, "div");
        builder.AddAttribute(710, "class", "sc-field");
        builder.AddMarkupContent(711, "<label class=\"sc-field__label\" for=\"sc-limit-minutes\">Time limit (minutes)</label>");
        builder.OpenElement(712, "input");
        builder.AddAttribute(713, "id", "sc-limit-minutes");
        builder.AddAttribute(714, "class", "sc-input");
        builder.AddAttribute(715, "type", "number");
        builder.AddAttribute(716, "min", "0");
        // FormatValue turns the int into its invariant string, e.g. 30 becomes "30". A stored 0 is
        // shown as 0, which the card copy defines as no limit.
        builder.AddAttribute(717, "value", BindConverter.FormatValue(_limitMinutes, invariant));
        // The binder parses the posted string back to int with the same culture and calls the
        // lambda only when parsing succeeds. Text such as "1.5", or a number past int range,
        // leaves _limitMinutes unchanged.
        builder.AddAttribute(718, "onchange", EventCallback.Factory.CreateBinder(this,
            (int value) => _limitMinutes = value, _limitMinutes, invariant));
        // Marks value as the attribute this onchange updates, so the renderer records what the
        // user entered. If the setter did not run or kept the old number, the next diff sees a
        // difference and pushes the field's value back into the input.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(719, "\n            ");

        builder.OpenElement(720, "div");
        builder.AddAttribute(721, "class", "sc-field");
        builder.AddMarkupContent(722, "<label class=\"sc-field__label\" for=\"sc-limit-tools\">Tool calls</label>");
        builder.OpenElement(723, "input");
        builder.AddAttribute(724, "id", "sc-limit-tools");
        builder.AddAttribute(725, "class", "sc-input");
        builder.AddAttribute(726, "type", "number");
        // min only shapes the browser's stepper and validity state; a typed negative number is
        // still posted and stored by the binder.
        builder.AddAttribute(727, "min", "0");
        builder.AddAttribute(728, "value", BindConverter.FormatValue(_limitTools, invariant));
        builder.AddAttribute(729, "onchange", EventCallback.Factory.CreateBinder(this,
            (int value) => _limitTools = value, _limitTools, invariant));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(730, "\n            ");

        builder.OpenElement(731, "div");
        builder.AddAttribute(732, "class", "sc-field");
        builder.AddMarkupContent(733, "<label class=\"sc-field__label\" for=\"sc-limit-tokens\">Reported tokens</label>");
        builder.OpenElement(734, "input");
        builder.AddAttribute(735, "id", "sc-limit-tokens");
        builder.AddAttribute(736, "class", "sc-input");
        builder.AddAttribute(737, "type", "number");
        builder.AddAttribute(738, "min", "0");
        // The token limit is a long, so the binder uses the long parser, and values above int's
        // range, such as 5000000000, are accepted here.
        builder.AddAttribute(739, "value", BindConverter.FormatValue(_limitTokens, invariant));
        builder.AddAttribute(740, "onchange", EventCallback.Factory.CreateBinder(this,
            (long value) => _limitTokens = value, _limitTokens, invariant));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(741, "\n            ");

        builder.OpenElement(742, "div");
        builder.AddAttribute(743, "class", "sc-field");
        builder.AddMarkupContent(744, "<label class=\"sc-field__label\" for=\"sc-repair-attempts\">Verification repair attempts</label>");
        builder.OpenElement(745, "input");
        builder.AddAttribute(746, "id", "sc-repair-attempts");
        builder.AddAttribute(747, "class", "sc-input");
        builder.AddAttribute(748, "type", "number");
        // The 0 to 10 range for repair attempts exists only in the markup; nothing in this method
        // enforces it.
        builder.AddAttribute(749, "min", "0");
        builder.AddAttribute(750, "max", "10");
        builder.AddAttribute(751, "value", BindConverter.FormatValue(_repairAttempts, invariant));
        builder.AddAttribute(752, "onchange", EventCallback.Factory.CreateBinder(this,
            (int value) => _repairAttempts = value, _repairAttempts, invariant));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(753, "\n        ");
        builder.AddMarkupContent(754, "<p class=\"sc-muted\">Token limits depend on provider usage reports. Providers that do not report usage show it as unavailable.</p>");

        // Renders one row per CheckRow in _checks, in list order. Every row reuses the same
        // sequence numbers and carries no key, so the diff pairs rows by position. Removing the
        // first check makes the second check's values render into the first row's DOM nodes.
        foreach (var check in _checks)
        {
            builder.OpenElement(755, "div");
            builder.AddAttribute(756, "class", "sc-row");

            builder.OpenElement(757, "div");
            builder.AddAttribute(758, "class", "sc-field");
            builder.AddMarkupContent(759, "<label class=\"sc-field__label\">Check name</label>");
            builder.OpenElement(760, "input");
            builder.AddAttribute(761, "class", "sc-input");
            builder.AddAttribute(762, "aria-label", "Check name");
            builder.AddAttribute(763, "value", BindConverter.FormatValue(check.Name));
            // String fields use the culture-free binder. The lambda writes into the CheckRow
            // object itself, so edits change the list entry in place.
            builder.AddAttribute(764, "onchange", EventCallback.Factory.CreateBinder(this,
                (string value) => check.Name = value, check.Name));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(765, "\n                ");

            builder.OpenElement(766, "div");
            builder.AddAttribute(767, "class", "sc-field");
            builder.AddMarkupContent(768, "<label class=\"sc-field__label\">Executable</label>");
            builder.OpenElement(769, "input");
            builder.AddAttribute(770, "class", "sc-input");
            builder.AddAttribute(771, "aria-label", "Check executable");
            // The placeholder is only a hint shown while the input is empty; it is never written
            // to check.FileName.
            builder.AddAttribute(772, "placeholder", "dotnet");
            builder.AddAttribute(773, "value", BindConverter.FormatValue(check.FileName));
            builder.AddAttribute(774, "onchange", EventCallback.Factory.CreateBinder(this,
                (string value) => check.FileName = value, check.FileName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(775, "\n                ");

            builder.OpenElement(776, "div");
            builder.AddAttribute(777, "class", "sc-field");
            builder.AddMarkupContent(778, "<label class=\"sc-field__label\">Arguments (one per line)</label>");
            builder.OpenElement(779, "textarea");
            builder.AddAttribute(780, "class", "sc-input");
            builder.AddAttribute(781, "aria-label", "Check arguments");
            builder.AddAttribute(782, "placeholder", "test");
            // Arguments is one string bound to a textarea, so the line breaks that separate
            // arguments are kept inside check.Arguments.
            builder.AddAttribute(783, "value", BindConverter.FormatValue(check.Arguments));
            builder.AddAttribute(784, "onchange", EventCallback.Factory.CreateBinder(this,
                (string value) => check.Arguments = value, check.Arguments));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(785, "\n                ");

            builder.OpenElement(786, "div");
            builder.AddAttribute(787, "class", "sc-field");
            builder.AddMarkupContent(788, "<label class=\"sc-field__label\">Required output (optional)</label>");
            builder.OpenElement(789, "input");
            builder.AddAttribute(790, "class", "sc-input");
            builder.AddAttribute(791, "aria-label", "Required check output");
            builder.AddAttribute(792, "value", BindConverter.FormatValue(check.RequiredOutput));
            builder.AddAttribute(793, "onchange", EventCallback.Factory.CreateBinder(this,
                (string value) => check.RequiredOutput = value, check.RequiredOutput));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(794, "\n                ");

            builder.OpenElement(795, "button");
            builder.AddAttribute(796, "type", "button");
            builder.AddAttribute(797, "class", "sc-btn sc-btn--sm sc-btn--danger");
            // The lambda captures this pass's check, because each foreach pass has its own
            // variable, so each button removes its own row. The list changes only when the click
            // is handled, not during this loop, and the EventCallback re-renders the component
            // afterwards.
            builder.AddAttribute(798, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => { _checks.Remove(check); }));
            builder.AddContent(799, "Remove check");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(800, "button");
        builder.AddAttribute(801, "type", "button");
        builder.AddAttribute(802, "class", "sc-btn");
        // Appends a CheckRow with its default values. The re-render after the click shows it as a
        // new row at the end.
        builder.AddAttribute(803, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => { _checks.Add(new CheckRow()); }));
        builder.AddContent(804, "Add verification check");
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(805, "\n");

        builder.OpenElement(806, "button");
        builder.AddAttribute(807, "type", "button");
        builder.AddAttribute(808, "class", "sc-btn sc-btn--primary");
        // For a bool, the renderer omits disabled when false and writes it when true, so this
        // button is inert while _busy is set or any turn runs.
        builder.AddAttribute(809, "disabled", _busy || State.AnyTurnRunning);
        builder.AddAttribute(810, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveRuntimeAsync));
        builder.AddContent(811, "Save work settings");
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the Chrome and computer card. The UsePersonalChrome toggle picks the branch:
    /// personal-Chrome setup with a user data folder, or a separate profile folder. Both paths are
    /// properties of _computer, so switching the toggle hides a field without clearing it. The
    /// connection endpoint field and the save button render in either case.
    /// </summary>
    private void RenderComputerSettings(RenderTreeBuilder builder)
    {
        builder.OpenElement(821, "section");
        builder.AddAttribute(822, "class", "sc-card");
        builder.AddMarkupContent(823, "<h2 class=\"sc-card__title\">Chrome and computer control</h2>\n        ");
        builder.OpenElement(824, "p");
        builder.AddAttribute(825, "class", "sc-card__copy");
        // AddContent adds escaped plain text. The trailing space in this literal separates it from
        // PlatformText.DesktopControl in the same paragraph.
        builder.AddContent(826, "Use your regular Chrome to keep your existing tabs and signed-in sessions. Chrome asks you to allow the connection. ");
        builder.AddContent(827, PlatformText.DesktopControl);
        builder.CloseElement();
        builder.AddMarkupContent(828, "\n        ");

        builder.OpenElement(829, "label");
        builder.AddAttribute(830, "class", "sc-toggle");
        builder.OpenElement(831, "input");
        builder.AddAttribute(832, "type", "checkbox");
        // Checkboxes bind through checked instead of value. FormatValue supplies the bool, and the
        // binder turns the change event's value back into a bool.
        builder.AddAttribute(833, "checked", BindConverter.FormatValue(_computer.Enabled));
        builder.AddAttribute(834, "onchange", EventCallback.Factory.CreateBinder(this,
            (bool value) => _computer.Enabled = value, _computer.Enabled));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(835, "<span class=\"sc-toggle__track\"></span>");
        builder.AddMarkupContent(836, "<span>Enable Chrome and computer tools</span>");
        builder.CloseElement();
        builder.AddMarkupContent(837, "\n        ");

        builder.OpenElement(838, "label");
        builder.AddAttribute(839, "class", "sc-toggle");
        builder.OpenElement(840, "input");
        builder.AddAttribute(841, "type", "checkbox");
        builder.AddAttribute(842, "checked", BindConverter.FormatValue(_computer.UsePersonalChrome));
        builder.AddAttribute(843, "onchange", EventCallback.Factory.CreateBinder(this,
            (bool value) => _computer.UsePersonalChrome = value, _computer.UsePersonalChrome));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(844, "<span class=\"sc-toggle__track\"></span>");
        builder.AddMarkupContent(845, "<span>Use my regular Chrome profile and sessions</span>");
        builder.CloseElement();

        // Evaluated on every render, so ticking the checkbox above swaps branches on the re-render
        // that follows its change event.
        if (_computer.UsePersonalChrome)
        {
            builder.AddMarkupContent(846, "<p class=\"sc-muted\">In Chrome 144 or newer, open connection setup, enable remote debugging, then return here and connect. Choose Allow when Chrome asks.</p>\n            ");
            builder.OpenElement(847, "div");
            builder.AddAttribute(848, "class", "sc-row");
            builder.OpenElement(849, "button");
            builder.AddAttribute(850, "type", "button");
            builder.AddAttribute(851, "class", "sc-btn");
            // Method groups wrapped as EventCallbacks re-render the component after they finish,
            // which is how a new _chromeStatus becomes visible after Connect.
            builder.AddAttribute(852, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenChromeSetup));
            builder.AddContent(853, "Open Chrome connection setup");
            builder.CloseElement();
            builder.AddMarkupContent(854, "\n                ");
            builder.OpenElement(855, "button");
            builder.AddAttribute(856, "type", "button");
            builder.AddAttribute(857, "class", "sc-btn");
            builder.AddAttribute(858, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestChromeAsync));
            builder.AddContent(859, "Connect to Chrome");
            builder.CloseElement();
            builder.CloseElement();

            // The status paragraph is left out until _chromeStatus is set. role=status lets
            // assistive technology announce it, and AddContent shows any markup characters in the
            // message literally.
            if (_chromeStatus != null)
            {
                builder.OpenElement(860, "p");
                builder.AddAttribute(861, "class", "sc-muted");
                builder.AddAttribute(862, "role", "status");
                builder.AddContent(863, _chromeStatus);
                builder.CloseElement();
            }

            builder.OpenElement(864, "div");
            builder.AddAttribute(865, "class", "sc-field");
            builder.AddMarkupContent(866, "<label class=\"sc-field__label\" for=\"sc-personal-chrome\">Chrome user data folder (optional)</label>");
            builder.OpenElement(867, "input");
            builder.AddAttribute(868, "id", "sc-personal-chrome");
            builder.AddAttribute(869, "class", "sc-input sc-input--mono");
            // The placeholder shows PersonalChromeConnection.DefaultUserDataDirectory as a hint
            // only; leaving the input blank does not copy that path into _computer.
            builder.AddAttribute(870, "placeholder", PersonalChromeConnection.DefaultUserDataDirectory);
            builder.AddAttribute(871, "value", BindConverter.FormatValue(_computer.PersonalChromeUserDataDirectory));
            builder.AddAttribute(872, "onchange", EventCallback.Factory.CreateBinder(this,
                (string value) => _computer.PersonalChromeUserDataDirectory = value,
                _computer.PersonalChromeUserDataDirectory));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // This branch binds BrowserProfileDirectory, a different property from the personal
            // user data folder in the branch above.
            builder.OpenElement(873, "div");
            builder.AddAttribute(874, "class", "sc-row");
            builder.OpenElement(875, "div");
            builder.AddAttribute(876, "class", "sc-field");
            builder.AddMarkupContent(877, "<label class=\"sc-field__label\" for=\"sc-chrome-profile\">Chrome profile folder</label>");
            builder.OpenElement(878, "input");
            builder.AddAttribute(879, "id", "sc-chrome-profile");
            builder.AddAttribute(880, "class", "sc-input sc-input--mono");
            builder.AddAttribute(881, "value", BindConverter.FormatValue(_computer.BrowserProfileDirectory));
            builder.AddAttribute(882, "onchange", EventCallback.Factory.CreateBinder(this,
                (string value) => _computer.BrowserProfileDirectory = value,
                _computer.BrowserProfileDirectory));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(883, "\n        ");
            builder.AddMarkupContent(884, "<p class=\"sc-muted\">This launches a separate Lanverel Code Chrome profile. Sign in there once to save sessions in that profile.</p>");
        }

        // The details element's open state is not bound, so the browser keeps it and re-renders do
        // not collapse it.
        builder.OpenElement(885, "details");
        builder.AddMarkupContent(886, "<summary>Advanced Chrome connection</summary>");
        builder.OpenElement(887, "div");
        builder.AddAttribute(888, "class", "sc-field");
        builder.AddMarkupContent(889, "<label class=\"sc-field__label\" for=\"sc-chrome-cdp\">Existing Chrome connection (overrides profile choice)</label>");
        builder.OpenElement(890, "input");
        builder.AddAttribute(891, "id", "sc-chrome-cdp");
        builder.AddAttribute(892, "class", "sc-input");
        // The placeholder is an example endpoint shown only while the input is empty. The bound
        // string is stored as typed, with no URL parsing here.
        builder.AddAttribute(893, "placeholder", "http://127.0.0.1:9222");
        builder.AddAttribute(894, "value", BindConverter.FormatValue(_computer.ChromeCdpEndpoint));
        builder.AddAttribute(895, "onchange", EventCallback.Factory.CreateBinder(this,
            (string value) => _computer.ChromeCdpEndpoint = value, _computer.ChromeCdpEndpoint));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(896, "\n        ");

        builder.OpenElement(897, "button");
        builder.AddAttribute(898, "type", "button");
        builder.AddAttribute(899, "class", "sc-btn sc-btn--primary");
        // Uses the same guard as the other save buttons. The notice below explains the
        // running-turn case.
        builder.AddAttribute(900, "disabled", _busy || State.AnyTurnRunning);
        builder.AddAttribute(901, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveComputerAsync));
        builder.AddContent(902, "Save computer settings");
        builder.CloseElement();

        if (State.AnyTurnRunning)
        {
            builder.AddMarkupContent(903, "<p class=\"sc-muted\">Stop active work before changing runtime settings.</p>");
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Renders the attachment card: two megabyte limits held as decimal, two count limits held as
    /// int, and a save button that calls SaveAttachmentsAsync. As in the other cards, values reach
    /// the fields as typed and are not clamped here.
    /// </summary>
    private void RenderAttachmentSettings(RenderTreeBuilder builder)
    {
        var invariant = CultureInfo.InvariantCulture;

        builder.OpenElement(913, "section");
        builder.AddAttribute(914, "class", "sc-card");
        builder.AddMarkupContent(915, "<h2 class=\"sc-card__title\">Attachments</h2>\n        ");
        builder.AddMarkupContent(916, "<p class=\"sc-card__copy\">Zero means unlimited. These optional limits control local imports and extracted text; each provider still applies its own request and context limits.</p>\n        ");

        builder.OpenElement(917, "div");
        builder.AddAttribute(918, "class", "sc-row");

        builder.OpenElement(919, "div");
        builder.AddAttribute(920, "class", "sc-field");
        builder.AddMarkupContent(921, "<label class=\"sc-field__label\" for=\"sc-file-limit\">Per file (MB)</label>");
        builder.OpenElement(922, "input");
        builder.AddAttribute(923, "id", "sc-file-limit");
        builder.AddAttribute(924, "class", "sc-input");
        builder.AddAttribute(925, "type", "number");
        builder.AddAttribute(926, "min", "0");
        // step any lets the browser accept fractions such as 0.5 MB, which the decimal field
        // stores exactly.
        builder.AddAttribute(927, "step", "any");
        builder.AddAttribute(928, "value", BindConverter.FormatValue(_attachmentFileMb, invariant));
        // The invariant culture reads "2.5" as 2.5m on any machine; under a culture that uses a
        // comma for decimals the dot would be a group separator and the same text could become 25.
        builder.AddAttribute(929, "onchange", EventCallback.Factory.CreateBinder(this,
            (decimal value) => _attachmentFileMb = value, _attachmentFileMb, invariant));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(930, "\n            ");

        builder.OpenElement(931, "div");
        builder.AddAttribute(932, "class", "sc-field");
        builder.AddMarkupContent(933, "<label class=\"sc-field__label\" for=\"sc-total-limit\">Total per message (MB)</label>");
        builder.OpenElement(934, "input");
        builder.AddAttribute(935, "id", "sc-total-limit");
        builder.AddAttribute(936, "class", "sc-input");
        builder.AddAttribute(937, "type", "number");
        builder.AddAttribute(938, "min", "0");
        builder.AddAttribute(939, "step", "any");
        builder.AddAttribute(940, "value", BindConverter.FormatValue(_attachmentTotalMb, invariant));
        builder.AddAttribute(941, "onchange", EventCallback.Factory.CreateBinder(this,
            (decimal value) => _attachmentTotalMb = value, _attachmentTotalMb, invariant));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(942, "\n            ");

        builder.OpenElement(943, "div");
        builder.AddAttribute(944, "class", "sc-field");
        builder.AddMarkupContent(945, "<label class=\"sc-field__label\" for=\"sc-count-limit\">Files per message</label>");
        builder.OpenElement(946, "input");
        builder.AddAttribute(947, "id", "sc-count-limit");
        builder.AddAttribute(948, "class", "sc-input");
        builder.AddAttribute(949, "type", "number");
        builder.AddAttribute(950, "min", "0");
        // Count limits are ints, so a fractional entry such as 2.5 fails to parse and the previous
        // count stays.
        builder.AddAttribute(951, "value", BindConverter.FormatValue(_attachmentCount, invariant));
        builder.AddAttribute(952, "onchange", EventCallback.Factory.CreateBinder(this,
            (int value) => _attachmentCount = value, _attachmentCount, invariant));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(953, "\n            ");

        builder.OpenElement(954, "div");
        builder.AddAttribute(955, "class", "sc-field");
        builder.AddMarkupContent(956, "<label class=\"sc-field__label\" for=\"sc-text-limit\">Extracted text (characters)</label>");
        builder.OpenElement(957, "input");
        builder.AddAttribute(958, "id", "sc-text-limit");
        builder.AddAttribute(959, "class", "sc-input");
        builder.AddAttribute(960, "type", "number");
        builder.AddAttribute(961, "min", "0");
        builder.AddAttribute(962, "value", BindConverter.FormatValue(_attachmentText, invariant));
        builder.AddAttribute(963, "onchange", EventCallback.Factory.CreateBinder(this,
            (int value) => _attachmentText = value, _attachmentText, invariant));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(964, "\n        ");

        builder.OpenElement(965, "button");
        builder.AddAttribute(966, "type", "button");
        builder.AddAttribute(967, "class", "sc-btn sc-btn--primary");
        builder.AddAttribute(968, "disabled", _busy || State.AnyTurnRunning);
        builder.AddAttribute(969, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAttachmentsAsync));
        builder.AddContent(970, "Save attachment settings");
        builder.CloseElement();

        // The notice renders only while a turn is running, matching the disabled state of the save
        // button above.
        if (State.AnyTurnRunning)
        {
            builder.AddMarkupContent(971, "<p class=\"sc-muted\">Finish or stop active work before changing attachment limits.</p>");
        }

        builder.CloseElement();
    }
}
