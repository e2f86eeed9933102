// Stand-in for UserNotifications' notification center. No one is asked here: the first request
// for authorization grants it, and delivered notifications are kept in memory, by identifier,
// until they are removed or the process ends.
using Foundation;

namespace UserNotifications;

/// <summary>The app's notification center.</summary>
public sealed class UNUserNotificationCenter : NSObject
{
    private readonly Dictionary<string, UNNotificationRequest> _delivered = new(StringComparer.Ordinal);
    private UNAuthorizationStatus _status = UNAuthorizationStatus.NotDetermined;

    private UNUserNotificationCenter()
    {
    }

    /// <summary>The app's one notification center.</summary>
    public static UNUserNotificationCenter Current { get; } = new();

    /// <summary>The notifications delivered and not yet removed.</summary>
    public IReadOnlyCollection<UNNotificationRequest> DeliveredNotifications
    {
        get { lock (_delivered) return _delivered.Values.ToList(); }
    }

    /// <summary>The app's current notification settings.</summary>
    public Task<UNNotificationSettings> GetNotificationSettingsAsync()
        => Task.FromResult(new UNNotificationSettings(_status));

    /// <summary>Asks to post notifications; granted here.</summary>
    public Task<Tuple<bool, NSError?>> RequestAuthorizationAsync(UNAuthorizationOptions options)
    {
        if (_status is UNAuthorizationStatus.NotDetermined) _status = UNAuthorizationStatus.Authorized;
        return Task.FromResult(Tuple.Create(_status is UNAuthorizationStatus.Authorized, (NSError?)null));
    }

    /// <summary>Delivers <paramref name="request"/>, replacing one with the same identifier.</summary>
    public Task AddNotificationRequestAsync(UNNotificationRequest request)
    {
        lock (_delivered) _delivered[request.Identifier] = request;
        return Task.CompletedTask;
    }

    /// <summary>Removes the delivered notifications with these identifiers.</summary>
    public void RemoveDeliveredNotifications(string[] identifiers)
    {
        lock (_delivered)
            foreach (var identifier in identifiers) _delivered.Remove(identifier);
    }
}

/// <summary>The app's notification settings.</summary>
public sealed class UNNotificationSettings(UNAuthorizationStatus authorizationStatus) : NSObject
{
    /// <summary>Whether the app may post notifications.</summary>
    public UNAuthorizationStatus AuthorizationStatus { get; } = authorizationStatus;
}

/// <summary>Whether the app may post notifications.</summary>
public enum UNAuthorizationStatus
{
    /// <summary>Not asked yet.</summary>
    NotDetermined = 0,

    /// <summary>Refused.</summary>
    Denied = 1,

    /// <summary>Allowed.</summary>
    Authorized = 2,

    /// <summary>Allowed quietly.</summary>
    Provisional = 3,
}

/// <summary>What a notification may do.</summary>
[Flags]
public enum UNAuthorizationOptions : ulong
{
    /// <summary>Play a sound.</summary>
    Sound = 1 << 1,

    /// <summary>Show an alert.</summary>
    Alert = 1 << 2,
}

/// <summary>A notification's content.</summary>
public class UNNotificationContent : NSObject
{
    /// <summary>The title.</summary>
    public string Title { get; set; } = "";

    /// <summary>The body text.</summary>
    public string Body { get; set; } = "";

    /// <summary>The sound played; null for none.</summary>
    public UNNotificationSound? Sound { get; set; }
}

/// <summary>A notification's content, to fill in.</summary>
public sealed class UNMutableNotificationContent : UNNotificationContent
{
}

/// <summary>A notification sound.</summary>
public sealed class UNNotificationSound : NSObject
{
    private UNNotificationSound()
    {
    }

    /// <summary>The system's default sound.</summary>
    public static UNNotificationSound Default { get; } = new();
}

/// <summary>When a notification is delivered.</summary>
public class UNNotificationTrigger : NSObject
{
}

/// <summary>A request to deliver a notification.</summary>
public sealed class UNNotificationRequest : NSObject
{
    private UNNotificationRequest(string identifier, UNNotificationContent content, UNNotificationTrigger? trigger)
    {
        Identifier = identifier;
        Content = content;
        Trigger = trigger;
    }

    /// <summary>The identifier; a new request with the same one replaces it.</summary>
    public string Identifier { get; }

    /// <summary>What to show.</summary>
    public UNNotificationContent Content { get; }

    /// <summary>When to deliver; null delivers at once.</summary>
    public UNNotificationTrigger? Trigger { get; }

    /// <summary>Creates a request.</summary>
    public static UNNotificationRequest FromIdentifier(string identifier, UNNotificationContent content, UNNotificationTrigger? trigger)
        => new(identifier, content, trigger);
}
