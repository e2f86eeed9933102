namespace SydeTor.Abstractions.Documents;

/// <summary>Proof that a rendered PDF page is blank: the raster's size and the SHA-256 of its exact pixels.</summary>
/// <param name="Width">Raster width in pixels.</param>
/// <param name="Height">Raster height in pixels.</param>
/// <param name="Sha256">Lower-case hex SHA-256 of the pixel buffer.</param>
public sealed record PdfBlankRasterProof(int Width, int Height, string Sha256);
