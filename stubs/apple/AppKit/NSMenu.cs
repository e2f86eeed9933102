// Stand-in for AppKit's menus (NSMenu, NSMenuItem). There is no menu bar here: menus keep their
// items, and each item keeps its title, key equivalent and action (a handler or a selector).
using Foundation;
using ObjCRuntime;

namespace AppKit;

/// <summary>A menu: a list of items.</summary>
public sealed class NSMenu : NSObject
{
    private readonly List<NSMenuItem> _items = [];

    /// <summary>The menu's items, in order.</summary>
    public IReadOnlyList<NSMenuItem> Items => _items;

    /// <summary>Adds <paramref name="item"/> at the end.</summary>
    public void AddItem(NSMenuItem item) => _items.Add(item);
}

/// <summary>A menu item: a title, a key equivalent, and a handler or selector.</summary>
public sealed class NSMenuItem : NSObject
{
    /// <summary>Creates an empty item, e.g. to carry a submenu.</summary>
    public NSMenuItem() : this("")
    {
    }

    /// <summary>Creates an item with <paramref name="title"/>.</summary>
    public NSMenuItem(string title) => Title = title;

    /// <summary>Creates an item that runs <paramref name="handler"/>.</summary>
    public NSMenuItem(string title, EventHandler handler) : this(title) => Activated = handler;

    /// <summary>Creates an item with a key equivalent that runs <paramref name="handler"/>.</summary>
    public NSMenuItem(string title, string charCode, EventHandler handler) : this(title, handler) => KeyEquivalent = charCode;

    /// <summary>Creates an item with a key equivalent that sends <paramref name="action"/> to the first responder.</summary>
    public NSMenuItem(string title, Selector action, string charCode) : this(title)
    {
        Action = action;
        KeyEquivalent = charCode;
    }

    /// <summary>A separator line.</summary>
    public static NSMenuItem SeparatorItem => new() { IsSeparatorItem = true };

    /// <summary>The title.</summary>
    public string Title { get; }

    /// <summary>The key equivalent; empty for none.</summary>
    public string KeyEquivalent { get; } = "";

    /// <summary>The selector sent when the item is chosen, if any.</summary>
    public Selector? Action { get; }

    /// <summary>True for a separator.</summary>
    public bool IsSeparatorItem { get; private init; }

    /// <summary>The submenu that the item opens.</summary>
    public NSMenu? Submenu { get; set; }

    /// <summary>The handler run when the item is chosen, if any.</summary>
    public EventHandler? Activated { get; }
}
