/*
 * Shows a single 3D preview window for the models an addon's pack will contain, with their
 * textures, problems and hitboxes. ShowFor opens or raises the one window and calls Refresh;
 * PlanChanged waits for a 400 ms timer to settle before calling Refresh again. Refresh compares a
 * signature, rebuilds the model list, counts problems per model on a worker thread, and calls Load
 * for the selected model. Load reads and meshes the model off the UI thread, then builds the
 * scene, skin and bodygroup pickers, material rows, summary and hitboxes. It then makes materials
 * one at a time on a worker and hands each to MaterialReady through the dispatcher. The
 * loadVersion and checkVersion counters let background work that a newer load, a newer check or
 * closing has overtaken drop its results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace GModAddonShrinker
{
    /// <summary>
    /// A window that shows the models this addon will have once it's made, and what GMod would see,
    /// with every texture those models use and the size of each one.
    /// </summary>
    public sealed class PreviewWindow : Window
    {
        /// <summary>
        /// The one open window, or null when none is open. ShowFor sets it, and the Closed handler
        /// clears it only if it still points at this instance.
        /// </summary>
        private static PreviewWindow current;

        // ---- 3D view state ----
        private readonly FrameworkElement root;
        /// <summary>
        /// The grid that takes all mouse input for the view: orbit, pan, zoom, double-click fit and
        /// hitbox hover. The viewport and the hitbox layer sit inside it.
        /// </summary>
        private readonly Grid viewArea;
        private readonly Viewport3D view;
        private readonly TextBlock modelTitle, modelStats, viewStatus, leftOutText, summaryTitle, summaryText;
        private readonly TextBlock texTitle, texInfo;
        private readonly StackPanel modelList, skinPanel, bodyPanel, bodyList, materialPanel, materialList;
        private readonly WrapPanel skinPicker;
        private readonly Border summaryBox, texOverlay, texBack, sizePanel;
        private readonly Grid texOverlayInner;
        private readonly StackPanel sizeList;
        private readonly TextBlock sizeStatus;
        private readonly Image texImage;
        private readonly Style rowStyle, sizeRowStyle;
        /// <summary>
        /// Draws the hitbox outlines over the viewport, projected with the same camera.
        /// UpdateHitboxes sets its Boxes, and HoverHitboxAt sets Hovered.
        /// </summary>
        private readonly HitboxLayer hitboxLayer;
        private readonly ToggleButton hitboxBtn;
        private readonly Border hitboxKey, hitboxTip;
        private readonly StackPanel hitboxKeyList;
        private readonly TextBlock hitboxKeyTitle, hitboxNote, hitboxTipText;
        /// <summary>
        /// WPF's FieldOfView is the horizontal angle. HalfFov works out the vertical half-angle
        /// from the view's width and height.
        /// </summary>
        private readonly PerspectiveCamera camera = new PerspectiveCamera { FieldOfView = 35 };
        /// <summary>
        /// UpdateCamera turns both lights every time the camera moves, so the key light always
        /// comes from the viewer's side and the rim light from behind the model.
        /// </summary>
        private readonly DirectionalLight keyLight = new DirectionalLight(Color.FromRgb(164, 164, 164), new Vector3D(0, 0, -1));
        private readonly DirectionalLight rimLight = new DirectionalLight(Color.FromRgb(52, 52, 56), new Vector3D(0, 0, 1));
        /// <summary>
        /// Holds only the model's drawn parts. BuildScene clears and refills it, while the lights
        /// live in a sibling group and are kept.
        /// </summary>
        private readonly Model3DGroup scene = new Model3DGroup();
        /// <summary>
        /// yaw and pitch are in radians and dist is the camera's distance from target. radius is
        /// half the model's bounding diagonal and bounds zoom to between .08 and 30 times itself.
        /// It starts at 40 until FitView measures a model.
        /// </summary>
        private double yaw, pitch, dist, radius = 40;
        private Point3D target;
        /// <summary>
        /// While a drag is on, only one of orbiting and panning is true. lastMouse is the previous
        /// drag position, so each move applies only the change since the last one.
        /// </summary>
        private Point lastMouse;
        private bool orbiting, panning;

        /// <summary>Magenta and black squares, what GMod draws for a missing texture.</summary>
        private static readonly Material Checker = CheckerMaterial();

        /// <summary>For textures that really are in the pack but couldn't be shown here (old formats),
        /// so the checkerboard doesn't lie and suggest they're missing.</summary>
        private static readonly Material Plain = Frozen(new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(166, 166, 166))));
        /// <summary>
        /// Drawn on a face while its material has neither a finished result nor one carried over
        /// from before a reload.
        /// </summary>
        private static readonly Material Waiting = Frozen(new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(112, 114, 118))));

        // ---- what's on screen ----
        private PreviewSource source;
        /// <summary>
        /// The addon root plus the source's signature. Refresh does nothing more when a new plan
        /// yields the same string.
        /// </summary>
        private string signature;
        /// <summary>
        /// Raised by each Load, on close, and when the pack has no models. Worker loops and queued
        /// callbacks compare it with the value they captured and give up on a mismatch. It is read
        /// from the worker thread inside Load.
        /// </summary>
        private volatile int loadVersion;
        /// <summary>
        /// The same kind of counter for CheckAllModels. Starting a new check makes the previous one
        /// stop before its next model.
        /// </summary>
        private int checkVersion;
        /// <summary>
        /// The model on screen. It is null before the first load, after the window closes, or when
        /// the pack keeps no models.
        /// </summary>
        private LoadedModel loaded;
        /// <summary>
        /// Key of the chosen model. It survives a Refresh, so the same model is picked again when
        /// it is still in the pack.
        /// </summary>
        private string selectedKey;
        /// <summary>
        /// The skin drawn. Load keeps it on a same-model reload and clamps it to the new model's
        /// skin count.
        /// </summary>
        private int skin;
        /// <summary>
        /// Rows and their note lines, keyed by model key. CheckAllModels looks notes up by key so
        /// that a stale key just finds nothing.
        /// </summary>
        private readonly Dictionary<string, Button> modelRows = new Dictionary<string, Button>();
        private readonly Dictionary<string, TextBlock> modelNotes = new Dictionary<string, TextBlock>();
        /// <summary>
        /// One row per material index, and only for materials the current skin uses.
        /// UpdateMaterialRow returns early for any other index.
        /// </summary>
        private readonly Dictionary<int, MaterialRow> materialRows = new Dictionary<int, MaterialRow>();
        /// <summary>
        /// Material index shown in the texture overlay, or -1 while the overlay is hidden.
        /// </summary>
        private int shownMaterial = -1;
        /// <summary>
        /// One-shot 400 ms debounce for PlanChanged. Each call restarts it, and the tick stops it
        /// again.
        /// </summary>
        private readonly DispatcherTimer refreshTimer;
        /// <summary>
        /// The latest addon handed to PlanChanged. Only the last one before the timer ticks is
        /// refreshed, and the tick clears it.
        /// </summary>
        private Addon pending;

        // ---- the texture sizes a panel on the right can pick, shared with the settings ----
        private static List<SizeOption> sizes = new List<SizeOption>();
        private static Action<int> pickSize;

        /// <summary>Magenta and black checks for the thumbnail of a material that's missing.</summary>
        private static Brush missingTile;

        /// <summary>
        /// One drawn mesh with its material index. MaterialReady finds the faces to update by this
        /// index.
        /// </summary>
        private sealed class Part { public GeometryModel3D Model; public int Material; }

        /// <summary>
        /// Everything about one loaded model. Read builds it on a worker thread, and afterwards
        /// only the UI thread changes it, apart from MakeMaterial filling its arrays.
        /// </summary>
        private sealed class LoadedModel
        {
            public PreviewModel Info;
            public StudioModel Model;
            /// <summary>
            /// A mesh with fewer than three indices is left null here, and BuildScene skips null
            /// entries.
            /// </summary>
            public MeshGeometry3D[][][] Geo;       // [body part][model][mesh]
            /// <summary>
            /// Checks, Materials, Tex and Bitmaps are all indexed by material number and sized to
            /// the model's texture count in Finish.
            /// </summary>
            public MaterialCheck[] Checks;
            public Material[] Materials;           // one per material; entries fill in as textures are read
            /// <summary>
            /// The decoded texture for a material. It is only set when the material has a base
            /// texture that is present.
            /// </summary>
            public DecodedTexture[] Tex;

            /// <summary>Thumbnails are built from the frozen copies, because a frozen bitmap can be
            /// read from any thread and a live one can't.</summary>
            public BitmapSource[] Bitmaps;
            /// <summary>
            /// Rebuilt by BuildScene, opaque parts first and translucent ones after. FitView
            /// measures these parts and StartDrag needs at least one.
            /// </summary>
            public List<Part> Parts = new List<Part>();

            /// <summary>What a reload replaces, so the change can be shown against it instead of the
            /// model flickering back through "loading".</summary>
            public Material[] OldMaterials;
            public BitmapSource[] OldBitmaps;

            /// <summary>
            /// One entry per body part. Each is clamped to that part's last submodel when kept from
            /// a previous load.
            /// </summary>
            public int[] Choice;                   // which model of each body part is drawn
            /// <summary>
            /// Set when the model can't be read, without a trailing full stop. When it is set,
            /// Model, Geo and the per-material arrays stay unset.
            /// </summary>
            public string Error;
        }

        /// <summary>
        /// A frozen Freezable can be used from any thread. Materials are made on worker threads but
        /// applied on the UI thread, so each one is frozen before it is handed over.
        /// </summary>
        private static Material Frozen(Material m) { m.Freeze(); return m; }

        private static Material CheckerMaterial()
        {
            var px = new byte[] { 255, 0, 255, 0, 0, 0, 0, 0, 0, 0, 0, 0, 255, 0, 255, 0 };
            // Two by two pixels at four bytes each in Bgr32, hence a stride of 8 bytes per row.
            var bmp = BitmapSource.Create(2, 2, 96, 96, PixelFormats.Bgr32, null, px, 8);
            bmp.Freeze();
            // The absolute viewport of .125 makes the tiny image repeat every eighth of a texture
            // unit, so a face mapped over 0 to 1 shows eight checks each way.
            var brush = new ImageBrush(bmp)
            {
                TileMode = TileMode.Tile,
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(0, 0, .125, .125),
            };
            // Nearest-neighbour keeps the squares hard-edged. Smooth scaling of a 2×2 image would
            // smear them into a blur.
            RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.NearestNeighbor);
            brush.Freeze();
            return Frozen(new DiffuseMaterial(brush));
        }

        // ---- showing it ----

        /// <summary>Opens the window, or brings it forward, and shows the addon.</summary>
        public static void ShowFor(Window owner, Addon a)
        {
            // Only one preview window exists. A second call reuses it instead of opening another.
            if (current == null)
            {
                current = new PreviewWindow(owner);
                current.Show();
            }
            else
            {
                // A minimized window is restored first, since activating it alone would leave it
                // minimized.
                if (current.WindowState == WindowState.Minimized) current.WindowState = WindowState.Normal;
                current.Activate();
            }
            // Runs for both a new and an existing window. When nothing shown has changed, the
            // signature check in Refresh makes it cheap.
            current.Refresh(a);
        }

        /// <summary>Called when the plan changes, to refresh what's shown — a preview of a pack
        /// that won't be made isn't any use.</summary>
        public static void PlanChanged(Addon a)
        {
            if (current == null) return;
            // Only the newest addon is kept. Stopping and restarting the timer pushes the refresh
            // to 400 ms after the last change in a burst.
            current.pending = a;
            current.refreshTimer.Stop();
            current.refreshTimer.Start();
        }

        public static void CloseIfOpen() { if (current != null) current.Close(); }

        /// <summary>The page hands over the plan's texture sizes and what picking one does, so both
        /// always show the same sizes.</summary>
        public static void SetSizes(List<SizeOption> options, Action<int> pick)
        {
            // A null list becomes an empty one, which collapses the size panel in FillSizes.
            sizes = options ?? new List<SizeOption>();
            pickSize = pick;
            // An open window rebuilds its panel at once, so it matches the settings page.
            if (current != null) current.FillSizes();
        }

        private void FillSizes()
        {
            // Rebuilt from scratch each time, and the panel collapses when there are no options.
            sizeList.Children.Clear();
            sizePanel.Visibility = sizes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The pictures start right of the panel when there is one.
            texOverlayInner.Margin = new Thickness(sizes.Count > 0 ? 212 : 18, 14, 18, 18);
            foreach (var a in sizes)
            {
                // An explicit label wins. Otherwise Side 0 reads as "Auto" and any other side is
                // shown as its number.
                var label = new TextBlock
                {
                    Text = a.Label ?? (a.Side == 0 ? "Auto" : a.Side.ToString(CultureInfo.InvariantCulture)),
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                var size = new TextBlock
                {
                    Text = a.Size,
                    FontSize = 12,
                    Opacity = .85,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 1, 0, 0),
                };
                // An option that can be picked but does not fit has its size drawn in amber.
                if (a.Enabled && !a.Fits) size.Foreground = Ui.B("Amber");

                // Two columns, a stretching label and an auto-sized size on the right. The second
                // row is only filled for a recommended option.
                var d = new Grid();
                d.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                d.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                d.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                d.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                d.Children.Add(label);
                Grid.SetColumn(size, 1);
                d.Children.Add(size);

                if (a.Recommended)
                {
                    var rec = new TextBlock
                    {
                        Text = "Recommended",
                        FontSize = 10.5,
                        Margin = new Thickness(0, 1, 0, 0),
                    };
                    Grid.SetRow(rec, 1);
                    Grid.SetColumnSpan(rec, 2);
                    d.Children.Add(rec);
                }

                // The shared group name makes the size buttons exclusive. IsChecked is set in the
                // initializer, before the Checked handler exists, so the initial check does not
                // call pick.
                var rb = new RadioButton
                {
                    Style = sizeRowStyle,
                    GroupName = "previewsize",
                    Content = d,
                    IsEnabled = a.Enabled,
                    IsChecked = a.Picked,
                    ToolTip = a.Tip + " Picking it here picks it in the settings too.",
                };
                rb.Checked += (s, e) =>
                {
                    // Checking the option that is already picked, or having no pick action, does
                    // nothing.
                    if (a.Picked || pickSize == null) return;
                    sizeStatus.Visibility = Visibility.Visible;
                    // The status line stays visible until a later Refresh with an unchanged
                    // signature, or the end of Load's texture loop, collapses it.
                    var pick = pickSize;
                    // The pick runs after this Checked event returns. If it leads to SetSizes,
                    // this list is rebuilt outside the button's own handler.
                    Dispatcher.BeginInvoke(new Action(() => pick(a.Side)));
                };
                sizeList.Children.Add(rb);
            }
        }

        /// <summary>
        /// Finds a named element in the loaded layout. It throws with the type and name when the
        /// element is missing or of another type, so a layout mismatch fails while the window is
        /// being built.
        /// </summary>
        private T F<T>(string name) where T : class
        {
            var el = root.FindName(name) as T;
            if (el == null) throw new InvalidOperationException("Preview.xaml has no " + typeof(T).Name + " called " + name + ".");
            return el;
        }

        private PreviewWindow(Window owner)
        {
            Title = "3D preview";
            var wa = SystemParameters.WorkArea;
            // Capped at 1180×800 and at the work area less 40 on each axis. MinWidth and MinHeight
            // still apply on a small screen.
            Width = Math.Min(1180, wa.Width - 40);
            Height = Math.Min(800, wa.Height - 40);
            MinWidth = 760;
            MinHeight = 520;
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Offset from the owner, then kept on screen. For an owner at Left 1500, a work area
            // right edge of 1920 and a Width of 1180, Left becomes max(0, min(1550, 740)) = 740.
            Left = Math.Max(wa.Left, Math.Min(owner.Left + 50, wa.Right - Width));
            Top = Math.Max(wa.Top, Math.Min(owner.Top + 36, wa.Bottom - Height));
            Background = Ui.B("Bg");
            Foreground = Ui.B("Text");
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
            UseLayoutRounding = true;
            Ui.DarkTitleBar(this);

            // The layout comes from a XAML file, and every element below is fetched from it by
            // name through F.
            root = Ui.LoadXaml("Preview.xaml");
            Content = root;
            // The Row style is shared by the model rows and the material rows built later.
            rowStyle = (Style)root.FindResource("Row");

            viewArea = F<Grid>("ViewArea");
            view = F<Viewport3D>("View");
            modelTitle = F<TextBlock>("ModelTitle");
            modelStats = F<TextBlock>("ModelStats");
            viewStatus = F<TextBlock>("ViewStatus");
            leftOutText = F<TextBlock>("LeftOutText");
            summaryTitle = F<TextBlock>("SummaryTitle");
            summaryText = F<TextBlock>("SummaryText");
            texTitle = F<TextBlock>("TexTitle");
            texInfo = F<TextBlock>("TexInfo");
            modelList = F<StackPanel>("ModelList");
            skinPanel = F<StackPanel>("SkinPanel");
            bodyPanel = F<StackPanel>("BodyPanel");
            bodyList = F<StackPanel>("BodyList");
            materialPanel = F<StackPanel>("MaterialPanel");
            materialList = F<StackPanel>("MaterialList");
            skinPicker = F<WrapPanel>("SkinPicker");
            summaryBox = F<Border>("SummaryBox");
            texOverlay = F<Border>("TexOverlay");
            texBack = F<Border>("TexBack");
            texImage = F<Image>("TexImage");
            // The overlay's backdrop is a dark checkerboard, so transparent parts of a texture can
            // be told apart from dark pixels.
            texBack.Background = CheckerBackground();

            sizePanel = F<Border>("SizePanel");
            sizeList = F<StackPanel>("SizeList");
            sizeStatus = F<TextBlock>("SizeStatus");
            texOverlayInner = F<Grid>("TexOverlayInner");
            sizeRowStyle = (Style)root.FindResource("SizeRow");
            // The overlay closes when clicked anywhere but here, so picking a size needs every
            // click on the panel itself to be its own.
            sizePanel.MouseLeftButtonDown += (s, e) => { e.Handled = true; };
            sizePanel.MouseRightButtonDown += (s, e) => { e.Handled = true; };
            FillSizes();

            hitboxBtn = F<ToggleButton>("HitboxBtn");
            hitboxKey = F<Border>("HitboxKey");
            hitboxTip = F<Border>("HitboxTip");
            hitboxKeyList = F<StackPanel>("HitboxKeyList");
            hitboxKeyTitle = F<TextBlock>("HitboxKeyTitle");
            hitboxNote = F<TextBlock>("HitboxNote");
            hitboxTipText = F<TextBlock>("HitboxTipText");
            // Hidden until UpdateHitboxes turns it on. It is given the camera so its outlines
            // follow each view change.
            hitboxLayer = new HitboxLayer(camera) { Visibility = Visibility.Hidden };
            // Just above the viewport and below its controls: the button and the overlay stay hit-testable.
            viewArea.Children.Insert(viewArea.Children.IndexOf(view) + 1, hitboxLayer);
            hitboxBtn.Checked += (s, e) => UpdateHitboxes();
            hitboxBtn.Unchecked += (s, e) => UpdateHitboxes();

            // ---- the 3D scene ----
            view.Camera = camera;
            // The lights sit in their own group beside scene, so BuildScene can clear scene
            // without losing them.
            var lights = new Model3DGroup();
            lights.Children.Add(new AmbientLight(Color.FromRgb(94, 94, 94)));
            lights.Children.Add(keyLight);
            lights.Children.Add(rimLight);
            var root3d = new Model3DGroup();
            root3d.Children.Add(lights);
            root3d.Children.Add(scene);
            view.Children.Add(new ModelVisual3D { Content = root3d });

            // While the texture overlay covers the view, clicks go to it and not to the camera. A
            // double click refits the view and a single one starts an orbit.
            viewArea.MouseLeftButtonDown += (s, e) =>
            {
                if (texOverlay.Visibility == Visibility.Visible) return;
                if (e.ClickCount == 2) FitView();
                else StartDrag(e, false);
            };
            // Right-button drag pans, again only while the texture overlay is closed.
            viewArea.MouseRightButtonDown += (s, e) => { if (texOverlay.Visibility != Visibility.Visible) StartDrag(e, true); };
            viewArea.MouseMove += (s, e) => Drag(e);
            viewArea.MouseLeftButtonUp += (s, e) => EndDrag();
            // Marks the right-button release handled only when it ended a pan.
            viewArea.MouseRightButtonUp += (s, e) => { if (panning) { EndDrag(); e.Handled = true; } };
            // However capture is lost, the drag flags are cleared without calling
            // ReleaseMouseCapture.
            viewArea.LostMouseCapture += (s, e) => orbiting = panning = false;
            viewArea.MouseWheel += (s, e) =>
            {
                if (texOverlay.Visibility == Visibility.Visible) return;
                // Each 120-unit wheel notch multiplies dist by .87. From 140, one notch in gives
                // 121.8, and with radius 40 the distance stays between 3.2 and 1200.
                dist = Clamp(dist * Math.Pow(.87, e.Delta / 120.0), radius * .08, radius * 30);
                UpdateCamera();
            };
            // A size change alters the view's aspect, so the camera and the hitbox projection are
            // redone.
            viewArea.SizeChanged += (s, e) => UpdateCamera();
            // Hover is watched on the ViewArea, which sits under the toggle and the key: over them
            // the mouse isn't over the viewport, and a box highlighting under it would be confusing.
            viewArea.MouseMove += (s, e) => HoverHitbox(e);
            // After a zoom the box under the still mouse can change, so hover is tested again.
            viewArea.MouseWheel += (s, e) => HoverHitbox(e);
            viewArea.MouseLeave += (s, e) => HoverHitbox(null);

            F<Button>("ResetBtn").Click += (s, e) => FitView();
            F<Button>("TexClose").Click += (s, e) => HideTexture();
            // Handled on the window's preview pass, so Escape closes the overlay wherever focus
            // is. Otherwise Escape is left alone.
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape && texOverlay.Visibility == Visibility.Visible) { HideTexture(); e.Handled = true; } };

            refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            // Stopped first so each Start gives one tick. pending is taken and cleared before
            // Refresh runs.
            refreshTimer.Tick += (s, e) =>
            {
                refreshTimer.Stop();
                var a = pending;
                pending = null;
                if (a != null) Refresh(a);
            };

            // Raising both counters makes the running load, the material loop, the problem check
            // and any queued callbacks drop their work. Clearing the fields lets the model's data
            // go.
            Closed += (s, e) =>
            {
                // Only cleared when it is still this window, in case another has already taken its
                // place.
                if (current == this) current = null;
                refreshTimer.Stop();
                loadVersion++;
                checkVersion++;
                scene.Children.Clear();
                loaded = null;
                source = null;
            };

            // The same angles FitView resets to. dist stays at 140 until a model is fitted.
            yaw = .42; pitch = .1; dist = 140;
            UpdateCamera();
        }

        /// <summary>Dark grey checks behind the texture overlay, so see-through parts show.</summary>
        private static Brush CheckerBackground()
        {
            // A 16-pixel tile: a lighter base with two darker 8-pixel squares on the diagonal,
            // frozen so one brush serves every use.
            var g = new DrawingGroup();
            g.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(42, 43, 46)), null,
                new RectangleGeometry(new Rect(0, 0, 16, 16))));
            var geo = new GeometryGroup();
            geo.Children.Add(new RectangleGeometry(new Rect(0, 0, 8, 8)));
            geo.Children.Add(new RectangleGeometry(new Rect(8, 8, 8, 8)));
            g.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(30, 31, 33)), null, geo));
            var b = new DrawingBrush(g)
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, 16, 16),
                ViewportUnits = BrushMappingMode.Absolute,
            };
            b.Freeze();
            return b;
        }

        private void Refresh(Addon a)
        {
            var src = new PreviewSource(a);
            // The root is part of the key, so two addons whose sources give the same signature
            // still count as different.
            string sig = a.Root + "|" + src.Signature;
            Title = "3D preview  ·  " + a.Name;

            if (sig == signature)
            {
                // Nothing the preview shows has changed
                sizeStatus.Visibility = Visibility.Collapsed;
                return;
            }
            // Measured against the previous source before it is replaced. A reload keeps the view
            // only for the same addon name and the same selected model.
            bool sameAddon = source != null && source.AddonName == a.Name;

            signature = sig;
            source = src;
            // The list is rebuilt before the model loads. Its notes start as "checking…" and are
            // filled in by CheckAllModels.
            FillModelList();

            // For example, 1 gives "1 model is left out of the pack by your settings, so it isn't
            // shown.", and 0 clears the line.
            leftOutText.Text = src.LeftOutModels == 0 ? "" :
                src.LeftOutModels + (src.LeftOutModels == 1 ? " model is" : " models are") + " left out of the pack " +
                "by your settings, so " + (src.LeftOutModels == 1 ? "it isn't" : "they aren't") + " shown.";

            CheckAllModels(src);

            // The previous choice is taken when the model is still in the pack, otherwise the
            // first model. Raising loadVersion when there is none stops any load still running.
            var first = src.Models.FirstOrDefault(m => m.Key == selectedKey) ?? src.Models.FirstOrDefault();
            if (first == null)
            {
                loadVersion++;
                loaded = null;
                scene.Children.Clear();
                modelTitle.Text = "";
                modelStats.Text = "";
                viewStatus.Text = "With these settings the pack keeps no models, so there's nothing to show.";
                summaryBox.Visibility = skinPanel.Visibility = bodyPanel.Visibility = materialPanel.Visibility = Visibility.Collapsed;
                HideTexture();
            }
            else Load(first, sameAddon && first.Key == selectedKey);
        }

        private static string RoleText(ModelRole r)
        {
            switch (r)
            {
                case ModelRole.Player: return "Playermodel";
                case ModelRole.Hands: return "First-person hands";
                case ModelRole.Npc: return "NPC";
                default: return "Model";
            }
        }

        /// <summary>
        /// Each row's click handler closes over its own model, and the rows are keyed by model key
        /// for MarkSelected and CheckAllModels.
        /// </summary>
        private void FillModelList()
        {
            modelList.Children.Clear();
            modelRows.Clear();
            modelNotes.Clear();
            foreach (var m in source.Models)
            {
                var name = new TextBlock
                {
                    Text = Path.GetFileNameWithoutExtension(m.Name),
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Ui.B("Text"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                // Starts as "checking…" until CheckAllModels posts the triangle and problem count
                // for this model.
                var note = new TextBlock
                {
                    Text = RoleText(m.Role) + "  ·  checking…",
                    Style = Ui.S("Small"),
                    Margin = new Thickness(0, 1, 0, 0),
                };
                var panel = new StackPanel();
                panel.Children.Add(name);
                panel.Children.Add(note);

                var row = new Button
                {
                    Style = rowStyle,
                    Content = panel,
                    ToolTip = m.Path,
                    Margin = new Thickness(0, 0, 0, 2),
                };
                // Clicking the model already shown does nothing, unless nothing is loaded. A list
                // click never keeps the view.
                row.Click += (s, e) => { if (m.Key != selectedKey || loaded == null) Load(m, false); };
                modelRows[m.Key] = row;
                modelNotes[m.Key] = note;
                modelList.Children.Add(row);
            }
            MarkSelected();
        }

        private void MarkSelected()
        {
            // The row whose key matches selectedKey gets Tag "on", and every other row has its Tag
            // cleared.
            foreach (var kv in modelRows) kv.Value.Tag = kv.Key == selectedKey ? "on" : null;
        }

        /// <summary>Fills in how many problems each model has, one at a time, so a shrink with a
        /// hundred props doesn't wait on all of them to be read before the list is shown.</summary>
        private void CheckAllModels(PreviewSource src)
        {
            // Raised and captured together. An earlier check still running sees the mismatch at
            // its next model and stops.
            int v = checkVersion = checkVersion + 1;
            // A snapshot, so the worker walks a fixed list even if the source's collection is
            // later replaced.
            var models = src.Models.ToList();
            Task.Run(() =>
            {
                foreach (var m in models)
                {
                    if (v != checkVersion) return;
                    string text;
                    bool bad;
                    try
                    {
                        // A file that can't be read is passed as an empty array instead of null.
                        // Any exception from reading or checking marks the model "can't be read"
                        // in amber.
                        var md = StudioModel.Read(src.Read(m.Mdl) ?? new byte[0], src.Read(m.Vvd) ?? new byte[0],
                            m.Vtx != null ? (src.Read(m.Vtx) ?? new byte[0]) : new byte[0]);
                        // -1 takes the materials of every skin, so a problem that only one skin
                        // shows is still counted.
                        var mats = UsedMaterials(md, -1);
                        // The problems of every used material across all skins, plus one when the
                        // model has a VtxNote.
                        int problems = mats.Sum(i => src.CheckMaterial(md, i).Problems.Count) +
                            (m.VtxNote != null ? 1 : 0);
                        // Only each body part's first submodel is counted, at three indices per
                        // triangle. Meshes of 300 and 60 indices give 120 triangles.
                        int tris = md.BodyParts.Sum(b => b.Models.Count == 0 ? 0 :
                            b.Models[0].Meshes.Sum(x => x.Indices.Length / 3));
                        bad = problems > 0;
                        text = tris.ToString("N0", CultureInfo.CurrentCulture) + " triangles" +
                            (problems == 0 ? "" : "  ·  " + problems + (problems == 1 ? " problem" : " problems"));
                    }
                    catch (Exception) { bad = true; text = "can't be read"; }
                    // Copied into locals so the dispatcher callback does not touch the worker's
                    // loop variable.
                    string key = m.Key, role = RoleText(m.Role);
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The row may be gone after a rebuild of the list, or a newer check may
                        // own it. In either case the result is dropped.
                        if (v != checkVersion || !modelNotes.TryGetValue(key, out var note)) return;
                        note.Text = role + "  ·  " + text;
                        note.Foreground = bad ? Ui.B("Amber") : Ui.B("Text3");
                    }));
                }
            });
        }

        /// <summary>
        /// Material indices used by non-empty meshes, in ascending order, for one skin or, with -1,
        /// for all skins. With skin refs 0 and 2 and two skins, it looks up MaterialFor(0,0),
        /// (0,2), (1,0) and (1,2), with duplicates merged.
        /// </summary>
        private static List<int> UsedMaterials(StudioModel m, int skin)
        {
            var set = new SortedSet<int>();
            foreach (var bp in m.BodyParts)
                foreach (var sm in bp.Models)
                    foreach (var me in sm.Meshes)
                    {
                        // Meshes with no indices are never drawn, so their materials are not
                        // counted as used.
                        if (me.Indices.Length == 0) continue;
                        if (skin >= 0) set.Add(m.MaterialFor(skin, me.SkinRef));
                        else for (int s = 0; s < m.SkinCount; s++) set.Add(m.MaterialFor(s, me.SkinRef));
                    }
            // Indices outside the texture list, such as negative ones, are dropped.
            return set.Where(i => i >= 0 && i < m.Textures.Count).ToList();
        }

        /// <summary>
        /// Runs on the UI thread apart from the two Task.Run blocks. Each await can return after a
        /// newer Load has started, which the version checks catch.
        /// </summary>
        private async void Load(PreviewModel pm, bool keepView)
        {
            // Captured once. Every later step compares it with loadVersion before touching the
            // window.
            int v = ++loadVersion;

            // A reload of the same model keeps its view, and its old textures stand in until the
            // new ones are ready.
            var before = keepView && loaded != null && loaded.Error == null && loaded.Info.Key == pm.Key
                ? loaded : null;

            // The selection is marked at once, before reading, so the list reflects the click
            // straight away.
            selectedKey = pm.Key;
            MarkSelected();
            // The open texture overlay survives only a same-model reload, which re-shows it once
            // the new data is in.
            if (before == null) HideTexture();
            modelTitle.Text = Path.GetFileNameWithoutExtension(pm.Name);
            if (before == null) modelStats.Text = RoleText(pm.Role);

            // With no view to keep, the old model is removed and a loading message is shown. A
            // kept view leaves the old model drawn until the new one replaces it.
            if (!keepView || loaded == null)
            {
                scene.Children.Clear();
                viewStatus.Text = "Loading the model…";
            }
            if (before == null)
            {
                hitboxLayer.Boxes = null;           // rebuilt below; the old ones are another model's
                hitboxKey.Visibility = Visibility.Collapsed;
                hitboxTip.Visibility = Visibility.Collapsed;
            }

            // Captured before the await, so this load keeps reading from the source it started
            // with even if a Refresh replaces source.
            var src = source;
            // A fresh load starts on skin 0 and the first submodel of every body part. A kept view
            // carries the skin and the bodygroup choices over.
            int skinKeep = keepView ? skin : 0;
            var bodyKeep = keepView && loaded != null ? loaded.Choice : null;

            // Reading and meshing happen on a worker thread. A result that arrives after a newer
            // Load started is thrown away.
            LoadedModel l = await Task.Run(() => Read(src, pm, before));
            if (v != loadVersion) return;

            viewStatus.Text = "";

            // Old materials and bitmaps are carried over only when the material count matches, so
            // the same indices mean the same materials.
            if (before != null && l.Error == null && before.Materials.Length == l.Materials.Length)
            {
                var n = l.Materials.Length;
                l.OldMaterials = new Material[n];
                l.OldBitmaps = new BitmapSource[n];
                for (int i = 0; i < n; i++)
                {
                    // A texture it has but never got to show yet comes from its own old state.
                    l.OldMaterials[i] = before.Materials[i] ?? before.OldMaterials?[i];
                    l.OldBitmaps[i] = before.Bitmaps[i] ?? before.OldBitmaps?[i];
                }
            }
            // From here on the window shows l, and MaterialOf falls back to OldMaterials until
            // each new material is made.
            loaded = l;

            // A failed model shows its error in the view and the summary. The pickers are hidden
            // and the hitboxes are turned off.
            if (l.Error != null)
            {
                scene.Children.Clear();
                viewStatus.Text = "This model can't be shown: " + l.Error + ".";
                modelStats.Text = RoleText(pm.Role);
                skinPanel.Visibility = bodyPanel.Visibility = materialPanel.Visibility = Visibility.Collapsed;
                ShowSummary();
                UpdateHitboxes();
                return;
            }

            // A kept skin is clamped to the new model. Skin 3 on a model with 2 skins becomes 1.
            skin = Math.Min(skinKeep, l.Model.SkinCount - 1);
            // New choices default to submodel 0. Kept ones are restored only when the body part
            // count is unchanged.
            l.Choice = new int[l.Model.BodyParts.Count];
            if (bodyKeep != null && bodyKeep.Length == l.Choice.Length)
                for (int i = 0; i < l.Choice.Length; i++)
                    l.Choice[i] = Math.Min(bodyKeep[i], Math.Max(0, l.Model.BodyParts[i].Models.Count - 1));

            // The order matters: FillBodygroups reads l.Choice, BuildScene fills l.Parts, and
            // FitView needs those parts to measure the model.
            FillSkins();
            FillBodygroups();
            BuildScene();
            // Only a fresh load refits the camera. A reload keeps the user's angle and zoom.
            if (!keepView) FitView();
            FillMaterials();
            ShowSummary();
            UpdateHitboxes();
            // An overlay that stayed open is refreshed with the new load's data for the same
            // material.
            if (texOverlay.Visibility == Visibility.Visible && shownMaterial >= 0 && shownMaterial < l.Materials.Length)
                ShowTexture(shownMaterial);

            // What to read first: what's on screen now, then the model's other materials. Each one
            // is frozen and reported as it's ready.
            var order = UsedMaterials(l.Model, skin);
            // The other skins' materials come after the current skin's, each only once.
            order.AddRange(UsedMaterials(l.Model, -1).Where(i => !order.Contains(i)));
            if (order.Count > 0) sizeStatus.Visibility = Visibility.Visible;
            // Materials are made on a worker, one after another. Each one is reported to
            // MaterialReady through the dispatcher as soon as it is done.
            await Task.Run(() =>
            {
                foreach (int i in order)
                {
                    if (v != loadVersion) return;
                    MakeMaterial(src, l, i);
                    // Checked again on the UI thread, since a newer load may have started after
                    // the material was queued.
                    Dispatcher.BeginInvoke(new Action(() => { if (v == loadVersion) MaterialReady(i); }));
                }
            });
            // Reached once the loop has finished or given up. It leaves the status alone when a
            // newer load owns it.
            if (v == loadVersion) sizeStatus.Visibility = Visibility.Collapsed;
        }

        /// <summary>Reads the model's files and builds its meshes.</summary>
        private static LoadedModel Read(PreviewSource src, PreviewModel pm, LoadedModel before)
        {
            // When reading fails, the result carries only Info and Error.
            var l = new LoadedModel { Info = pm };

            // Same .vvd and .vtx as before: the meshes are kept. Its materials are checked afresh
            // though, since what's missing can have changed.
            if (before != null && before.Model != null && before.Info.Vvd == pm.Vvd && before.Info.Vtx == pm.Vtx)
            {
                // The meshes and the parsed model are reused because the paths match. Only the
                // material checks and the texture arrays are redone, in Finish.
                l.Model = before.Model;
                l.Geo = before.Geo;
                Finish(src, l);
                return l;
            }

            byte[] mdl, vvd, vtx;
            // Each missing file becomes an exception whose message ends up, trimmed of its full
            // stop, in Error. A model with no .vtx path gets the same message as one whose .vtx
            // can't be read.
            try
            {
                mdl = src.Read(pm.Mdl);
                vvd = src.Read(pm.Vvd);
                vtx = pm.Vtx == null ? null : src.Read(pm.Vtx);
                if (mdl == null) throw new InvalidDataException("its .mdl file couldn't be read");
                if (vvd == null) throw new InvalidDataException("its .vvd file isn't in the pack, so GMod can't load it either");
                if (vtx == null) throw new InvalidDataException("its .dx90.vtx file isn't in the pack, so GMod can't load it either");
                l.Model = StudioModel.Read(mdl, vvd, vtx);
            }
            catch (Exception ex) { l.Error = ex.Message.TrimEnd('.'); return l; }

            var m = l.Model;
            // Positions and normals hold three floats per vertex and UVs hold two.
            int verts = m.Positions.Length / 3;
            // idx maps a model-wide vertex number to its index inside the mesh being built. stamp
            // records which mesh set that entry, so neither array needs clearing between meshes.
            var idx = new int[verts];
            var stamp = new int[verts];
            // Raised before each mesh, so the first mesh is 1. Unwritten stamps are 0 and never
            // match a mesh.
            int tri = 0;
            l.Geo = new MeshGeometry3D[m.BodyParts.Count][][];
            for (int b = 0; b < m.BodyParts.Count; b++)
            {
                var bp = m.BodyParts[b];
                l.Geo[b] = new MeshGeometry3D[bp.Models.Count][];
                for (int s = 0; s < bp.Models.Count; s++)
                {
                    var meshes = bp.Models[s].Meshes;
                    l.Geo[b][s] = new MeshGeometry3D[meshes.Count];
                    for (int i = 0; i < meshes.Count; i++)
                    {
                        var ind = meshes[i].Indices;
                        // Fewer than three indices can't make a triangle. The entry stays null,
                        // and tri is not raised for it.
                        if (ind.Length < 3) continue;
                        tri++;
                        var pts = new Point3DCollection();
                        var nrm = new Vector3DCollection();
                        var uv = new PointCollection();
                        var tris = new Int32Collection(ind.Length);
                        int n = 0;
                        // Each triangle's winding is flipped, since the axes are swapped below.
                        for (int t = 0; t + 2 < ind.Length; t += 3)
                            for (int s2 = 0; s2 < 3; s2++)
                            {
                                // The corners are taken in the order t, t+2, t+1, so indices a, b,
                                // c come out as a, c, b.
                                int v = ind[s2 == 0 ? t : t + 3 - s2];
                                // A vertex met for the first time in this mesh gets the next local
                                // index, and its data is copied once.
                                if (stamp[v] != tri)
                                {
                                    stamp[v] = tri;
                                    idx[v] = n++;
                                    // Source is Z-up, WPF Y-up
                                    pts.Add(new Point3D(m.Positions[v * 3], m.Positions[v * 3 + 2], -m.Positions[v * 3 + 1]));
                                    nrm.Add(new Vector3D(m.Normals[v * 3], m.Normals[v * 3 + 2], -m.Normals[v * 3 + 1]));
                                    // UVs are copied unchanged, and the brushes map them directly.
                                    uv.Add(new Point(m.Uvs[v * 2], m.Uvs[v * 2 + 1]));
                                }
                                tris.Add(idx[v]);
                            }
                        var g = new MeshGeometry3D { Positions = pts, Normals = nrm, TextureCoordinates = uv, TriangleIndices = tris };
                        // Frozen here so the mesh, built on a worker, can be drawn by the UI
                        // thread.
                        g.Freeze();
                        l.Geo[b][s][i] = g;
                    }
                }
            }
            Finish(src, l);
            return l;
        }

        /// <summary>
        /// Checks every material the model has, not only the used ones. The three result arrays are
        /// made empty, for MakeMaterial to fill.
        /// </summary>
        private static void Finish(PreviewSource src, LoadedModel l)
        {
            var m = l.Model;
            l.Checks = Enumerable.Range(0, m.Textures.Count).Select(i => src.CheckMaterial(m, i)).ToArray();
            l.Materials = new Material[m.Textures.Count];
            l.Tex = new DecodedTexture[m.Textures.Count];
            l.Bitmaps = new BitmapSource[m.Textures.Count];
        }

        /// <summary>
        /// Runs on a worker thread. It writes l.Tex, l.Bitmaps and l.Materials for index i, which
        /// MaterialReady later reads on the UI thread.
        /// </summary>
        private static void MakeMaterial(PreviewSource src, LoadedModel l, int i)
        {
            MaterialCheck c = l.Checks[i];
            Material mat;
            // Missing or left out, whether the material itself or its colour texture, gets GMod's
            // checkerboard. A material with no colour texture gets plain grey.
            bool unmade = c.Where == FoundIn.Missing || c.Where == FoundIn.LeftOut ||
                (c.BaseTexture != null && (c.BaseWhere == FoundIn.Missing || c.BaseWhere == FoundIn.LeftOut));
            if (unmade) mat = Checker;
            else if (c.BaseTexture == null) mat = Plain;
            else
            {
                // The decoded texture is stored even when it has a problem, so the row and the
                // overlay can report it.
                var tex = src.Texture(c.BaseTexture);
                l.Tex[i] = tex;
                // A texture with a problem or no pixels is drawn plain grey, not checked, because
                // it is in the pack.
                if (tex.Problem != null || tex.Bgra == null) mat = Plain;
                else
                {
                    // Alpha is kept only for a translucent material whose texture has alpha. Bgr32
                    // ignores the fourth byte, so other textures draw opaque.
                    bool alpha = c.Translucent && tex.HasAlpha;
                    // Four bytes per pixel, so the stride is width × 4.
                    var bmp = BitmapSource.Create(tex.Width, tex.Height, 96, 96,
                        alpha ? PixelFormats.Bgra32 : PixelFormats.Bgr32, null, tex.Bgra, tex.Width * 4);
                    bmp.Freeze();
                    l.Bitmaps[i] = bmp;
                    // A viewport of one texture unit with tiling wraps UVs outside 0 to 1, as the
                    // game repeats textures.
                    var brush = new ImageBrush(bmp)
                    {
                        TileMode = TileMode.Tile,
                        ViewportUnits = BrushMappingMode.Absolute,
                        Viewport = new Rect(0, 0, 1, 1),
                    };
                    brush.Freeze();
                    mat = Frozen(new DiffuseMaterial(brush));
                }
            }
            // Stored last, so a non-null entry means the material and its bitmap are complete.
            l.Materials[i] = mat;
        }

        /// <summary>A material's frozen texture arrived: put it on every face that uses it.</summary>
        private void MaterialReady(int i)
        {
            // Called only after the version check. The loaded model can still lack arrays, and
            // then nothing is done.
            var l = loaded;
            if (l == null || l.Materials == null) return;
            // Only parts drawn now are updated. Materials of other skins are picked up when
            // BuildScene runs for that skin.
            foreach (var p in l.Parts)
                if (p.Material == i) SetMaterial(p.Model, i);
            // Also refreshes the summary and the open overlay, since the texture's own problem
            // counts only once it is decoded.
            UpdateMaterialRow(i);
            ShowSummary();
            if (texOverlay.Visibility == Visibility.Visible && shownMaterial == i) ShowTexture(i);
        }

        /// <summary>What's drawn for a material right now: the real one once it's loaded, else the
        /// one the model had before this reload (so a change steps to its new state without the model
        /// going hollow), else a plain stand-in while the first thing loads.</summary>
        private Material MaterialOf(int i)
        {
            var l = loaded;
            // An index outside the material list, such as -1, draws the missing-texture
            // checkerboard.
            if (i < 0 || i >= l.Materials.Length) return Checker;
            return l.Materials[i] ?? (l.OldMaterials != null ? l.OldMaterials[i] : null) ?? Waiting;
        }

        /// <summary>Puts a material on a face, on both sides where the material turns culling off.</summary>
        private void SetMaterial(GeometryModel3D gm, int i)
        {
            // Gives the finished material, else the pre-reload one, else grey.
            var mat = MaterialOf(i);
            gm.Material = mat;
            // $nocull turns off backface culling in the game, so the faces are seen from both sides.
            bool doubleSided = i >= 0 && i < loaded.Checks.Length && loaded.Checks[i].NoCull;
            // Without BackMaterial, WPF draws no back faces, which matches the game's culling.
            gm.BackMaterial = doubleSided ? mat : null;
        }

        /// <summary>
        /// Rebuilds the drawn parts from the current skin and bodygroup choices, then the stats
        /// line under the title.
        /// </summary>
        private void BuildScene()
        {
            var l = loaded;
            scene.Children.Clear();
            l.Parts.Clear();

            // See-through parts are added last, so what's behind them is already drawn.
            var translucent = new List<Part>();
            int triCount = 0;
            for (int b = 0; b < l.Geo.Length; b++)
            {
                // An out-of-range choice leaves that body part undrawn.
                int choice = l.Choice[b];
                if (choice < 0 || choice >= l.Geo[b].Length) continue;
                var sm = l.Model.BodyParts[b].Models[choice];
                for (int i = 0; i < l.Geo[b][choice].Length; i++)
                {
                    var g = l.Geo[b][choice][i];
                    if (g == null) continue;
                    // The skin table turns the mesh's skin ref into a material index for this
                    // skin.
                    int mat = l.Model.MaterialFor(skin, sm.Meshes[i].SkinRef);
                    var part = new Part { Model = new GeometryModel3D { Geometry = g }, Material = mat };
                    SetMaterial(part.Model, mat);
                    // Counts only what is drawn, so switching a bodygroup changes the total.
                    triCount += g.TriangleIndices.Count / 3;
                    // Translucent parts go after the opaque ones, so what is behind them is
                    // already there when they blend.
                    if (mat >= 0 && mat < l.Checks.Length && l.Checks[mat].Translucent) translucent.Add(part);
                    else l.Parts.Add(part);
                }
            }
            l.Parts.AddRange(translucent);
            foreach (var p in l.Parts) scene.Children.Add(p.Model);

            // For example, "Playermodel  ·  12,345 triangles  ·  3 skins  ·  1 bodygroup". Skins
            // and bodygroups appear only when there is more than one choice.
            var bits = new List<string> { RoleText(l.Info.Role), triCount.ToString("N0", CultureInfo.CurrentCulture) + " triangles" };
            if (l.Model.SkinCount > 1) bits.Add(l.Model.SkinCount + " skins");
            // Only body parts with two or more submodels count as bodygroups.
            int groups = l.Model.BodyParts.Count(p => p.Models.Count > 1);
            if (groups > 0) bits.Add(groups + (groups == 1 ? " bodygroup" : " bodygroups"));
            modelStats.Text = string.Join("  ·  ", bits);
        }

        /// <summary>
        /// Builds one button per skin, and none for a model with a single skin.
        /// </summary>
        private void FillSkins()
        {
            var l = loaded;
            skinPicker.Children.Clear();
            // Hidden with fewer than two skins. The loop condition repeats the check, so no
            // buttons are made then.
            skinPanel.Visibility = l.Model.SkinCount > 1 ? Visibility.Visible : Visibility.Collapsed;
            for (int i = 0; i < l.Model.SkinCount && l.Model.SkinCount > 1; i++)
            {
                // Copied so each button's handler keeps its own skin number.
                int v = i;
                var rb = new RadioButton
                {
                    Style = Ui.S("Segment"),
                    GroupName = "skin",
                    Content = v.ToString(CultureInfo.InvariantCulture),
                    IsChecked = v == skin,
                    ToolTip = "Skin " + v + " (the number the lua uses)",
                };
                rb.Checked += (s, e) =>
                {
                    // Rechecking the current skin does nothing.
                    if (skin == v) return;
                    skin = v;
                    // The overlay is closed because its material may not be in the new skin. The
                    // scene, material rows and summary are then rebuilt in that order.
                    HideTexture();
                    BuildScene();
                    FillMaterials();
                    ShowSummary();
                };
                skinPicker.Children.Add(rb);
            }
        }

        /// <summary>A submodel's name, short enough for a button; an empty or "blank" one is
        /// shown as none.</summary>
        private static string SubName(string name, int index)
        {
            // Directory and extension are dropped. An empty name or "blank" reads as "None", or
            // "None (2)" at index 2.
            string f = Path.GetFileNameWithoutExtension((name ?? "").Trim());
            if (f.Length == 0 || f.Equals("blank", StringComparison.OrdinalIgnoreCase)) return index == 0 ? "None" : "None (" + index + ")";
            // Names over 18 characters keep 17 and end in an ellipsis, so the result is at most 18
            // long.
            return f.Length <= 18 ? f : f.Substring(0, 17) + "…";
        }

        /// <summary>
        /// Builds a heading and a row of exclusive buttons for each body part that has a choice.
        /// </summary>
        private void FillBodygroups()
        {
            var l = loaded;
            bodyList.Children.Clear();
            bool any = false;
            for (int b = 0; b < l.Model.BodyParts.Count; b++)
            {
                var bp = l.Model.BodyParts[b];
                // A body part with one submodel has nothing to pick and is skipped.
                if (bp.Models.Count < 2) continue;
                any = true;

                // The first heading has no top margin, and later ones are spaced 10 from the row
                // above.
                bodyList.Children.Add(new TextBlock
                {
                    Text = bp.Name,
                    FontSize = 13,
                    Foreground = Ui.B("Text2"),
                    Margin = new Thickness(2, bodyList.Children.Count == 0 ? 0 : 10, 0, 6),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });

                var row = new WrapPanel();
                for (int i = 0; i < bp.Models.Count; i++)
                {
                    int bi = b, mi = i;
                    // A submodel whose meshes are all empty draws nothing and is labelled "None"
                    // whatever its name.
                    bool none = bp.Models[i].Meshes.All(x => x.Indices.Length == 0);
                    // Each body part has its own group name, so choices in different parts don't
                    // clear each other.
                    var rb = new RadioButton
                    {
                        Style = Ui.S("Segment"),
                        GroupName = "bg" + b,
                        IsChecked = l.Choice[b] == i,
                        Content = none ? "None" : SubName(bp.Models[i].Name, i),
                        ToolTip = (bp.Models[i].Name ?? "") + "  (bodygroup value " + i + ")",
                    };
                    rb.Checked += (s, e) =>
                    {
                        // Ignored once another model is loaded, or when the choice is unchanged.
                        // Otherwise the scene is rebuilt with the new submodel.
                        if (loaded != l || l.Choice[bi] == mi) return;
                        l.Choice[bi] = mi;
                        BuildScene();
                    };
                    row.Children.Add(rb);
                }
                bodyList.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(9),
                    Background = Ui.B("Inner"),
                    BorderBrush = Ui.B("Line"),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(2),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Child = row,
                });
            }
            bodyPanel.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        }

        private static string Short(string path)
        {
            // The part after the last "/", or the whole string when there is no slash.
            int i = (path ?? "").LastIndexOf('/');
            return i < 0 ? path : path.Substring(i + 1);
        }

        private void FillMaterials()
        {
            var l = loaded;
            materialList.Children.Clear();
            materialRows.Clear();
            // Only the current skin's materials are listed. A skin change calls this again.
            var used = UsedMaterials(l.Model, skin);
            materialPanel.Visibility = used.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            foreach (int i in used)
            {
                var c = l.Checks[i];

                var thumb = new Border
                {
                    Width = 44, Height = 44, CornerRadius = new CornerRadius(6),
                    Background = Ui.B("Inner"), BorderBrush = Ui.B("Line"),
                    BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Top, ClipToBounds = true,
                };

                var name = new TextBlock
                {
                    Text = Short(c.Material),
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Ui.B("Text"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                var info = new TextBlock
                {
                    Style = Ui.S("Small"),
                    Margin = new Thickness(0, 1, 0, 0),
                    TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.None,
                };
                var problems = new StackPanel();
                var text = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
                text.Children.Add(name);
                text.Children.Add(info);
                text.Children.Add(problems);

                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.Children.Add(thumb);
                Grid.SetColumn(text, 1);
                grid.Children.Add(text);

                // Plain Button row so a click can show the texture in the big panel.
                var row = new Button
                {
                    Style = rowStyle,
                    Content = grid,
                    Margin = new Thickness(0, 0, 0, 2),
                    ToolTip = "materials/" + c.Material + ".vmt" + (c.BaseTexture != null ? "\n" + c.BaseTexture : ""),
                };
                // A click opens the overlay for this material, which then gets its row
                // highlighted.
                row.Click += (s, e) => ShowTexture(i);
                materialRows[i] = new MaterialRow { Row = row, Thumb = thumb, Info = info, Problems = problems };
                materialList.Children.Add(row);
                // Filled straight away with whatever is ready. MaterialReady fills it again when
                // the texture arrives.
                UpdateMaterialRow(i);
            }
        }

        /// <summary>
        /// One wrapped line of problem or note text in the given brush.
        /// </summary>
        private static TextBlock Line(string text, string brush)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 12.5,
                Foreground = Ui.B(brush),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
                LineHeight = 17,
            };
        }

        /// <summary>Fills in one material row's thumbnail and description, for when its texture arrives.</summary>
        private void UpdateMaterialRow(int i)
        {
            var l = loaded;
            // Returns when no row exists, for example for a material of a skin that isn't shown.
            if (l == null || !materialRows.TryGetValue(i, out var row)) return;
            var c = l.Checks[i];
            var t = l.Tex[i];
            // During a reload, the previous load's picture stands in until the new bitmap exists.
            var bmp = l.Bitmaps[i] ?? l.OldBitmaps?[i];
            // The same missing-or-left-out test MakeMaterial uses to choose the checkerboard.
            bool unmade = c.Where == FoundIn.Missing || c.Where == FoundIn.LeftOut ||
                (c.BaseTexture != null && (c.BaseWhere == FoundIn.Missing || c.BaseWhere == FoundIn.LeftOut));

            // The thumbnail shows the bitmap when there is one, the magenta checks for a missing
            // texture, and otherwise nothing.
            if (bmp != null)
            {
                var img = new Image { Source = bmp, Stretch = Stretch.UniformToFill };
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                row.Thumb.Child = img;
            }
            else if (unmade) row.Thumb.Child = new Border { Background = MissingTile() };
            else row.Thumb.Child = null;

            string s;
            // The first matching case wins: missing material, no colour texture, missing colour
            // texture, still loading, unreadable texture, then the texture's size.
            if (c.Where == FoundIn.LeftOut || c.Where == FoundIn.Missing) s = "Missing material";
            else if (c.BaseTexture == null) s = (c.Shader ?? "material") + ", no colour texture";
            else if (c.BaseWhere == FoundIn.LeftOut || c.BaseWhere == FoundIn.Missing) s = "Missing colour texture";
            else if (l.Materials[i] == null) s = "Loading the texture…";
            else if (t != null && t.Problem != null) s = t.Limited
                ? "Its texture can't be shown here (" + t.Problem + "), but GMod can show it"
                : "The texture can't be read";
            else if (t != null)
            {
                // For example "512×512" and a format, then "  ·  was 2048×2048" when the size
                // changed. The old format is added only when it changed.
                s = t.OutWidth + "×" + t.OutHeight + " " + VtfInfo.FormatName(t.OutFormat);
                if (t.OutWidth != t.OrigWidth || t.OutHeight != t.OrigHeight || t.OutFormat != t.OrigFormat)
                    s += "  ·  was " + t.OrigWidth + "×" + t.OrigHeight + (t.OutFormat != t.OrigFormat ? " " + VtfInfo.FormatName(t.OrigFormat) : "");
                // The colour texture comes from the game, not the pack.
                if (c.BaseWhere == FoundIn.Game) s += "  ·  from GMod";
            }
            else s = "";
            // Appended after any other text, with a separator only when there is text before it.
            if (c.Where == FoundIn.Game) s += (s.Length > 0 ? "  ·  " : "") + "material from GMod";
            row.Info.Text = s;

            // What's wrong with it, each on its own wrapped line
            row.Problems.Children.Clear();
            // Problems are in amber and notes in dim text. A damaged, not Limited, texture adds
            // one more amber line.
            foreach (var p in c.Problems) row.Problems.Children.Add(Line(p, "Amber"));
            if (t != null && t.Problem != null && !t.Limited)
                row.Problems.Children.Add(Line("The texture file is damaged (" + t.Problem + "). The original has the same file.", "Amber"));
            foreach (var n in c.Notes) row.Problems.Children.Add(Line(n, "Text3"));

            // Keeps the highlight on the row whose texture is open in the overlay.
            row.Row.Tag = shownMaterial == i && texOverlay.Visibility == Visibility.Visible ? "on" : null;
        }

        private static Brush MissingTile()
        {
            // Built once and kept for every later call, and for every window.
            if (missingTile != null) return missingTile;
            var g = new DrawingGroup();
            // A 22-pixel tile: black with two 11-pixel magenta squares on the diagonal.
            g.Children.Add(new GeometryDrawing(Brushes.Black, null, new RectangleGeometry(new Rect(0, 0, 22, 22))));
            var geo = new GeometryGroup();
            geo.Children.Add(new RectangleGeometry(new Rect(0, 0, 11, 11)));
            geo.Children.Add(new RectangleGeometry(new Rect(11, 11, 11, 11)));
            g.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(255, 0, 255)), null, geo));
            var b = new DrawingBrush(g)
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, 22, 22),
                ViewportUnits = BrushMappingMode.Absolute,
            };
            b.Freeze();
            return missingTile = b;
        }

        /// <summary>The strip at the top of the view: what's there, what's complete, what's missing.</summary>
        private void ShowSummary()
        {
            var l = loaded;
            // Nothing loaded hides the strip.
            if (l == null) { summaryBox.Visibility = Visibility.Collapsed; return; }
            summaryBox.Visibility = Visibility.Visible;

            string title, desc;
            bool ok;
            // The error gets its first letter raised and its full stop restored for the sentence.
            if (l.Error != null) { ok = false; title = "This model can't be shown"; desc = char.ToUpper(l.Error[0]) + l.Error.Substring(1) + "."; }
            else
            {
                // Problems are counted over every skin, not only the one shown.
                var mats = UsedMaterials(l.Model, -1);
                // Each used material's problems, plus one for a texture that is damaged rather
                // than just unshowable here.
                int problems = mats.Sum(i => l.Checks[i].Problems.Count + (l.Tex[i] != null && l.Tex[i].Problem != null && !l.Tex[i].Limited ? 1 : 0));
                // The share of problems caused by files the settings leave out.
                int mine = mats.Sum(i => l.Checks[i].CausedByPack);
                // A VtxNote counts as one problem, and as one caused by the pack.
                if (l.Info.VtxNote != null) { problems++; mine++; }
                ok = problems == 0;
                if (ok)
                {
                    title = "✓  Everything's there";
                    // The wording follows the count: one material, both, or "All 5".
                    var mnames = mats.Count == 1 ? "The material and its textures are" : mats.Count == 2 ? "Both materials and their textures are" : "All " + mats.Count + " materials and their textures are";
                    desc = mnames + " in the pack or in GMod" + (l.Model.SkinCount > 1 ? ", in every skin." : ".");
                }
                else
                {
                    title = problems + (problems == 1 ? " problem" : " problems");
                    // For 3 problems with 1 from the pack, the text is "1 from files your settings
                    // leave out, and 2 the original addon has too."
                    int others = problems - mine;
                    if (mine == 0) desc = problems == 1
                        ? "It doesn't come from the pack: the original addon has it too."
                        : "None of them come from the pack: the original addon has them too.";
                    else if (others == 0) desc = (problems == 1 ? "It comes" : "They all come") + " from files your settings leave out of the pack.";
                    else desc = mine + " from files your settings leave out, and " + others + " the original addon has too.";
                    if (l.Info.VtxNote != null) desc += " " + l.Info.VtxNote + ".";
                }
            }

            summaryTitle.Text = title;
            summaryTitle.Foreground = ok ? Ui.B("Green") : Ui.B("Amber");
            summaryText.Text = desc;
            // Problems get a dark amber tint and a border drawn from fixed colours.
            summaryBox.Background = ok ? Ui.B("GreenTint") : new SolidColorBrush(Color.FromRgb(42, 35, 21));
            summaryBox.BorderBrush = ok ? Ui.B("GreenLine") : new SolidColorBrush(Color.FromRgb(90, 71, 30));
        }

        private void ShowTexture(int i)
        {
            var l = loaded;
            if (l == null) return;
            var c = l.Checks[i];

            // The texture as it is in the pack.
            var dt = l.Tex[i];

            // While a model reloads, the texture it had before stands in for the new one.
            var bmp = l.Bitmaps[i];
            var old = l.OldBitmaps != null ? l.OldBitmaps[i] : null;
            // Set before anything else, so MaterialReady and a reload know which material to show
            // again.
            shownMaterial = i;

            // The tip is a leftover when this opens from inside the 3d view
            hitboxLayer.Hovered = null;
            hitboxTip.Visibility = Visibility.Collapsed;
            texTitle.Text = Short(c.Material);
            // During a reload whose new material isn't made yet, the previous picture is shown
            // with a loading note.
            if (bmp == null && old != null && l.Materials[i] == null)
            {
                // What's there while it loads is the last result's own file.
                texImage.Source = old;
                texImage.Visibility = Visibility.Visible;
                texInfo.Text = c.BaseTexture + "  ·  loading it at the new size…";
            }
            else if (bmp != null && dt != null)
            {
                texImage.Source = bmp;
                texImage.Visibility = Visibility.Visible;
                // A big texture is shown at most 1024 across; a small one is grown by whole
                // multiples up to about 512, with sharp pixels so it reads as itself.
                double ow = dt.OrigWidth, oh = dt.OrigHeight;
                // When the original size is unknown, the bitmap's own size is used instead.
                if (ow <= 0 || oh <= 0) { ow = bmp.PixelWidth; oh = bmp.PixelHeight; }
                // For a 2048×1024 original, shrink is .5 and g is 1, so it shows at most 1024×512,
                // smoothed. For 64×32, g is 8, so it shows 512×256 with sharp pixels.
                double shrink = Math.Min(1.0, 1024.0 / Math.Max(ow, oh));
                ow *= shrink; oh *= shrink;
                double g = Math.Max(1, Math.Floor(512.0 / Math.Max(ow, oh)));
                texImage.MaxWidth = ow * g;
                texImage.MaxHeight = oh * g;
                // Nearest-neighbour is used only when the picture is blown up by a whole multiple.
                RenderOptions.SetBitmapScalingMode(texImage, g > 1 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
                string s = dt.OutWidth + "×" + dt.OutHeight + " " + VtfInfo.FormatName(dt.OutFormat);
                if (dt.OutWidth != dt.OrigWidth || dt.OutHeight != dt.OrigHeight || dt.OutFormat != dt.OrigFormat)
                    s += " (was " + dt.OrigWidth + "×" + dt.OrigHeight + " " + VtfInfo.FormatName(dt.OrigFormat) + ")";
                // Added when the decoded picture is a different size from the file in the pack.
                if (dt.Width != dt.OutWidth) s += "  ·  shown at " + dt.Width + "×" + dt.Height;
                texInfo.Text = c.BaseTexture + "  ·  in the pack: " + s;
            }
            else
            {
                texImage.Source = null;
                texImage.Visibility = Visibility.Collapsed;
                // The first problem is shown, else a loading note, else the note that there is no
                // colour texture.
                texInfo.Text = c.Problems.Count > 0 ? c.Problems[0] : l.Materials[i] == null ? "The texture is still loading." : "This material has no colour texture to show.";
            }

            texOverlay.Visibility = Visibility.Visible;
            // Only the shown material's row is highlighted.
            foreach (var kv in materialRows) kv.Value.Row.Tag = kv.Key == i ? "on" : null;
        }

        private void HideTexture()
        {
            texOverlay.Visibility = Visibility.Collapsed;
            // The picture is dropped and the index reset, so MaterialReady no longer re-shows it.
            texImage.Source = null;
            shownMaterial = -1;
            foreach (var kv in materialRows) kv.Value.Row.Tag = null;
        }

        // ---- 3D view ----

        private static double Clamp(double v, double lo, double hi) { return v < lo ? lo : v > hi ? hi : v; }

        /// <summary>Frames the whole model, across and up, so a wide one (a road, say) and a tall
        /// one (a lamp post) both fit.</summary>
        private void FitView()
        {
            var l = loaded;
            // Nothing to frame when no part is drawn. The camera is left where it is.
            if (l == null || l.Parts.Count == 0) return;
            var b = Rect3D.Empty;
            // Only drawn parts count, so the fit follows the chosen bodygroups.
            foreach (var p in l.Parts) b.Union(p.Model.Geometry.Bounds);
            if (b.IsEmpty) return;
            target = new Point3D(b.X + b.SizeX / 2, b.Y + b.SizeY / 2, b.Z + b.SizeZ / 2);
            // Half the box's diagonal, which is the radius of a sphere holding the model, and
            // never below 1.
            radius = Math.Max(1, .5 * Math.Sqrt(b.SizeX * b.SizeX + b.SizeY * b.SizeY + b.SizeZ * b.SizeZ));
            // The narrower half-angle governs. A view wider than tall is limited by its height.
            double half = Math.Min(HalfFov(true), HalfFov(false));
            // At this distance the sphere just fits the half-angle, plus 2%. A radius of 50 with a
            // 10.7° half-angle gives about 50 / .186 × 1.02 ≈ 274.
            dist = radius / Math.Sin(half) * 1.02;
            yaw = .42; pitch = .1;
            UpdateCamera();
        }

        private double HalfFov(bool across)
        {
            // Half the horizontal angle in radians: 35° gives .305.
            double v = camera.FieldOfView * Math.PI / 360.0;
            if (across) return v;
            double w = Math.Max(1, viewArea.ActualWidth), h = Math.Max(1, viewArea.ActualHeight);
            // The vertical half-angle for the view's shape. 1000×600 turns 17.5° into about 10.7°.
            return Math.Atan(Math.Tan(v) * h / w);
        }

        private void UpdateCamera()
        {
            // The unit vector from the target to the camera. Yaw turns it about the vertical axis
            // and pitch raises it, so yaw 0 and pitch 0 put the camera on +Z.
            var dir = new Vector3D(Math.Sin(yaw) * Math.Cos(pitch), Math.Sin(pitch), Math.Cos(yaw) * Math.Cos(pitch));
            camera.Position = target + dir * dist;
            // The camera looks straight back at the target.
            camera.LookDirection = -dir * dist;
            camera.UpDirection = new Vector3D(0, 1, 0);
            // The near plane sits at 1% of the distance, and no closer than .05. The far plane
            // reaches four radii past the target, so the whole model stays between them.
            camera.NearPlaneDistance = Math.Max(.05, dist * .01);
            camera.FarPlaneDistance = dist + radius * 4;
            // The screen's right-hand direction. It falls back to +X when the view points straight
            // up or down.
            var right = Vector3D.CrossProduct(-dir, new Vector3D(0, 1, 0));
            if (right.Length < 1e-6) right = new Vector3D(1, 0, 0);
            right.Normalize();
            // The key light comes from the camera, a little to its right and from above. The rim
            // light shines from behind the model, toward the viewer.
            keyLight.Direction = -dir + right * .35 + new Vector3D(0, -.5, 0);
            rimLight.Direction = dir * .8 - right * .3 + new Vector3D(0, -.4, 0);
            hitboxLayer?.InvalidateVisual();        // their outlines are projected at the camera
        }

        // ---- hitboxes ----

        private void UpdateHitboxes()
        {
            var l = loaded;
            // Shown only with the toggle on and a model that read without error. Any change here
            // clears the hover and its tip.
            bool on = hitboxBtn.IsChecked == true && l != null && l.Error == null && l.Model != null;
            hitboxLayer.Hovered = null;
            hitboxTip.Visibility = Visibility.Collapsed;
            hitboxLayer.Visibility = hitboxKey.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            // Turning off drops the boxes, so the layer has nothing left to draw.
            if (!on) { hitboxLayer.Boxes = null; return; }
            var m = l.Model;

            // Same Z-up to Y-up conversion as the mesh.
            var boxes = new List<HitboxLayer.Box>();
            foreach (var hb in m.Hitboxes)
            {
                // Eight corners of three floats each, turned to Y-up.
                var c = new Point3D[8];
                // The centre is the average of the eight corners.
                double cx = 0, cy = 0, cz = 0;
                for (int i = 0; i < 8; i++)
                {
                    c[i] = new Point3D(hb.Corners[i * 3], hb.Corners[i * 3 + 2], -hb.Corners[i * 3 + 1]);
                    cx += c[i].X; cy += c[i].Y; cz += c[i].Z;
                }
                boxes.Add(new HitboxLayer.Box
                {
                    Corners = c,
                    Center = new Point3D(cx / 8, cy / 8, cz / 8),
                    Group = hb.Group,
                    Bone = hb.Bone ?? "",
                    Name = hb.Name ?? "",
                });
            }
            hitboxLayer.Boxes = boxes;

            hitboxKeyTitle.Text = boxes.Count == 0 ? "No hitboxes" :
                boxes.Count == 1 ? "1 hitbox" : boxes.Count + " hitboxes";
            // The legend has one row per key group, with a colour dot, the group's name and how
            // many boxes it has.
            hitboxKeyList.Children.Clear();
            // The generic group gets sort key 99, so it is listed last.
            foreach (var g in boxes.GroupBy(b => HitboxLayer.KeyGroup(b.Group)).OrderBy(g => g.Key == HitGroup.G_Generic ? 99 : g.Key))
            {
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                // The dot takes its colour from the first box in the group.
                var dot = new Border
                {
                    Width = 10, Height = 10, CornerRadius = new CornerRadius(2.5),
                    Background = new SolidColorBrush(HitboxLayer.GroupColor(g.First().Group)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0),
                };
                var count = new TextBlock
                {
                    Text = g.Count().ToString(CultureInfo.InvariantCulture),
                    FontSize = 12,
                    Foreground = Ui.B("Text3"),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                DockPanel.SetDock(dot, Dock.Left);
                DockPanel.SetDock(count, Dock.Right);
                row.Children.Add(dot);
                row.Children.Add(count);
                row.Children.Add(new TextBlock
                {
                    Text = HitboxLayer.KeyName(g.Key),
                    FontSize = 12.5,
                    Foreground = Ui.B("Text"),
                    VerticalAlignment = VerticalAlignment.Center,
                });
                hitboxKeyList.Children.Add(row);
            }
            hitboxKeyList.Visibility = boxes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // What the boxes mean in game.
            bool warn = true;
            string note;
            // The first case that applies gives the note: unreadable hitboxes, hands, no boxes, a
            // player or NPC without a head box, then a hint to hover. Only the hint and the hands
            // note are not amber.
            if (m.HitboxError != null) note = "The hitboxes couldn't be read: " + m.HitboxError + ".";
            else if (l.Info.Role == ModelRole.Hands) { note = "Hands are only seen in first person, so " + (boxes.Count == 0 ? "they don't need hitboxes." : "their hitboxes aren't used in game."); warn = false; }
            else if (boxes.Count == 0) note = "Shots may go straight through this model in game.";
            else if ((l.Info.Role == ModelRole.Player || l.Info.Role == ModelRole.Npc) && !boxes.Any(b => b.Group == HitGroup.G_Head))
                note = "No hitbox counts as the head, so headshots won't do extra damage.";
            else { note = "Point at a box to see which bone it's on."; warn = false; }
            hitboxNote.Text = note;
            hitboxNote.Foreground = Ui.B(warn ? "Amber" : "Text3");
            // The gap above the note appears only when the legend list is shown.
            hitboxNote.Margin = new Thickness(0, boxes.Count > 0 ? 6 : 0, 0, 0);
        }

        /// <summary>Shows which box the mouse is over, in a tip beside it. Null hides the tip (the
        /// mouse is off the viewport).</summary>
        private void HoverHitbox(MouseEventArgs e)
        {
            // Hover is tested only when the event came from the view area itself, not from a child
            // of it, and no drag is on. Otherwise the tip is hidden.
            if (e != null && !orbiting && !panning && e.OriginalSource == viewArea)
                HoverHitboxAt(e.GetPosition(viewArea));
            else
                HoverHitboxAt(null);
        }

        private void HoverHitboxAt(Point? at)
        {
            HitboxLayer.Box b = null;
            // The default point is never tested, because a null position leaves the box null.
            var p = at ?? new Point();
            // Not while the textures are showing: that overlay is over the very same spot.
            if (at != null && hitboxLayer.Visibility == Visibility.Visible && texOverlay.Visibility != Visibility.Visible)
                b = hitboxLayer.HitTest(p);
            // The layer highlights the hovered box, or none when this is null.
            hitboxLayer.Hovered = b;
            if (b == null) { hitboxTip.Visibility = Visibility.Collapsed; return; }

            // Exact bone, where the model gave one: a name that's just the bone over again is said once.
            hitboxTipText.Text = HitboxLayer.GroupName(b.Group) + "  ·  " +
                (b.Name.Length > 0 && b.Name != b.Bone ? b.Name + " on " : "") + b.Bone;

            hitboxTip.Visibility = Visibility.Visible;
            hitboxTip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var pad = hitboxTip.Margin;                                   // the measured size includes the margin
            double w = hitboxTip.DesiredSize.Width - pad.Left - pad.Right, h = hitboxTip.DesiredSize.Height - pad.Top - pad.Bottom;
            // The tip goes 14 right of and 18 below the pointer. It flips to the other side when
            // it would pass within 6 of an edge.
            double x = p.X + 14, y = p.Y + 18;
            // With the pointer at X 900, a width of 200 and a view 1000 wide, 914 + 200 passes
            // 994, so the tip starts at 690.
            if (x + w > viewArea.ActualWidth - 6) x = p.X - w - 10;
            if (y + h > viewArea.ActualHeight - 6) y = p.Y - h - 10;
            // It is never placed closer than 4 to the top or left edge.
            hitboxTip.Margin = new Thickness(Math.Max(4, x), Math.Max(4, y), 0, 0);
        }

        private void StartDrag(MouseButtonEventArgs e, bool pan)
        {
            // There is nothing to drag when no model part is drawn. A click then starts no drag.
            if (loaded == null || loaded.Parts.Count == 0) return;
            lastMouse = e.GetPosition(viewArea);
            orbiting = !pan;
            panning = pan;
            // Capturing the mouse keeps the moves coming when the pointer leaves the view during a
            // drag.
            viewArea.CaptureMouse();
            e.Handled = true;
        }

        private void Drag(MouseEventArgs e)
        {
            if (!orbiting && !panning) return;
            var p = e.GetPosition(viewArea);
            double dx = p.X - lastMouse.X, dy = p.Y - lastMouse.Y;
            lastMouse = p;
            if (orbiting)
            {
                // Each pixel turns the view by .01 radian, so 100 pixels is about 57°.
                yaw -= dx * .01;
                // Pitch stops at ±1.45 radians, about 83°, so the view never points straight up or
                // down.
                pitch = Clamp(pitch + dy * .01, -1.45, 1.45);
            }
            else
            {
                var dir = new Vector3D(Math.Sin(yaw) * Math.Cos(pitch), Math.Sin(pitch), Math.Cos(yaw) * Math.Cos(pitch));
                var right = Vector3D.CrossProduct(-dir, new Vector3D(0, 1, 0)); right.Normalize();
                var up = Vector3D.CrossProduct(right, -dir); up.Normalize();
                // World units per pixel at the target's distance. With dist 100, a 10.7°
                // half-angle and a 600-pixel view, that is about 37.8 / 600 ≈ .063.
                double span = 2.0 * dist * Math.Tan(HalfFov(false)) / Math.Max(1, viewArea.ActualHeight);
                // The target moves against the drag, so the model follows the mouse across the
                // screen.
                target = target - right * (dx * span) + up * (dy * span);
            }
            UpdateCamera();
        }

        private void EndDrag()
        {
            if (!orbiting && !panning) return;
            // Both flags are cleared before capture is released. LostMouseCapture would clear them
            // anyway.
            orbiting = panning = false;
            viewArea.ReleaseMouseCapture();
        }

        /// <summary>One row in the material list, kept so it can be filled in as its texture arrives.</summary>
        private sealed class MaterialRow
        {
            public Button Row;
            public Border Thumb;
            public TextBlock Info;
            public StackPanel Problems;
        }
    }
}
