using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Talnozo.Compatibility;

namespace Talnozo.UI;

/// <summary>
/// A card image: the custom image when it exists, otherwise the preview PNG. Transparent turns the
/// preview's white background transparent; Full keeps the image at its own size instead of the
/// display width. Generation is bumped by the card after an image change so the key changes.
/// </summary>
public sealed record ThumbnailRequest(string CustomImage, string PreviewImage, bool Transparent, int Generation, bool Full)
{
    public string Key => string.Join("|", CustomImage, PreviewImage, Transparent, Generation, Full);
}

/// <summary>
/// Loads card images off the UI thread into frozen bitmaps and keeps the most recently used ones.
/// Transparent previews are also kept as PNG files in the given folder, named after the source
/// file and its write time, so they are not reprocessed at every start.
/// </summary>
public sealed class ThumbnailCache(string directory) : IDisposable
{
    const int Capacity = 300, DisplayWidth = 512;
    readonly object gate = new();
    readonly Dictionary<string, BitmapSource> images = new();
    readonly CardRecency<string> recency = new();

    public bool TryGet(ThumbnailRequest request, out BitmapSource image)
    {
        lock (gate)
        {
            if (!images.TryGetValue(request.Key, out image!)) return false;
            recency.Touch(request.Key);
            return true;
        }
    }

    /// <summary>Null when neither image can be read.</summary>
    public async Task<BitmapSource?> Load(ThumbnailRequest request)
    {
        if (TryGet(request, out var cached)) return cached;
        var image = await Task.Run(() => Read(request));
        if (image == null) return null;
        lock (gate)
        {
            images[request.Key] = image;
            recency.Touch(request.Key);
            // The least recently used entries go first; keys already invalidated are simply dropped.
            while (recency.Count > Capacity) { images.Remove(recency.Last.Value); recency.RemoveLast(); }
        }
        return image;
    }

    public void Invalidate(ThumbnailRequest request)
    {
        lock (gate) images.Remove(request.Key);
    }

    public void Dispose()
    {
        lock (gate)
        {
            images.Clear();
            while (recency.Count > 0) recency.RemoveLast();
        }
    }

    BitmapSource? Read(ThumbnailRequest request)
    {
        bool custom = File.Exists(request.CustomImage);
        var path = custom ? request.CustomImage : request.PreviewImage;
        if (!File.Exists(path)) return null;
        bool transparent = request.Transparent && !custom;
        try
        {
            var stored = transparent ? Path.Combine(directory, RuntimeCompat.Hex(RuntimeCompat.Sha256(Encoding.UTF8.GetBytes(path + "|" + File.GetLastWriteTimeUtc(path).Ticks + "|" + request.Full))) + ".png") : "";
            if (transparent && File.Exists(stored)) return Decode(stored, true);
            var image = Decode(path, request.Full);
            if (!transparent) return image;
            image = ClearWhite(image);
            Directory.CreateDirectory(directory);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using (var file = new FileStream(stored, FileMode.Create, FileAccess.Write, FileShare.None)) encoder.Save(file);
            return image;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException or InvalidOperationException or FormatException or System.Runtime.InteropServices.ExternalException) { return null; }
    }

    static BitmapSource Decode(string path, bool full)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        BitmapSource image = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        if (!full && image.PixelWidth > DisplayWidth)
        {
            double scale = (double)DisplayWidth / image.PixelWidth;
            image = new TransformedBitmap(image, new ScaleTransform(scale, scale));
        }
        image.Freeze();
        return image;
    }

    /// <summary>Near-white pixels (every channel 245 or more) become fully transparent.</summary>
    static BitmapSource ClearWhite(BitmapSource source)
    {
        var image = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int stride = image.PixelWidth * 4;
        var pixels = new byte[stride * image.PixelHeight];
        image.CopyPixels(pixels, stride, 0);
        for (int i = 0; i < pixels.Length; i += 4)
            if (pixels[i] >= 245 && pixels[i + 1] >= 245 && pixels[i + 2] >= 245) pixels[i + 3] = 0;
        var result = BitmapSource.Create(image.PixelWidth, image.PixelHeight, source.DpiX, source.DpiY, PixelFormats.Bgra32, null, pixels, stride);
        result.Freeze();
        return result;
    }
}
