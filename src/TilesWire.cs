/*
 * Encodes and decodes the binary headers of a tiled frame in little-endian order: a 10-byte frame
 * header, then one 12-byte header per rectangle, each followed by its image bytes. The writers
 * fill spans the caller provides. The readers check the length before reading, and TryReadRect
 * advances a shared position so rectangles can be walked in order after the header.
 */
using System;
using System.Buffers.Binary;
using System.Drawing;

namespace Welmetia;

/// <summary>
/// Parçalı kare (tile) akışının ağ düzeni — sıfır bağımlılık.
///
/// Çerçeve:
///   [frameId u32][screenW u16][screenH u16][rectCount u16]  (10 bayt)
///  her rect: [x u16][y u16][w u16][h u16][len u32]  (12 bayt) + JPEG bayt'lar
///
/// screenW/H alıcının çerçeveyi göstereceği mantıksal boyuttur. Rect
/// koordinatları bu tabana bağıldır.
/// </summary>
public static class TilesWire
{
    public const int StreamVersion = 2;
    public const int HeaderSize = 10;
    public const int RectHeaderSize = 12;

    /// <summary>
    /// dst needs at least HeaderSize bytes, and the casts keep only the low 16 bits, so a width of
    /// 70000 is sent as 4464.
    /// </summary>
    public static void WriteHeader(Span<byte> dst, uint frameId, int screenW, int screenH, int rectCount)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(dst, frameId);
        BinaryPrimitives.WriteUInt16LittleEndian(dst[4..], (ushort)screenW);
        BinaryPrimitives.WriteUInt16LittleEndian(dst[6..], (ushort)screenH);
        BinaryPrimitives.WriteUInt16LittleEndian(dst[8..], (ushort)rectCount);
    }

    public static void WriteRect(Span<byte> dst, Rectangle r, int length)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(dst, (ushort)r.X);
        BinaryPrimitives.WriteUInt16LittleEndian(dst[2..], (ushort)r.Y);
        BinaryPrimitives.WriteUInt16LittleEndian(dst[4..], (ushort)r.Width);
        BinaryPrimitives.WriteUInt16LittleEndian(dst[6..], (ushort)r.Height);
        BinaryPrimitives.WriteUInt32LittleEndian(dst[8..], (uint)length);
    }

    public static bool TryReadHeader(ReadOnlySpan<byte> src, out uint frameId, out int screenW, out int screenH, out int rectCount)
    {
        frameId = 0; screenW = screenH = rectCount = 0;
        if (src.Length < HeaderSize) return false;
        frameId = BinaryPrimitives.ReadUInt32LittleEndian(src);
        screenW = BinaryPrimitives.ReadUInt16LittleEndian(src[4..]);
        screenH = BinaryPrimitives.ReadUInt16LittleEndian(src[6..]);
        rectCount = BinaryPrimitives.ReadUInt16LittleEndian(src[8..]);
        return screenW > 0 && screenH > 0;
    }

    /// <summary>
    /// Start pos at HeaderSize and call this once per rectangle; with pos 10 and len 500,
    /// dataOffset becomes 22 and pos becomes 522.
    /// </summary>
    public static bool TryReadRect(ReadOnlySpan<byte> src, ref int pos,
        out Rectangle rect, out int dataOffset, out int length)
    {
        rect = Rectangle.Empty; length = dataOffset = 0;
        if (pos < 0 || src.Length - pos < RectHeaderSize) return false;
        ReadOnlySpan<byte> rh = src[pos..];
        ushort x = BinaryPrimitives.ReadUInt16LittleEndian(rh);
        ushort y = BinaryPrimitives.ReadUInt16LittleEndian(rh[2..]);
        ushort w = BinaryPrimitives.ReadUInt16LittleEndian(rh[4..]);
        ushort h = BinaryPrimitives.ReadUInt16LittleEndian(rh[6..]);
        uint len = BinaryPrimitives.ReadUInt32LittleEndian(rh[8..]);
        rect = new Rectangle(x, y, w, h);
        int data = pos + RectHeaderSize;
        // Rejects an empty payload or one that runs past the buffer, and the subtraction avoids
        // int overflow. On failure pos is unchanged, though rect is already set.
        if (len == 0 || len > src.Length - data) return false; // dış veri; güvenme
        dataOffset = data; length = (int)len;
        pos = data + length;
        return true;
    }
}
