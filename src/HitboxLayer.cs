/*
 * Projects a model's hitboxes through a perspective camera into 2D and draws them as tinted,
 * outlined shapes over a 3D viewport. It also reports which box lies under a screen point.
 * MakeView rebuilds a camera basis from the PerspectiveCamera on every render or query. ToCamera
 * and ToScreen then carry each corner into camera space and then into pixels. Outline wraps a
 * box's projected corners in a convex hull, and both the fill and HitTest use that hull. Setting
 * Boxes or Hovered calls InvalidateVisual, so OnRender redraws with the hovered box drawn last and
 * brighter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace GModAddonShrinker {
// Source's hit groups, the numbers a model's hitboxes carry.
public static class HitGroup {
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
    /// Twelve edges as pairs of corner indices, where each pair differs in one index bit, so
    /// Corners must be ordered with bit 0, 1 and 2 of the index choosing the side on each of the
    /// box's three axes.
    /// </summary>
    static readonly int[] Edges = { 0, 1, 2, 3, 4, 5, 6, 7, 0, 2, 1, 3, 4, 6,
                                    5, 7, 0, 4, 1, 5, 2, 6, 3, 7 };

    public static string GroupName(int g) {
        switch (g) {
            case HitGroup.G_Head:    return "Head";
            case HitGroup.G_Chest:   return "Chest";
            case HitGroup.G_Stomach: return "Stomach";
            case HitGroup.G_LArm:    return "Left arm";
            case HitGroup.G_RArm:    return "Right arm";
            case HitGroup.G_LLeg:    return "Left leg";
            case HitGroup.G_RLeg:    return "Right leg";
            case HitGroup.G_Gear:    return "Gear";
            default:               return "Generic";
        }
    }

    // Folds the right arm and leg into their left counterparts.
    public static int KeyGroup(int g) {
        switch (g) {
            case HitGroup.G_RLeg: return HitGroup.G_LLeg;
            case HitGroup.G_RArm: return HitGroup.G_LArm;
        }
        // Any value outside 1–7 other than 10, such as 8, 9 or a negative number, collapses to
        // generic; 5 and 7 have already become 4 and 6 above.
        return (g >= HitGroup.G_Head && g <= HitGroup.G_LLeg) || g == HitGroup.G_Gear
            ? g : HitGroup.G_Generic;
    }

    /// <summary>
    /// Names the values KeyGroup returns, which is why 4 and 6 read as both arms and both legs.
    /// </summary>
    public static string KeyName(int k) {
        switch (k) {
            case HitGroup.G_Head:    return "Head";
            case HitGroup.G_Chest:   return "Chest";
            case HitGroup.G_Stomach: return "Stomach";
            case HitGroup.G_LArm:    return "Arms";
            case HitGroup.G_LLeg:    return "Legs";
            case HitGroup.G_Gear:    return "Gear";
            default:               return "Generic";
        }
    }
    /// <summary>
    /// Colours are looked up by KeyGroup, so left and right limbs share one colour and unknown
    /// groups get the grey.
    /// </summary>
    public static Color GroupColor(int g) {
        switch (KeyGroup(g)) {
            case HitGroup.G_Head:    return Color.FromRgb(255, 210, 77);
            case HitGroup.G_Chest:   return Color.FromRgb(76, 195, 240);
            case HitGroup.G_Stomach: return Color.FromRgb(111, 213, 138);
            case HitGroup.G_LArm:    return Color.FromRgb(180, 156, 255);
            case HitGroup.G_LLeg:    return Color.FromRgb(255, 158, 87);
            case HitGroup.G_Gear:    return Color.FromRgb(142, 227, 216);
            default:               return Color.FromRgb(201, 203, 208);
        }
    }

    /// <summary>
    /// R, U and F are the camera's unit right, up and forward axes. Scale is pixels per unit of
    /// X/Z, and Cx, Cy is the viewport centre.
    /// </summary>
    struct View {
        public Vector3D R, U, F;
        public Point3D Eye;
        public double Scale, Cx, Cy, Near;
    }

    bool MakeView(out View v) {
        v = new View();
        double W = ActualWidth, H = ActualHeight;
        // Fails when the layer has no size, when the look direction is zero, or when the up
        // direction is parallel to it.
        if (W < 1 || H < 1) return false;
        Vector3D f = camera.LookDirection;
        if (f.Length < 1e-9) return false;
        f.Normalize();
        Vector3D r = Vector3D.CrossProduct(f, camera.UpDirection);
        if (r.Length < 1e-9) return false;
        r.Normalize();
        v.R = r; v.F = f;
        // Taking U from r and f keeps the basis orthogonal even when UpDirection is not
        // perpendicular to the look direction.
        v.U = Vector3D.CrossProduct(r, f);
        v.Eye = camera.Position;
        // FieldOfView is the horizontal angle in degrees, so this halves it into radians; at 800
        // pixels wide and 90 degrees, tan 45° is 1, Scale is 400, and X/Z of 1 lands on the right
        // edge.
        v.Scale = W / 2 / Math.Tan(camera.FieldOfView * Math.PI / 360.0);
        v.Cx = W / 2; v.Cy = H / 2;
        // The floor keeps Z, and so the divisor in ToScreen, away from zero.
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
        // Screen Y grows downward, so camera Y is subtracted.
        return new Point(v.Cx + (c.X / c.Z) * v.Scale,
                         v.Cy - (c.Y / c.Z) * v.Scale);
    }

    // The outline that is drawn and the region that is hit are the same
    // convex hull of the projected corners.
    static List<Point> Outline(View v, Box b) {
        List<Point> pts = new List<Point>(8);
        foreach (Point3D p in b.Corners) {
            Vector3D c = ToCamera(v, p);
            // If any corner is nearer than the near plane, the box gets no hull, so it is neither
            // filled nor hit; Draw still draws its clipped edges.
            if (c.Z < v.Near) return null;             // straddles the camera
            pts.Add(ToScreen(v, c));
        }
        return Hull(pts);
    }

    static double Cross(Point o, Point a, Point b) {
        return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
    }
    static List<Point> Hull(List<Point> pts) {
        // Monotone chain: points are sorted by X then Y, and each chain pops its last point while
        // the turn to the next is not strictly positive, which also drops collinear points.
        List<Point> p = pts.OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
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
        // Each chain ends on the other's first point, so both ends are dropped before joining to
        // avoid duplicates.
        hull.RemoveAt(hull.Count - 1); up.RemoveAt(up.Count - 1);
        hull.AddRange(up);
        return hull;
    }

    static bool Inside(List<Point> hull, Point p) {
        // A null outline or fewer than three points never contains anything.
        if (hull == null || hull.Count < 3) return false;
        bool neg = false, pos = false;
        for (int i = 0; i < hull.Count; i++) {
            double c = Cross(hull[i], hull[(i + 1) % hull.Count], p);
            // The point is inside a convex polygon when the edge cross products never take both
            // signs; zero, meaning on an edge, counts as inside.
            if (c > 0) pos = true; else if (c < 0) neg = true;
            if (pos && neg) return false;
        }
        return true;                                    // CCW after Hull()
    }

    public Box HitTest(Point p) {
        View v;
        // Returns null with no boxes, with no usable view, or when no hull contains the point.
        if (boxes.Count == 0 || !MakeView(out v)) return null;
        Box best = null;
        double bestZ = double.MaxValue;
        foreach (Box b in boxes) {
            if (!Inside(Outline(v, b), p)) continue;
            // Depth is judged by box centre only, so an overlapping box with a nearer centre wins
            // even if its faces lie behind.
            double z = ToCamera(v, b.Center).Z;         // nearest one wins
            if (z < bestZ) { bestZ = z; best = b; }
        }
        return best;
    }

    public Point? CenterOnScreen(Box b) {
        View v;
        if (!MakeView(out v)) return null;
        Vector3D c = ToCamera(v, b.Center);
        // A centre behind the near plane has no screen position.
        return c.Z < v.Near ? (Point?)null : ToScreen(v, c);
    }

    public List<Box> Boxes {
        get { return boxes; }
        // Null becomes an empty list, and the hover is cleared because the old hovered box may not
        // be in the new list.
        set { boxes = value ?? new List<Box>(); hovered = null; InvalidateVisual(); }
    }
    List<Box> boxes = new List<Box>();

    public Box Hovered {
        get { return hovered; }
        // Redraws only when a different object is set.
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
            // The hovered box is skipped here so it can be painted on top of every other box
            // afterwards.
            if (ReferenceEquals(b, hovered)) continue;
            Draw(dc, v, b, false);
        }
        // A hovered box that is not in the current list is not drawn.
        if (hovered != null && boxes.Contains(hovered)) Draw(dc, v, hovered, true);
    }

    static void Draw(DrawingContext dc, View v, Box b, bool hot) {
        Color c = GroupColor(b.Group);
        List<Point> shade = Outline(v, b);
        // Fill alpha is 90 when hovered and 30 otherwise.
        if (shade != null && shade.Count >= 3) {
            StreamGeometry g = new StreamGeometry();
            using (StreamGeometryContext sg = g.Open()) {
                sg.BeginFigure(shade[0], true, true);
                sg.PolyLineTo(shade.Skip(1).ToList(), false, false);
            }
            g.Freeze();
            SolidColorBrush fill = new SolidColorBrush(
                Color.FromArgb(hot ? (byte)90 : (byte)30, c.R, c.G, c.B));
            fill.Freeze();
            dc.DrawGeometry(fill, null, g);
        }
        Vector3D[] cam = new Vector3D[8];
        // Every box is assumed to have exactly eight corners.
        for (int i = 0; i < 8; i++) cam[i] = ToCamera(v, b.Corners[i]);
        StreamGeometry edges = new StreamGeometry();
        using (StreamGeometryContext sg = edges.Open()) {
            for (int k = 0; k < Edges.Length; k += 2) {
                Vector3D p = cam[Edges[k]], q = cam[Edges[k + 1]];
                if (p.Z < v.Near && q.Z < v.Near) continue;   // wholly behind
                // Slides the near end along the edge to where Z equals Near; with p.Z of −1, q.Z
                // of 3 and Near of 1, the fraction is 2/4, giving the midpoint at Z 1.
                if (p.Z < v.Near) p = p + (q - p)  * ((v.Near - p.Z) / (q.Z - p.Z));
                if (q.Z < v.Near) q = q + (p - q)  * ((v.Near - q.Z) / (p.Z - q.Z));
                sg.BeginFigure(ToScreen(v, p), false, false);
                sg.LineTo(ToScreen(v, q), true, false);
            }
        }
        edges.Freeze();
        // A hovered box gets fully opaque, 2.2-wide edges instead of alpha 216 at 1.3.
        Pen pen = new Pen(new SolidColorBrush(
            Color.FromArgb(hot ? (byte)255 : (byte)216, c.R, c.G, c.B)),
            hot ? 2.2 : 1.3);
        pen.Freeze();
        dc.DrawGeometry(null, pen, edges);
    }
}
}
