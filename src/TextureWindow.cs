using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GModAddonShrinker
{
    /// <summary>One texture as the pack will hold it, decoded the way the 3D preview decodes it.</summary>
    public sealed class TextureWindow : Window
    {
        private static TextureWindow current;

        private TextureRow row;
        private TextureRow drawnRow;
        private int drawnLevels, drawnFormat;
        private bool drawnExcluded;
        private readonly Image image = new Image { Stretch = Stretch.Uniform };
        private readonly TextBlock info = new TextBlock { Margin = new Thickness(16, 12, 16, 14), TextWrapping = TextWrapping.Wrap };

        private TextureWindow(Window owner)
        {
            Owner = owner;
            Width = 640; Height = 680;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Ui.B("Bg");
            Foreground = Ui.B("Text");
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
            Ui.DarkTitleBar(this);
            var dock = new DockPanel();
            DockPanel.SetDock(info, Dock.Bottom);
            dock.Children.Add(info);
            dock.Children.Add(new Border { Background = Ui.B("Inner"), BorderBrush = Ui.B("Line"), BorderThickness = new Thickness(0, 0, 0, 1), Child = image });
            Content = dock;
            Closed += delegate { if (current == this) current = null; };
        }

        /// <summary>Opens the window, or brings it forward, showing that row's texture.</summary>
        public static void ShowFor(Window owner, TextureRow row)
        {
            if (current == null)
            {
                current = new TextureWindow(owner);
                current.Show();
            }
            else
            {
                if (current.WindowState == WindowState.Minimized) current.WindowState = WindowState.Normal;
                current.Activate();
            }
            current.row = row;
            current.Redraw();
        }

        /// <summary>Redraws the texture at its newly planned size, when its plan changed.</summary>
        public static void PlanChanged() { if (current != null) current.Redraw(); }

        public static void CloseIfOpen() { if (current != null) current.Close(); }

        private void Redraw()
        {
            var t = row.T;
            if (row == drawnRow && t.PlannedLevels == drawnLevels && t.PlannedFormat == drawnFormat && t.File.Excluded == drawnExcluded) return;
            drawnRow = row; drawnLevels = t.PlannedLevels; drawnFormat = t.PlannedFormat; drawnExcluded = t.File.Excluded;
            Title = row.FileName;
            string now = t.DimsNow + " " + VtfInfo.FormatName(t.Info.Format) + ", " + Fmt.Size(t.File.Size);
            if (t.File.Excluded)
            {
                image.Source = null;
                info.Text = row.Path + "\nNow " + now + "  ·  left out: " + t.File.Reason + ".";
                return;
            }
            DecodedTexture d;
            try { d = PreviewSource.Decode(Builder.Rework(File.ReadAllBytes(t.File.FullPath), t, t.PlannedLevels, t.PlannedFormat), t.Info); }
            catch (Exception ex) { d = new DecodedTexture { Problem = ex.Message.TrimEnd('.') }; }
            if (d.Problem != null || d.Bgra == null)
            {
                image.Source = null;
                info.Text = row.Path + "\nNow " + now + "  ·  can't be shown here (" + d.Problem + ").";
                return;
            }
            var bmp = BitmapSource.Create(d.Width, d.Height, 96, 96, d.HasAlpha ? PixelFormats.Bgra32 : PixelFormats.Bgr32, null, d.Bgra, d.Width * 4);
            bmp.Freeze();
            image.Source = bmp;
            RenderOptions.SetBitmapScalingMode(image, d.Width < 256 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
            info.Text = row.Path + "\nNow " + now + "  ·  in the pack " + d.OutWidth + "×" + d.OutHeight + " " + VtfInfo.FormatName(d.OutFormat)
                + ", " + Fmt.Size(t.SizeAfter(t.PlannedLevels)) + (d.Width != d.OutWidth ? "  ·  shown at " + d.Width + "×" + d.Height : "");
        }
    }
}
