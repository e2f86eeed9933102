// Stand-in for ObjCRuntime: selectors, classes, and Dlfcn's look-up of a framework's exported
// constants. The frameworks here are the stand-ins themselves: dlopen opens those that they
// provide (Security), and GetStringConstant gives the constants that they export.
using Foundation;

namespace ObjCRuntime;

/// <summary>The name of an Objective-C message.</summary>
public sealed class Selector(string name)
{
    /// <summary>The selector's name, e.g. "performClose:".</summary>
    public string Name { get; } = name;
}

/// <summary>An Objective-C class, named by the managed type that stands for it.</summary>
public sealed class Class(Type type)
{
    /// <summary>The managed type.</summary>
    public Type Type { get; } = type;
}

/// <summary>Opens frameworks and reads their exported symbols.</summary>
public static class Dlfcn
{
    /// <summary>The stand-in frameworks and the string constants that each exports.</summary>
    private static readonly Dictionary<string, string[]> Exports = new(StringComparer.Ordinal)
    {
        ["/System/Library/Frameworks/Security.framework/Security"] = ["kSecUseDataProtectionKeychain"],
    };

    private static readonly Dictionary<nint, string> Open = [];
    private static nint _lastHandle;

    /// <summary>Opens the framework at <paramref name="path"/>; zero when there is none.</summary>
    public static nint dlopen(string path, int mode)
    {
        if (!Exports.ContainsKey(path)) return 0;
        lock (Open)
        {
            var handle = ++_lastHandle;
            Open[handle] = path;
            return handle;
        }
    }

    /// <summary>The string constant <paramref name="symbol"/> of an open framework, or null.</summary>
    public static NSString? GetStringConstant(nint handle, string symbol)
    {
        lock (Open)
            return Open.TryGetValue(handle, out var path) && Exports[path].Contains(symbol) ? new NSString(symbol) : null;
    }

    /// <summary>Closes a handle from <see cref="dlopen"/>; 0 on success.</summary>
    public static int dlclose(nint handle)
    {
        lock (Open)
            return Open.Remove(handle) ? 0 : -1;
    }
}
