/*
 * Turns an image file or bitmap into the planar, normalized float array that ClipModel's image
 * encoders take. The image is scaled so its shorter side is 224, center-cropped to 224×224, and
 * stored as red, green and blue planes.
 */
using SkiaSharp;

namespace TalreRia.Core.Classification;

public static class ClipPreprocessor {
    public const int Size = 224;
    private static readonly float[] Mean = [0.48145466f, 0.4578275f, 0.40821073f];
    private static readonly float[] Std = [0.26862954f, 0.26130258f, 0.27577711f];

    public static float[] PreprocessFile(string path) {
        using var stream = File.OpenRead(path);
        // A stream that cannot be decoded throws InvalidOperationException at either step.
        using var codec = SKCodec.Create(stream) ?? throw new InvalidOperationException("无法解码图片");
        using var bitmap = SKBitmap.Decode(codec) ?? throw new InvalidOperationException("无法解码图片");
        return PreprocessBitmap(bitmap);
    }

    public static float[] PreprocessBitmap(SKBitmap bitmap) {
        int minSide = Math.Min(bitmap.Width, bitmap.Height);
        float scale = (float)Size / minSide;
        // For 640×480 the scale is 224/480, giving 299×224, and Math.Max keeps rounding from
        // dropping a side below 224.
        int nw = Math.Max(Size, (int)Math.Round(bitmap.Width * scale));
        int nh = Math.Max(Size, (int)Math.Round(bitmap.Height * scale));
        using var resized = bitmap.Resize(new SKImageInfo(nw, nh), SKFilterQuality.High) ?? throw new InvalidOperationException("缩放失败");
        // For that 299×224 image cropX is (299-224)/2 = 37 and cropY is 0, so the crop takes the
        // horizontal middle.
        int cropX = Math.Max(0, (nw - Size) / 2);
        int cropY = Math.Max(0, (nh - Size) / 2);
        using var cropped = new SKBitmap(Size, Size, isOpaque: false);
        using (var canvas = new SKCanvas(cropped)) {
            canvas.DrawBitmap(resized, SKRect.Create(cropX, cropY, Size, Size), SKRect.Create(0, 0, Size, Size));
        }
        var data = new float[3 * Size * Size];
        for (int y = 0; y < Size; y++) {
            for (int x = 0; x < Size; x++) {
                var px = cropped.GetPixel(x, y);
                // Each channel fills its own 224×224 plane, and each value becomes (c/255 -
                // mean)/std. A red value of 255 therefore becomes about 1.93.
                int idx = y * Size + x;
                data[idx] = (px.Red / 255f - Mean[0]) / Std[0];
                data[Size * Size + idx] = (px.Green / 255f - Mean[1]) / Std[1];
                data[2 * Size * Size + idx] = (px.Blue / 255f - Mean[2]) / Std[2];
            }
        }
        return data;
    }
}
