/*
 * Turns one TextureEntry into the text, brush and opacity that a texture list row binds to. The
 * constructor sets the path-derived name and the current dimensions once, then calls Refresh.
 * Refresh picks a single status branch in priority order: left out, warp, problem, planned format,
 * planned shrink, locked, then unchanged. It may then append one extra tip line. The Keep setter
 * writes the entry's Locked flag and runs the owner's callback but does not refresh the row, so
 * the caller must call Refresh after the entry changes.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;

namespace GModAddonShrinker
{
    /// <summary>
    /// One texture row shown in the texture list. It is a live view of a TextureEntry;
    /// Refresh re-reads the entry's derived state, and raises a blanket change notification
    /// so bindings pick it up.
    /// </summary>
    public sealed class TextureRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Callback from the constructor, run only when Keep actually flips the lock. It may be
        /// null.
        /// </summary>
        private readonly Action keepChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>When set, detail textures are shrunk before colour textures.</summary>
        public static bool DetailFirst = true;

        public TextureEntry T { get; private set; }
        public string FileName { get; private set; }
        public string Path { get; private set; }
        public string DimsNow { get; private set; }
        public string AfterText { get; private set; }
        public string AfterTip { get; private set; }
        public Brush AfterBrush { get; private set; }
        public string SizeAfter { get; private set; }
        public double RowOpacity { get; private set; }
        public bool CanKeep { get; private set; }

        public bool Keep
        {
            get { return T.Locked; }
            set
            {
                // Setting the same value returns here, so the callback never runs for a no-op
                // assignment.
                if (T.Locked == value) return;
                T.Locked = value;
                if (keepChanged != null) keepChanged();
            }
        }

        public TextureRow(TextureEntry t, Action onKeepChanged)
        {
            T = t;
            keepChanged = onKeepChanged;
            Path = t.File.RelPath;
            // Only forward slashes split the path: "materials/a/b.vtf" gives "b.vtf", and a path
            // without a slash is used whole.
            int slash = Path.LastIndexOf('/');
            FileName = slash >= 0 ? Path.Substring(slash + 1) : Path;
            // Shows "?" only when the header has a problem and no positive width. A known width is
            // shown even alongside a problem.
            DimsNow = t.Info.Problem == null || t.Info.Width > 0
                ? t.Info.Width + "×" + t.Info.Height : "?";
            Refresh();
        }

        /// <summary>Re-derive the display values after the entry's state changed.</summary>
        public void Refresh()
        {
            TextureEntry t = T;
            // Refresh runs many times on the same row, so every field that a branch may leave
            // untouched is reset first.
            RowOpacity = 1;
            CanKeep = true;
            AfterTip = null;
            AfterBrush = Ui.B("Text3");
            // The planned size is computed before the branch choice. Only the left-out branch
            // replaces it with a dash.
            SizeAfter = Fmt.Size(t.SizeAfter(t.PlannedLevels));
            if (t.File.Excluded)
            {
                AfterText = "·  left out";
                AfterTip = "Left out: " + t.File.Reason + ".";
                SizeAfter = "–";
                RowOpacity = 0.5;
                CanKeep = false;
            }
            else if (t.Kind == TexKind.Warp)
            {
                AfterText = "·  always kept";
                AfterTip = "Light warps are small shading ramps, so they're never shrunk.";
                CanKeep = false;
            }
            else if (t.Info.Problem != null)
            {
                AfterText = "·  can't shrink";
                AfterTip = "Can't shrink: " + t.Info.Problem + ".";
                RowOpacity = 0.6;
                CanKeep = false;
            }
            else if (t.PlannedFormat >= 0)
            {
                // Each planned level halves both sides, floored at 1: a 1024×256 texture with 3
                // levels shows 128×32.
                AfterText = (t.PlannedLevels > 0
                                 ? "→  " + Math.Max(1, t.Info.Width >> t.PlannedLevels) + "×" +
                                   Math.Max(1, t.Info.Height >> t.PlannedLevels)
                                 : "·  same size") + "  " + VtfInfo.FormatName(t.PlannedFormat);
                AfterBrush = Ui.B("Text");
                AfterTip = "Compressed from " + VtfInfo.FormatName(t.Info.Format) + " to " +
                           VtfInfo.FormatName(t.PlannedFormat) +
                           (t.PlannedFormat == 15 ? ", keeping its alpha channel."
                                                  : " (its alpha channel isn't used).");
            }
            else if (t.PlannedLevels > 0)
            {
                AfterText = "→  " + Math.Max(1, t.Info.Width >> t.PlannedLevels) + "×" +
                            Math.Max(1, t.Info.Height >> t.PlannedLevels);
                AfterBrush = Ui.B("Text");
            }
            else if (t.Locked)
            {
                AfterText = "·  kept full size";
                AfterBrush = Ui.B("Green");
            }
            else
                AfterText = "·  same";
            // Extra tip lines go after any branch tip, joined by a newline. The fixed-size note
            // wins over the detail-first note.
            if (t.FixedSide > 0 && !t.File.Excluded && t.Info.Problem == null)
            {
                AfterTip = (AfterTip != null ? AfterTip + "\n" : "") + "Its model has its own texture size: up to " +
                           t.FixedSide + "×" + t.FixedSide + ".";
            }
            else if (DetailFirst && t.Kind == TexKind.Detail && t.PlannedLevels > 0 && !t.File.Excluded &&
                     t.Info.Problem == null)
            {
                AfterTip = (AfterTip != null ? AfterTip + "\n" : "") +
                           (t.IsNormalMap ? "A bump texture (normal map)" : "A shine texture") +
                           ": these lose less visible detail, so they're shrunk a size before colour textures " +
                           "(Shrink bump and shine textures first, in the settings).";
            }
            var h = PropertyChanged;
            // An empty property name tells bindings that every property changed, so one event
            // covers all the values set above.
            if (h != null) h(this, new PropertyChangedEventArgs(string.Empty));
        }
    }
}
