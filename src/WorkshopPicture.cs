using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GModAddonShrinker;

public static class WorkshopPicture {
    public const long MaxBytes = 1000000; // Steam Cloud's limit

    // The picture is always square; 512x512 is what gets uploaded.
    private const int Side = 512;

    // Decoded with OnLoad so the file handle is released right away – the picture sits in
    // the addon folder and Workshop builds from there.
    public static BitmapSource Load(string path, int width) {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        // Embedded colour profiles are ignored so the picture shows its raw colours.
        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        // Uri needs an absolute path, so relative paths are resolved first.
        image.UriSource = new Uri(Path.GetFullPath(path));
        if (width > 0) {
            image.DecodePixelWidth = width; // preview only – never the file we save
        }

        image.EndInit();
        image.Freeze();
        return image;
    }

    public static bool TrySize(string path, out int w, out int h) {
        w = h = 0;
        try {
            using var stream = File.OpenRead(path);
            // DelayCreation reads only what is needed for the size. Any failure reports false with
            // 0x0.
            var frame = BitmapFrame.Create(stream,
                BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.None);
            w = frame.PixelWidth;
            h = frame.PixelHeight;
            return w > 0 && h > 0;
        } catch {
            return false;
        }
    }

    // A format Workshop supports, small enough for Cloud -> what Steam stores as is.
    public static bool UsableAsIs(string path) {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".png" or ".jpg" or ".jpeg" or ".gif" && new FileInfo(path).Length <= MaxBytes;
    }

    // The fallback card: graphite plate, crimson bar along the bottom, the logo, then the
    // name of the content below it.
    public static BitmapSource Default(string title) {
        var visual = new DrawingVisual();
        using (var d = visual.RenderOpen()) {
            // Top to bottom: lighter graphite into darker.
            var g = new LinearGradientBrush(Color.FromRgb(34, 35, 38), Color.FromRgb(18, 19, 20), 90);
            d.DrawRectangle(g, null, new Rect(0, 0, Side, Side));
            d.DrawRectangle(new SolidColorBrush(Color.FromRgb(230, 0, 18)), null, new Rect(0, 498, Side, 14));

            var mark = Ui.LoadImage("logo.png");
            double markWidth = 250;
            // Keeps the logo's aspect ratio, so a 500x200 logo is drawn 250x100. Max(1, …) avoids
            // dividing by zero for a zero-width image.
            double markHeight = markWidth * mark.PixelHeight / Math.Max(1, mark.PixelWidth);
            bool withTitle = !string.IsNullOrWhiteSpace(title);
            // Without a title, the logo is centred vertically.
            double markY = withTitle ? 92 : (Side - markHeight) / 2;
            d.DrawImage(mark, new Rect((Side - markWidth) / 2, markY, markWidth, markHeight));

            if (withTitle) {
                var face = new Typeface(new FontFamily("Segoe UI Variable Display, Segoe UI"),
                    FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
                var text = new FormattedText(title.Trim(), CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    face, 44, Brushes.White, 1) {
                    MaxTextWidth = Side - 64, // 32px margins
                    MaxLineCount = 3,
                    Trimming = TextTrimming.CharacterEllipsis,
                    TextAlignment = TextAlignment.Center
                };
                // The height is measured only at 44 and not checked again after stepping down to
                // 36.
                if (text.Height > 110) { // three tall lines: step down instead of clipping
                    text.SetFontSize(36);
                }
                double titleTop = markY + markHeight + 28;
                // Centres the title between the bottom of the logo and y = 472, just above the
                // crimson bar. Max(0, …) keeps it from rising into the logo when the text is
                // taller than that gap.
                d.DrawText(text, new Point(32, titleTop + Math.Max(0, (472 - titleTop - text.Height) / 2)));
            }
        }

        // At 96 DPI, one drawing unit is one pixel, so the card comes out at exactly 512x512.
        var target = new RenderTargetBitmap(Side, Side, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }

    // The picture to upload (in the addon folder, Workshop builds from it). One in a supported
    // format and small enough stays untouched; any other is cut out of the middle and fitted
    // into 512x512. Without one, the generated card is used and saved as PNG when that fits,
    // otherwise as a JPEG that steps down in quality while over the 1 MB limit. A failure here
    // blocks the upload.
    public static string Prepare(string? chosen, string title, string dir) {
        if (chosen is not null && UsableAsIs(chosen)) { return chosen; } // as is

        BitmapSource art;
        if (chosen is null) {
            art = Default(title);
        } else {
            // Width 0 decodes at full size, which the crop needs.
            var picture = Load(chosen, 0);
            // Centred square crop. A 1920x1080 picture gives side 1080, x offset (1920 - 1080) / 2
            // = 420 and scale 512 / 1080 ≈ 0.474. Pictures smaller than 512 are scaled up.
            int side = Math.Min(picture.PixelWidth, picture.PixelHeight);
            var square = new CroppedBitmap(picture, new Int32Rect(
                (picture.PixelWidth - side) / 2, (picture.PixelHeight - side) / 2, side, side));
            art = new TransformedBitmap(square, new ScaleTransform(Side / (double)side, Side / (double)side));
        }

        // Only the generated card gets a PNG attempt. A chosen picture that reaches this point is
        // always saved as JPEG.
        if (chosen is null) {
            // The generated card stays PNG when it is small enough.
            string preview = Path.Combine(dir, "preview.png");
            var pngEncoder = new PngBitmapEncoder();
            pngEncoder.Frames.Add(BitmapFrame.Create(art));
            using (var stream = File.Create(preview)) { pngEncoder.Save(stream); }
            if (new FileInfo(preview).Length <= MaxBytes) { return preview; }
        }

        string output = Path.Combine(dir, "preview.jpg");
        // Tries quality 92, 80, 68, 56 and 44, overwriting preview.jpg each time, and stops at the
        // first file within MaxBytes.
        for (int quality = 92; quality >= 40; quality -= 12) {
            var encoder = new JpegBitmapEncoder { QualityLevel = quality };
            encoder.Frames.Add(BitmapFrame.Create(art));
            using (var stream = File.Create(output)) { encoder.Save(stream); }
            if (new FileInfo(output).Length <= MaxBytes) { return output; }
        }
        throw new InvalidDataException("Couldn't make the picture small enough for Steam.");
    }
}

// One picture size as offered in the "Picture" section.
public sealed class SizeOption {
    public int Side;
    public string Size, Tip, Label;
    public bool Recommended;
    public bool Enabled;
    public bool Fits;
    public bool Picked;       // the one that gets saved
}
