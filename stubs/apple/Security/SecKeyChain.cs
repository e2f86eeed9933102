// Stand-in for the Security framework's keychain (SecRecord, SecKeyChain, SecStatusCode). The
// keychain keeps its items in memory for the run of the process: an item is found by its kind,
// service and account, adding one that is already there reports DuplicateItem, and a query for
// one that is not reports ItemNotFound.
using Foundation;

namespace Security;

/// <summary>A keychain item, or a query for one.</summary>
public sealed class SecRecord(SecKind kind) : NSObject
{
    private readonly NSMutableDictionary _attributes = new();

    /// <summary>The item's class.</summary>
    public SecKind Kind { get; } = kind;

    /// <summary>The service the item belongs to.</summary>
    public string? Service { get; set; }

    /// <summary>The account the item belongs to.</summary>
    public string? Account { get; set; }

    /// <summary>The item's secret value.</summary>
    public NSData? ValueData { get; set; }

    /// <summary>When the item may be read.</summary>
    public SecAccessible Accessible { get; set; }

    /// <summary>The record's other attributes, to read or change in place.</summary>
    public NSMutableDictionary ToDictionary() => _attributes;
}

/// <summary>The keychain: items kept in memory for the run.</summary>
public static class SecKeyChain
{
    private static readonly Dictionary<(SecKind, string?, string?), Item> Items = [];

    /// <summary>The first item that <paramref name="query"/> matches, with its value.</summary>
    public static SecRecord? QueryAsRecord(SecRecord query, out SecStatusCode result)
    {
        lock (Items)
        {
            if (!Items.TryGetValue((query.Kind, query.Service, query.Account), out var item))
            {
                result = SecStatusCode.ItemNotFound;
                return null;
            }
            result = SecStatusCode.Success;
            return new SecRecord(query.Kind)
            {
                Service = query.Service,
                Account = query.Account,
                ValueData = NSData.FromArray(item.Value),
                Accessible = item.Accessible,
            };
        }
    }

    /// <summary>Adds <paramref name="record"/> as a new item.</summary>
    public static SecStatusCode Add(SecRecord record)
    {
        lock (Items)
        {
            var key = (record.Kind, record.Service, record.Account);
            if (Items.ContainsKey(key)) return SecStatusCode.DuplicateItem;
            Items[key] = new Item(record.ValueData?.ToArray() ?? [], record.Accessible);
            return SecStatusCode.Success;
        }
    }

    private sealed record Item(byte[] Value, SecAccessible Accessible);
}

/// <summary>A keychain item's class.</summary>
public enum SecKind
{
    /// <summary>A generic password.</summary>
    GenericPassword,
}

/// <summary>When a keychain item may be read.</summary>
public enum SecAccessible
{
    /// <summary>Not set.</summary>
    Invalid = 0,

    /// <summary>While the device is unlocked, on this device only.</summary>
    WhenUnlockedThisDeviceOnly,
}

/// <summary>The result of a keychain call.</summary>
public enum SecStatusCode
{
    /// <summary>The call succeeded.</summary>
    Success = 0,

    /// <summary>The item is already in the keychain.</summary>
    DuplicateItem = -25299,

    /// <summary>No item matched.</summary>
    ItemNotFound = -25300,

    /// <summary>The app lacks the entitlement the call needs.</summary>
    MissingEntitlement = -34018,
}

/// <summary>Descriptions of <see cref="SecStatusCode"/> values.</summary>
public static class SecStatusCodeExtensions
{
    /// <summary>A sentence that describes <paramref name="status"/>.</summary>
    public static string GetStatusDescription(this SecStatusCode status) => status switch
    {
        SecStatusCode.Success => "No error.",
        SecStatusCode.DuplicateItem => "The specified item already exists in the keychain.",
        SecStatusCode.ItemNotFound => "The specified item could not be found in the keychain.",
        SecStatusCode.MissingEntitlement => "A required entitlement isn't present.",
        _ => $"Keychain error {(int)status}.",
    };
}
