using System.Text.Json.Serialization;

namespace SydeTor.Coding.Secrets;

/// <summary>
/// The reconciled answer to "is the configured web-search key actually stored".
///
/// Unknown is the honest default for a turn that never gave a <c>store_secret</c> decision:
/// the model may simply have learned the value by a route this extension cannot see (a sealed
/// configuration file already known to the server), so neither claiming "stored" nor
/// "nothing was stored" would be true. Callers must not narrate a confident claim from it.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<CredentialIntakeState>))]
public enum CredentialIntakeState
{
    /// <summary>
    /// Unknown comes first and so is the zero value, making it the default when no decision was
    /// recorded.
    /// </summary>
    Unknown,
    ConfirmedStored,
    ConfirmedNotStored,
}
