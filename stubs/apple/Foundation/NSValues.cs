// Stand-in for Foundation's value objects: NSString, NSNumber, NSData, NSError and the
// dictionaries. Each holds its managed value in memory.
namespace Foundation;

/// <summary>An immutable string; equal to another NSString with the same text.</summary>
public sealed class NSString(string value) : NSObject
{
    private readonly string _value = value;

    /// <inheritdoc />
    public override string ToString() => _value;

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is NSString other && other._value == _value;

    /// <inheritdoc />
    public override int GetHashCode() => _value.GetHashCode();
}

/// <summary>A boxed number.</summary>
public sealed class NSNumber : NSObject
{
    private NSNumber(bool value) => BoolValue = value;

    /// <summary>The value as a Boolean.</summary>
    public bool BoolValue { get; }

    /// <summary>Boxes a Boolean.</summary>
    public static NSNumber FromBoolean(bool value) => new(value);

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is NSNumber other && other.BoolValue == BoolValue;

    /// <inheritdoc />
    public override int GetHashCode() => BoolValue.GetHashCode();
}

/// <summary>An immutable byte buffer.</summary>
public sealed class NSData : NSObject
{
    private readonly byte[] _bytes;

    private NSData(byte[] bytes) => _bytes = bytes;

    /// <summary>The number of bytes held.</summary>
    public int Length => _bytes.Length;

    /// <summary>Copies <paramref name="bytes"/> into a new buffer.</summary>
    public static NSData FromArray(byte[] bytes) => new((byte[])bytes.Clone());

    /// <summary>Returns a copy of the bytes.</summary>
    public byte[] ToArray() => (byte[])_bytes.Clone();
}

/// <summary>An error: a domain and a code, with an optional description.</summary>
public sealed class NSError : NSObject
{
    private readonly string? _description;

    /// <summary>Creates an error in <paramref name="domain"/> with <paramref name="code"/>.</summary>
    public NSError(NSString domain, nint code) : this(domain, code, null)
    {
    }

    internal NSError(NSString domain, nint code, string? description)
    {
        Domain = domain.ToString();
        Code = code;
        _description = description;
    }

    /// <summary>The error domain.</summary>
    public string Domain { get; }

    /// <summary>The error code within its domain.</summary>
    public nint Code { get; }

    /// <summary>The description given, or Foundation's generic sentence naming domain and code.</summary>
    public string LocalizedDescription => _description
        ?? $"The operation couldn’t be completed. ({Domain} error {Code}.)";
}

/// <summary>A dictionary of objects.</summary>
public class NSDictionary : NSObject
{
    internal readonly Dictionary<NSObject, NSObject> Items = new();

    /// <summary>The value for <paramref name="key"/>, or null.</summary>
    public NSObject? this[NSObject key] => Items.GetValueOrDefault(key);

    /// <summary>The number of entries.</summary>
    public int Count => Items.Count;
}

/// <summary>A dictionary of objects that can be changed.</summary>
public class NSMutableDictionary : NSDictionary
{
    /// <summary>Gets or sets the value for <paramref name="key"/>.</summary>
    public new NSObject? this[NSObject key]
    {
        get => Items.GetValueOrDefault(key);
        set
        {
            if (value is null) Items.Remove(key);
            else Items[key] = value;
        }
    }
}

/// <summary>A typed dictionary of objects that can be changed.</summary>
public sealed class NSMutableDictionary<TKey, TValue> : NSMutableDictionary
    where TKey : NSObject
    where TValue : NSObject
{
    /// <summary>Gets or sets the value for <paramref name="key"/>.</summary>
    public TValue? this[TKey key]
    {
        get => Items.GetValueOrDefault(key) as TValue;
        set
        {
            if (value is null) Items.Remove(key);
            else Items[key] = value;
        }
    }
}
