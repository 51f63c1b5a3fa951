/*
 * Structural completeness check of downloaded PNG, JPEG and WebP files: the container must end
 * where the expected byte count ends.
 */
using System.Buffers.Binary;

namespace TalreRia.Core;

public static class ImageIntegrity
{
    public static FileStream OpenShared(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    public static bool IsComplete(Stream stream, long expectedBytes, string? contentType)
    {
        if (stream.Length != expectedBytes) return false;
        var data = new byte[expectedBytes];
        stream.Position = 0;
        for (var read = 0; read < data.Length;)
        {
            var count = stream.Read(data, read, data.Length - read);
            if (count == 0) return false;
            read += count;
        }
        if (IsPng(data)) return PngComplete(data);
        if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF) return JpegComplete(data);
        if (data.Length >= 12 && Ascii(data, 0, "RIFF") && Ascii(data, 8, "WEBP"))
            return BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4)) + 8L == data.Length;
        // Bytes that are none of the three formats fail only when they were announced as one.
        return contentType?.ToLowerInvariant() is not ("image/png" or "image/jpeg" or "image/jpg" or "image/webp");
    }

    static bool IsPng(byte[] data) => data.Length >= 8 && data.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });

    static bool PngComplete(byte[] data)
    {
        for (long position = 8; position + 12 <= data.Length;)
        {
            var length = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan((int)position));
            var end = position + 12 + length;
            if (end > data.Length) return false;
            if (Ascii(data, (int)position + 4, "IEND")) return end == data.Length;
            position = end;
        }
        return false;
    }

    static bool JpegComplete(byte[] data)
    {
        // Walks the marker segments up to the start of scan, then needs the end-of-image marker last.
        var position = 2;
        while (position + 4 <= data.Length && data[position] == 0xFF)
        {
            var marker = data[position + 1];
            if (marker == 0xDA) return data[data.Length - 2] == 0xFF && data[data.Length - 1] == 0xD9;
            if (marker is 0xD8 or 0x01 or >= 0xD0 and <= 0xD7) { position += 2; continue; }
            position += 2 + BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(position + 2));
        }
        return false;
    }

    static bool Ascii(byte[] data, int offset, string text) =>
        offset + text.Length <= data.Length && text.Select((c, i) => data[offset + i] == c).All(same => same);
}
