/*
 * Checks that every pixel byte of a BGRA raster is 0xFF and, if so, returns its size with a
 * SHA-256 hash of the whole buffer; any other byte value gives null.
 */
using System.Security.Cryptography;
using SydeTor.Abstractions.Documents;

namespace SydeTor.Knowledge;

/// <summary>Detects a complete solid-white BGRA raster and returns the fingerprint of that exact pixel buffer.</summary>
public static class BlankRasterEvidence
{
    public static PdfBlankRasterProof? Inspect(byte[] pixels, int width, int height, int stride, CancellationToken ct = default)
    {
        if(width <= 0 || height <= 0 || stride < checked(width * 4L) || pixels.Length != checked((long)stride * height))
            throw new InvalidDataException("Blank-page verification requires a complete four-channel raster.");
        for(var row = 0; row < height; row++)
        {
            ct.ThrowIfCancellationRequested();
            var offset = checked(row * stride);
            // Only the first width*4 bytes of each row are tested, so stride padding may hold
            // anything yet is still hashed.
            for(var x = 0; x < checked(width * 4); x++) if(pixels[offset + x] != 0xff) return null;
        }
        return new(width, height, Convert.ToHexStringLower(SHA256.HashData(pixels)));
    }
}
