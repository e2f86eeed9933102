// Stand-in for CoreGraphics' geometry values (CGRect, CGSize).
namespace CoreGraphics;

/// <summary>A rectangle: origin and size.</summary>
public readonly record struct CGRect(double X, double Y, double Width, double Height);

/// <summary>A size.</summary>
public readonly record struct CGSize(double Width, double Height);
