// Stand-in for Foundation's URL loading types (NSUrl, NSUrlRequest, NSUrlResponse,
// NSHttpUrlResponse) and NSBundle. NSBundle.MainBundle is the app's output folder
// (AppContext.BaseDirectory): it is both the bundle and its resource folder, and its Info.plist,
// if one is there, is its info dictionary.
using System.Xml.Linq;

namespace Foundation;

/// <summary>A URL, held as its text.</summary>
public sealed class NSUrl(string urlString) : NSObject
{
    private readonly Uri? _uri = Uri.TryCreate(urlString, UriKind.Absolute, out var uri) ? uri : null;

    /// <summary>The URL as text.</summary>
    public string AbsoluteString => _uri?.AbsoluteUri ?? urlString;

    /// <summary>The local path of a file URL, or the path part of any other URL.</summary>
    public string? Path => _uri is null ? null : _uri.IsFile ? _uri.LocalPath : Uri.UnescapeDataString(_uri.AbsolutePath);

    /// <summary>True for a file: URL.</summary>
    public bool IsFileUrl => _uri?.IsFile == true;

    /// <summary>The URL's scheme, e.g. "app".</summary>
    public string? Scheme => _uri?.Scheme;

    internal Uri? Uri => _uri;

    /// <summary>The file URL of a local path.</summary>
    public static NSUrl FromFilename(string path) => new(new Uri(System.IO.Path.GetFullPath(path)).AbsoluteUri);
}

/// <summary>A request for the resource at a URL.</summary>
public sealed class NSUrlRequest(NSUrl url) : NSObject
{
    /// <summary>The requested URL.</summary>
    public NSUrl? Url { get; } = url;
}

/// <summary>The metadata of a response to a URL request.</summary>
public class NSUrlResponse : NSObject
{
    internal NSUrlResponse(NSUrl? url) => Url = url;

    /// <summary>The URL the response is for.</summary>
    public NSUrl? Url { get; }
}

/// <summary>The metadata of an HTTP response: status and header fields.</summary>
public sealed class NSHttpUrlResponse : NSUrlResponse
{
    /// <summary>Creates a response for <paramref name="url"/>.</summary>
    public NSHttpUrlResponse(NSUrl? url, nint statusCode, string httpVersion, NSDictionary headerFields) : base(url)
    {
        StatusCode = statusCode;
        HttpVersion = httpVersion;
        AllHeaderFields = headerFields;
    }

    /// <summary>The HTTP status code.</summary>
    public nint StatusCode { get; }

    /// <summary>The HTTP version, e.g. "HTTP/1.1".</summary>
    public string HttpVersion { get; }

    /// <summary>The header fields.</summary>
    public NSDictionary AllHeaderFields { get; }
}

/// <summary>The application's bundle: here, the folder that holds the running app.</summary>
public sealed class NSBundle : NSObject
{
    private readonly string _folder;
    private Dictionary<string, string>? _info;

    private NSBundle(string folder) => _folder = folder;

    /// <summary>The bundle of the running app: its output folder.</summary>
    public static NSBundle MainBundle { get; } = new(System.IO.Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));

    /// <summary>The folder of the bundle's resources: the app's output folder.</summary>
    public string ResourcePath => _folder;

    /// <summary>The bundle's folder: the app's output folder.</summary>
    public string BundlePath => _folder;

    /// <summary>The string that the bundle's Info.plist gives for <paramref name="key"/>, or null.</summary>
    public NSObject? ObjectForInfoDictionary(string key)
        => (_info ??= ReadInfo(System.IO.Path.Combine(_folder, "Info.plist"))).TryGetValue(key, out var value)
            ? new NSString(value)
            : null;

    /// <summary>Reads the string entries of an XML property list; an absent file has none.</summary>
    private static Dictionary<string, string> ReadInfo(string path)
    {
        var info = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!File.Exists(path)) return info;
        foreach (var key in XDocument.Load(path).Descendants("key"))
            if (key.ElementsAfterSelf().FirstOrDefault() is { Name.LocalName: "string" } value)
                info[key.Value] = value.Value;
        return info;
    }
}
