using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace GModAddonShrinker {
// Opens the Windows Explorer folder picker using its own dialog object.
static partial class FolderPicker {
    const uint FOS_PICKFOLDERS = 0x00000020;
    const uint FOS_FORCEFILESYSTEM = 0x00000040;
    const uint SIGDN_FILESYSPATH = 0x80058000u;

    // Windows' own file open dialog (CLSID_FileOpenDialog).
    [ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
    class FileOpenDialogCom { }

    /// <summary>
    /// Methods must be declared in the exact order of the native interface table, starting with
    /// Show, because COM calls them by slot position. Removing or reordering an unused entry would
    /// make every later call hit the wrong method.
    /// </summary>
    [ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IFileOpenDialog {
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing, so a cancelled dialog comes back as
        /// a nonzero value rather than an exception.
        /// </summary>
        [PreserveSig] int Show(IntPtr parent);
        void SetFileTypes(uint count, IntPtr filters);
        void SetFileTypeIndex(uint index);
        void GetFileTypeIndex(out uint index);
        void Advise(IntPtr events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(uint options);
        void GetOptions(out uint options);
        void SetDefaultFolder(IShellItem item);
        void SetFolder(IShellItem item);
        void GetFolder(out IShellItem item);
        void GetCurrentSelection(out IShellItem item);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void GetResult(out IShellItem item);
        void AddPlace(IShellItem item, int place);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string ext);
        void Close(int hr);
        void SetClientGuid(ref Guid guid);
        void ClearClientData();
        void SetFilter(IntPtr filter);
        void GetResults(out IntPtr items);
        void GetSelectedItems(out IntPtr items);
    }

    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItem {
        void BindToHandler(IntPtr bc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
        void GetParent(out IShellItem parent);
        void GetDisplayName(uint sigdn, [MarshalAs(UnmanagedType.LPWStr)] out string name);
        void GetAttributes(uint mask, out uint attribs);
        void Compare(IShellItem other, uint hint, out int order);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    static extern void SHCreateItemFromParsingName(
        string path, IntPtr bc, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IShellItem item);

    public static string Pick(Window owner, string title, string startIn) {
        var dialog = (IFileOpenDialog)new FileOpenDialogCom();
        try {
            // FOS_FORCEFILESYSTEM limits the choice to real folders, which is what lets
            // SIGDN_FILESYSPATH below yield a path.
            dialog.SetOptions(FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM);
            dialog.SetTitle(title);
            // A missing or unparsable start folder is ignored, and the dialog opens at its own
            // default location.
            if (!string.IsNullOrEmpty(startIn) && Directory.Exists(startIn)) {
                try {
                    IShellItem start;
                    SHCreateItemFromParsingName(startIn, IntPtr.Zero,
                        typeof(IShellItem).GUID, out start);
                    dialog.SetFolder(start);
                } catch { /* could not open there */ }
            }
            IntPtr hwnd = owner != null
                ? new WindowInteropHelper(owner).Handle : IntPtr.Zero;
            if (dialog.Show(hwnd) != 0) return null;      // cancelled
            IShellItem result;
            dialog.GetResult(out result);
            string path;
            result.GetDisplayName(SIGDN_FILESYSPATH, out path);
            return path;
        } finally {
            // Runs on every exit path, including cancel and exceptions.
            Marshal.ReleaseComObject(dialog);
        }
    }
}

// Source's hit groups, the numbers a model's hitboxes carry.
public static class HeGear {
    public const int G_Generic = 0;
    public const int G_Head = 1;
    public const int G_Chest = 2;
    public const int G_Stomach = 3;
    public const int G_LArm = 4;
    public const int G_RArm = 5;
    public const int G_LLeg = 6;
    public const int G_RLeg = 7;
    public const int G_Gear = 10;
}

// 3D overlay that sits on top of the viewport rather than inside it.
public sealed class HitboxLayer : FrameworkElement {
    public sealed class Box {
        public Point3D[] Corners;           // the eight corners, as rendered
        public Point3D Center;
        public int Group;
        public string Bone;
        public string Name;
    }
    /// <summary>
    /// These are twelve corner-index pairs, one per box edge. Pairs differ in exactly one index
    /// bit, so Corners must be ordered so that indices differing in a single bit share an edge.
    /// </summary>
    static readonly int[] Edges = { 0, 1, 2, 3, 4, 5, 6, 7, 0, 2, 1, 3, 4, 6,
                                    5, 7, 0, 4, 1, 5, 2, 6, 3, 7 };

    public static string GroupName(int g) {
        switch (g) {
            case HeGear.G_Head:    return "Head";
            case HeGear.G_Chest:   return "Chest";
            case HeGear.G_Stomach: return "Stomach";
            case HeGear.G_LArm:    return "Left arm";
            case HeGear.G_RArm:    return "Right arm";
            case HeGear.G_LLeg:    return "Left leg";
            case HeGear.G_RLeg:    return "Right leg";
            case HeGear.G_Gear:    return "Gear";
            default:               return "Generic";
        }
    }

    // Folds the right arm and leg into their left counterparts.
    public static int KeyGroup(int g) {
        switch (g) {
            case HeGear.G_RLeg: return HeGear.G_LLeg;
            case HeGear.G_RArm: return HeGear.G_LArm;
        }
        // Any value from G_Head through G_LLeg, plus G_Gear, passes through unchanged. Everything
        // else becomes G_Generic.
        return (g >= HeGear.G_Head && g <= HeGear.G_LLeg) || g == HeGear.G_Gear
            ? g : HeGear.G_Generic;
    }

    public static string KeyName(int k) {
        switch (k) {
            case HeGear.G_Head:    return "Head";
            case HeGear.G_Chest:   return "Chest";
            case HeGear.G_Stomach: return "Stomach";
            case HeGear.G_LArm:    return "Arms";
            case HeGear.G_LLeg:    return "Legs";
            case HeGear.G_Gear:    return "Gear";
            default:               return "Generic";
        }
    }
    public static Color GroupColor(int g) {
        // Goes through KeyGroup so that left and right limbs share one color.
        switch (KeyGroup(g)) {
            case HeGear.G_Head:    return Color.FromRgb(255, 210, 77);
            case HeGear.G_Chest:   return Color.FromRgb(76, 195, 240);
            case HeGear.G_Stomach: return Color.FromRgb(111, 213, 138);
            case HeGear.G_LArm:    return Color.FromRgb(180, 156, 255);
            case HeGear.G_LLeg:    return Color.FromRgb(255, 158, 87);
            case HeGear.G_Gear:    return Color.FromRgb(142, 227, 216);
            default:               return Color.FromRgb(201, 203, 208);
        }
    }

    struct View {
        public Vector3D R, U, F;
        public Point3D Eye;
        public double Scale, Cx, Cy, Near;
    }

    bool MakeView(out View v) {
        v = new View();
        double W = ActualWidth, H = ActualHeight;
        // Returns false when the layer has no size yet, the look direction is zero, or the look
        // direction is parallel to the up direction.
        if (W < 1 || H < 1) return false;
        Vector3D f = camera.LookDirection;
        if (f.Length < 1e-9) return false;
        f.Normalize();
        Vector3D r = Vector3D.CrossProduct(f, camera.UpDirection);
        if (r.Length < 1e-9) return false;
        r.Normalize();
        v.R = r; v.F = f;
        v.U = Vector3D.CrossProduct(r, f);
        v.Eye = camera.Position;
        // FieldOfView is the horizontal angle in degrees, so this divides by the tangent of half
        // of it in radians. For example, W = 800 and 90° give 400 / tan(45°) = 400 pixels per unit
        // of X/Z.
        v.Scale = W / 2 / Math.Tan(camera.FieldOfView * Math.PI / 360.0);
        v.Cx = W / 2; v.Cy = H / 2;
        // Keeps Near above zero so that ToScreen never divides by a depth at or near zero.
        v.Near = Math.Max(1e-3, camera.NearPlaneDistance);
        return true;
    }

    static Vector3D ToCamera(View v, Point3D p) {
        Vector3D d = p - v.Eye;
        return new Vector3D(Vector3D.DotProduct(d, v.R),
                            Vector3D.DotProduct(d, v.U),
                            Vector3D.DotProduct(d, v.F));
    }

    static Point ToScreen(View v, Vector3D c) {
        // Y is subtracted because screen Y grows downward. This requires c.Z > 0.
        return new Point(v.Cx + (c.X / c.Z) * v.Scale,
                         v.Cy - (c.Y / c.Z) * v.Scale);
    }

    // The outline that is drawn and the region that is hit are the same
    // convex hull of the projected corners.
    static List<Point> Outline(View v, Box b) {
        List<Point> pts = new List<Point>(8);
        foreach (Point3D p in b.Corners) {
            Vector3D c = ToCamera(v, p);
            // If any corner is closer than the near plane, the whole box gets neither a fill nor a
            // hit region, though Draw still clips and draws its edges.
            if (c.Z < v.Near) return null;             // straddles the camera
            pts.Add(ToScreen(v, c));
        }
        return Hull(pts);
    }

    static double Cross(Point o, Point a, Point b) {
        return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
    }
    static List<Point> Hull(List<Point> pts) {
        List<Point> p = pts.OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
        // Fewer than three points are returned unchanged, and Inside treats that as no area.
        if (p.Count < 3) return p;
        List<Point> hull = new List<Point>();
        foreach (Point q in p) {                        // lower hull
            while (hull.Count >= 2 && Cross(hull[hull.Count - 2],
                   hull[hull.Count - 1], q) <= 0) hull.RemoveAt(hull.Count - 1);
            hull.Add(q);
        }
        List<Point> up = new List<Point>();
        for (int i = p.Count - 1; i >= 0; i--) {        // upper hull
            Point q = p[i];
            while (up.Count >= 2 && Cross(up[up.Count - 2],
                   up[up.Count - 1], q) <= 0) up.RemoveAt(up.Count - 1);
            up.Add(q);
        }
        // The last point of each half is the first point of the other, so it is dropped to avoid
        // duplicates.
        hull.RemoveAt(hull.Count - 1); up.RemoveAt(up.Count - 1);
        hull.AddRange(up);
        return hull;
    }

    /// <summary>
    /// Requires every cross product to share one sign, so either winding works. Points exactly on
    /// an edge count as inside.
    /// </summary>
    static bool Inside(List<Point> hull, Point p) {
        if (hull == null || hull.Count < 3) return false;
        bool neg = false, pos = false;
        for (int i = 0; i < hull.Count; i++) {
            double c = Cross(hull[i], hull[(i + 1) % hull.Count], p);
            if (c > 0) pos = true; else if (c < 0) neg = true;
            if (pos && neg) return false;
        }
        return true;                                    // CCW after Hull()
    }

    public Box HitTest(Point p) {
        View v;
        if (boxes.Count == 0 || !MakeView(out v)) return null;
        Box best = null;
        double bestZ = double.MaxValue;
        foreach (Box b in boxes) {
            if (!Inside(Outline(v, b), p)) continue;
            // Depth is judged by box center, not per pixel. On equal depth the earlier box in the
            // list stays.
            double z = ToCamera(v, b.Center).Z;         // nearest one wins
            if (z < bestZ) { bestZ = z; best = b; }
        }
        return best;
    }

    public Point? CenterOnScreen(Box b) {
        View v;
        if (!MakeView(out v)) return null;
        Vector3D c = ToCamera(v, b.Center);
        return c.Z < v.Near ? (Point?)null : ToScreen(v, c);
    }

    public List<Box> Boxes {
        get { return boxes; }
        // The list is stored as given, so changing its contents later does not redraw. Hovered is
        // cleared because it may not belong to the new list.
        set { boxes = value ?? new List<Box>(); hovered = null; InvalidateVisual(); }
    }
    List<Box> boxes = new List<Box>();

    public Box Hovered {
        get { return hovered; }
        // Reference comparison, so assigning the same box again causes no redraw.
        set { if (!ReferenceEquals(hovered, value)) { hovered = value;
                InvalidateVisual(); } }
    }
    Box hovered;

    public HitboxLayer(PerspectiveCamera camera) {
        this.camera = camera;
        IsHitTestVisible = false;   // the viewport underneath owns the mouse
    }
    readonly PerspectiveCamera camera;

    protected override void OnRender(DrawingContext dc) {
        View v;
        if (boxes.Count == 0 || !MakeView(out v)) return;
        // Back to front by distance so a part shows through another's box.
        foreach (Box b in boxes.OrderByDescending(
                delegate(Box q) { return ToCamera(v, q.Center).Z; })) {
            if (ReferenceEquals(b, hovered)) continue;
            Draw(dc, v, b, false);
        }
        // The hovered box is drawn last so that it sits on top. Contains compares by reference
        // because Box does not override Equals.
        if (hovered != null && boxes.Contains(hovered)) Draw(dc, v, hovered, true);
    }

    static void Draw(DrawingContext dc, View v, Box b, bool hot) {
        Color c = GroupColor(b.Group);
        List<Point> shade = Outline(v, b);
        if (shade != null && shade.Count >= 3) {
            StreamGeometry g = new StreamGeometry();
            using (StreamGeometryContext sg = g.Open()) {
                sg.BeginFigure(shade[0], true, true);
                // The fill border is not stroked; the visible outline comes from the edge geometry
                // below.
                sg.PolyLineTo(shade.Skip(1).ToList(), false, false);
            }
            g.Freeze();
            SolidColorBrush fill = new SolidColorBrush(
                Color.FromArgb(hot ? (byte)90 : (byte)30, c.R, c.G, c.B));
            fill.Freeze();
            dc.DrawGeometry(fill, null, g);
        }
        Vector3D[] cam = new Vector3D[8];
        // Expects exactly eight corners.
        for (int i = 0; i < 8; i++) cam[i] = ToCamera(v, b.Corners[i]);
        StreamGeometry edges = new StreamGeometry();
        using (StreamGeometryContext sg = edges.Open()) {
            for (int k = 0; k < Edges.Length; k += 2) {
                Vector3D p = cam[Edges[k]], q = cam[Edges[k + 1]];
                if (p.Z < v.Near && q.Z < v.Near) continue;   // wholly behind
                // Moves an endpoint onto the near plane along the edge. For example, with p.Z =
                // -1, q.Z = 3 and Near = 1, the factor is 2 / 4 = 0.5, so p moves halfway to q and
                // ends at Z = 1.
                if (p.Z < v.Near) p = p + (q - p)  * ((v.Near - p.Z) / (q.Z - p.Z));
                if (q.Z < v.Near) q = q + (p - q)  * ((v.Near - q.Z) / (p.Z - q.Z));
                sg.BeginFigure(ToScreen(v, p), false, false);
                sg.LineTo(ToScreen(v, q), true, false);
            }
        }
        edges.Freeze();
        Pen pen = new Pen(new SolidColorBrush(
            Color.FromArgb(hot ? (byte)255 : (byte)216, c.R, c.G, c.B)),
            hot ? 2.2 : 1.3);
        pen.Freeze();
        dc.DrawGeometry(null, pen, edges);
    }
}
}
