/*
 * Shows one cluster of a modeling history in an OpenGL control and lets the user move the camera
 * and paint highlights on it. SetCluster loads the cluster's viewables and its list of candidate
 * cameras. The selection and smoothing properties pick one camera from that list, and SmoothView
 * eases the user camera toward it on a timer. RenderData draws each viewable into its own
 * horizontal slice, then reads back the depth buffer and the colour image. The line brush uses
 * that depth for a visibility test, and SaveSnapshot writes both buffers to files. Keys, mouse,
 * context menu and toolstrip all drive shared properties whose change events reload the cluster,
 * redraw, or ease the camera again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows.Forms;

using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using OpenTK.Input;
using OpenTK.Platform;

using Common.Libs.MiscFunctions;
using Common.Libs.VMath;

using Color = System.Drawing.Color;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;
using Timer = Common.Libs.ParallelFunctions.Timer;

namespace ModelingViewer
{
    /// <summary>
    /// Builds on ViewerControl, which supplies Camera, lastMouseLocation, the modifier and cursor
    /// flags and the projection helpers used here. The constructor wires every property event, so
    /// all later behaviour flows through those handlers.
    /// </summary>
    public class ModelViewerControl : ViewerControl
    {
        /// <summary>
        /// Amount added to the easing parameter on each 5 ms timer tick. At 0.03 it takes about 34
        /// ticks (roughly 170 ms) for the parameter to reach 1, where it is clamped and the timer
        /// stops.
        /// </summary>
        public float EaseSpeed = 0.03f;
        /// <summary>
        /// When greater than zero, every SmoothView call replaces the requested distance with this
        /// value and the target with the zero vector. The F key sets it, and zero or a negative
        /// value turns it off.
        /// </summary>
        public float FixedCameraDist = 0f;

        protected ModelingHistory hist;
        protected Clustering layer;
        protected Cluster cluster;
        /// <summary>
        /// Holds one entry per viewport, and SetCluster replaces the whole array. RenderData copies
        /// the reference to a local first, so one frame works on a single array even if a reload
        /// swaps it.
        /// </summary>
        protected IndexedViewableAlpha[] viewables;

        /// <summary>
        /// The camera list for the current cluster, with ViewUser appended last. GetViewIndex picks
        /// the entry to show, and RenderClusterText reads its Name.
        /// </summary>
        protected CameraProperties[] cameras;

        /// <summary>
        /// Number of horizontal slices the control is split into. RenderData resets it to the
        /// viewable count on each frame where they differ, and OnResize sets it to 1 when separate
        /// viewports are off.
        /// </summary>
        protected int viewports = 1;
        /// <summary>
        /// Text shown as "Time:", built by SetCluster from the cluster's start and length.
        /// </summary>
        protected string timestamp;

        protected GLText gltext;

        // Toolstrip buttons
        protected ToolStripButton tsbOrbitDolly;
        protected ToolStripButton tsbOrbit;
        protected ToolStripButton tsbPan;
        protected ToolStripButton tsbTruck;
        protected ToolStripButton tsbHighlightLine;
        protected ToolStripButton tsbHighlightSphere;
        protected ToolStripButton tsbHighlightClear;
        protected ToolStripButton tsbNumberVerts;
        protected ToolStripButton tsbOrtho;
        protected ToolStripButton tsbAlignUp;
        protected ToolStripDropDownButton tsbView;
        protected ToolStripDropDown tsddView;

        protected ToolStripButton tsbViewArtist;
        protected ToolStripButton tsbViewBest;
        protected ToolStripButton tsbViewUser;
        protected ToolStripButton tsbViewSmoothNone;
        protected ToolStripButton tsbViewSmoothGaussian;
        protected ToolStripButton tsbViewSmoothBilateral;
        protected ToolStripButton tsbViewSmoothBinary;
        protected ToolStripButton tsbViewSigmaT;
        protected ToolStripButton tsbViewSigmaX;
        protected ToolStripButton tsbViewBinEpsilon;
        protected ToolStripButton tsbViewBinFromt0;
        protected ToolStripButton tsbViewBinWTar;
        protected ToolStripButton tsbViewBinWRot;
        protected ToolStripButton tsbViewBinWDis;

        // State
        protected Property<ViewerMouseStates> ToolSelection = new Property<ViewerMouseStates>("Tool Selection", ViewerMouseStates.OrbitOnlyCamera);
        protected Property<MouseStatus> MouseState = new Property<MouseStatus>("Mouse State", default(MouseStatus));
        protected MouseStatus LastMouseState = new MouseStatus();

        /// <summary>
        /// Re-entrancy guard for UpdateToolStrip. Setting a button's Checked state can raise events
        /// that lead back into UpdateToolStrip.
        /// </summary>
        protected bool ignorestatechange = false;

        // Context Menu
        protected ContextMenu contextmenu;

        // View Properties
        protected PropertyBag ViewerProperties = new PropertyBag();
        public PropertyBool RenderOptBoundingBox = new PropertyBool("Render Bounding Box", true);
        public PropertyBool RenderOptOrigin = new PropertyBool("Render Origin", false);
        public PropertyBool RenderOptTargetPosition = new PropertyBool("Render Camera Target Position", false);
        public PropertyBool RenderOptGroupNumbers = new PropertyBool("Render Vert Numbers", false);
        public PropertyBool RenderOptVTags = new PropertyBool("Render VTags", false);
        public PropertyBool RenderOptTTags = new PropertyBool("Render TTags", true);
        public PropertyBool RenderOptClusterInfo = new PropertyBool("Render Cluster Information", false);
        public PropertyBool RenderOptSeparateViewports = new PropertyBool("Render Viewables in Separate Viewports", false);
        public PropertyBool RenderOptGrid = new PropertyBool("Render Grid", false);
        public PropertyBool RenderOptRotationGizmoOpt = new PropertyBool("Render Rotation Gizmo", true);
        public PropertyBool RenderOptTransparentForeground = new PropertyBool("Render Transparent Foreground", false);
        public PropertyBool RenderOptSkipReordering = new PropertyBool("Skip Reordering", false);
        public PropertyBool RenderOptUseFinalPos = new PropertyBool("Use Final Position", false);
        public PropertyBool RenderOptSelectedVerts = new PropertyBool("Render Selected Verts", false);
        public PropertyBool RenderOptShowAnnotations = new PropertyBool("Show Annotations", true);
        public PropertyBool RenderOptShowRemoved = new PropertyBool("Show Removed", false);
        public PropertyBool RenderOptShowSelected = new PropertyBool("Show Selected", false);
        public PropertyBool RenderOptWireframe = new PropertyBool("Wireframe", false);

        public PropertyBool ViewEasing = new PropertyBool("View Easing", true);
        public Property<ViewSelections> ViewSelection = new Property<ViewSelections>("Camera Selection", ViewSelections.Artist);
        public CameraProperties ViewUser = new CameraProperties();
        public PropertyBool SmoothedCamera = new PropertyBool("Smoothed Camera", false);
        public Property<CameraSmoothing> SmoothingMethod = new Property<CameraSmoothing>("Smoothing Method", CameraSmoothing.Gaussian);
        public Property<float> SigmaT = new Property<float>("Sigma T", 4.0f);
        public Property<float> SigmaX = new Property<float>("Sigma X", 4.0f);
        public Property<float> BinEpsilon = new Property<float>("Binary: Epsilon", 0.2f);
        public PropertyBool BinFromt0 = new PropertyBool("Binary: From t0", false);
        public Property<float> BinWTar = new Property<float>("Binary: Weight Target", 0.1f);
        public Property<float> BinWRot = new Property<float>("Binary: Weight Rotation", 0.01f);
        public Property<float> BinWDis = new Property<float>("Binary: Weight Distance", 0.1f);

        public PropertyConstrainedDouble BrushSize = new PropertyConstrainedDouble("Brush Size", 0.5, 0.1, 1.0);
        public PropertyConstrainedDouble BrushCollisionRatio = new PropertyConstrainedDouble("Brush Collision Ratio", 0.25, 0.01, 1.0);
        public Property<HighlightColors> BrushColor = new Property<HighlightColors>("Brush Color", HighlightColors.Red);

        /// <summary>
        /// Easing clock with a 5 ms interval. It is also the lock object shared by
        /// SmoothTimerElapsed and SmoothView. A System.Timers.Timer without a synchronizing object
        /// raises Elapsed on a thread-pool thread, not on the UI thread.
        /// </summary>
        protected System.Timers.Timer smoothtimer = new System.Timers.Timer(5.0f);
        /// <summary>
        /// Easing parameter that runs from 0 to 1. The fields below hold the rotation, target and
        /// distance at the start and end of the ease. CameraReady also reads the end values as the
        /// pose to be reached.
        /// </summary>
        protected float smootht;
        protected float dsrc;
        protected float dtar;
        protected Quatf qsrc;
        protected Quatf qtar;
        protected Vec3f vsrc;
        protected Vec3f vtar;

        /// <summary>
        /// Current background theme, kept in step with RenderOptBackColor so the B key cycles on
        /// from the right colour.
        /// </summary>
        protected RenderingThemes render_backcolor = RenderingThemes.DarkGray;

        protected Thread processthread;
        /// <summary>
        /// Flag polled by the background thread. While it is false, that thread only sleeps.
        /// </summary>
        protected bool reprocess = false;
        /// <summary>
        /// Per-pixel window depth from the last frame, Width*Height floats indexed x + y*Width.
        /// Rows start at the bottom because OpenGL reads from the lower-left corner.
        /// </summary>
        protected float[] depth;
        /// <summary>
        /// Colour readback of the last full frame, including gizmo, brush and text. Its rows are
        /// bottom-up until they are flipped at save time.
        /// </summary>
        protected Bitmap screenshot = null;

        /// <summary>
        /// Three point pairs that form segments of length 5 from the origin along X, Y and Z. They
        /// are drawn when RenderOptOrigin is set.
        /// </summary>
        protected FlattenedViewable fvOrigin = new FlattenedViewable(new []
        {
            new Vec3f(0.0f, 0.0f, 0.0f), new Vec3f(5.0f, 0.0f, 0.0f),
            new Vec3f(0.0f, 0.0f, 0.0f), new Vec3f(0.0f, 5.0f, 0.0f),
            new Vec3f(0.0f, 0.0f, 0.0f), new Vec3f(0.0f, 0.0f, 5.0f),
        }, new[]
        {
            new Vec3f(5.0f, 0.0f, 0.0f), new Vec3f(5.0f, 0.0f, 0.0f),
            new Vec3f(0.0f, 5.0f, 0.0f), new Vec3f(0.0f, 5.0f, 0.0f),
            new Vec3f(0.0f, 0.0f, 5.0f), new Vec3f(0.0f, 0.0f, 5.0f),
        }, 2);

        /// <summary>
        /// False from the moment SetCluster swaps viewables until the next RenderData finishes.
        /// </summary>
        public bool HasRendered = true;
        private bool savesnapshot = false;
        /// <summary>
        /// Static, so every instance shares it. It is appended to snapshot file names as four
        /// digits and reset by the 0 key or ResetSnapshotCount.
        /// </summary>
        private static int snapshotcount = 0;

        /// <summary>
        /// Ring buffer for a rolling average of render time over up to 1000 frames. curavgpos is
        /// the slot to overwrite next, msrunning the sum of the stored times, and runwindow how
        /// many slots hold data so far.
        /// </summary>
        private int curavgpos = 0;
        private static int avgwindow = 1000;
        private double[] mstimes = new double[avgwindow];
        private double msrunning = 0.0;
        private int runwindow = 0;
        
        public ModelViewerControl(ModelingHistory hist, bool cam0) : base()
        {
            // The GL handle must already exist when the base constructor returns; otherwise
            // construction fails at once.
            if(!this.IsHandleCreated)
            {
                throw new Exception("GLControl Handle is not created!");
            }

            // The thread is created here but started only after all handlers are wired.
            processthread = new Thread(ProcessViewable);
            this.hist = hist;
            // The first cluster of the clustering layer is loaded before the camera setup below.
            // The cam0 branch reads cameras[0], which SetCluster fills.
            SetCluster(hist.Layers.GetClusteringLayer(), hist.Layers.GetClusters()[0]);
            hist.TagsChanged += () => { RefreshControl(); };

            // initialize image buffers
            this.depth = new float[Width * Height];
            // Both readback buffers match the current client size. OnResize reallocates them.
            this.screenshot = new Bitmap(Width, Height);

            // initialize camera (using ("neutral view",1.0) if not cam0)
            ViewUser.Name = "Custom";
            // With cam0, the user camera copies entry 0, which is the unsmoothed Artist camera in
            // GetViewIndex's layout. Otherwise it takes the fixed orthographic pose that the F12
            // key also eases to, and the selection switches to User.
            if (cam0)
            {
                ViewUser.Set(cameras[0]);
            }
            else
            {
                ViewUser.Set(new Vec3f(), new Quatf(0.73907f, -0.53697f, -0.23907f, -0.32906f), 10.53924f, true);
                ViewSelection.Set(ViewSelections.User);
                Camera.Set(ViewUser);
            }
            Camera.Sync(ViewUser);

            // Init Event Handlers
            CreateToolStipButtons();
            // A tool change re-syncs the checked buttons and the cursor, then redraws so the brush
            // circle appears or disappears.
            ToolSelection.PropertyChanged += (c, e) => { UpdateToolStrip(); RefreshControl(); };

            // A selection change eases toward the newly selected camera (for User it only
            // redraws), then syncs the three view check marks.
            ViewSelection.PropertyChanged += (c, e) =>
            {
                SmoothView();
                tsbViewArtist.Checked = ViewSelection.Val == ViewSelections.Artist;
                tsbViewBest.Checked = ViewSelection.Val == ViewSelections.BestView;
                tsbViewUser.Checked = ViewSelection.Val == ViewSelections.User;
            };
            // Every smoothing setting calls SetCluster with the same layer and cluster. The
            // sameview test skips the expensive viewable reload, but the camera list is rebuilt
            // with the new parameters and the view eases to the matching entry.
            SmoothedCamera.PropertyChanged += (c, e) =>
            {
                SetCluster(layer, cluster);
                UpdateToolStrip();
            };
            SmoothingMethod.PropertyChanged += (c, e) =>
            {
                SetCluster(layer, cluster);
                UpdateToolStrip();
            };
            SigmaT.PropertyChanged += (c, e) => { SetCluster(layer, cluster); };
            SigmaX.PropertyChanged += (c, e) => { SetCluster(layer, cluster); };
            BinEpsilon.PropertyChanged += (c, e) => { SetCluster(layer, cluster); };
            BinFromt0.PropertyChanged += (c, e) =>
            {
                SetCluster(layer, cluster);
                UpdateToolStrip();
            };
            BinWTar.PropertyChanged += (c, e) => { SetCluster(layer, cluster); };
            BinWRot.PropertyChanged += (c, e) => { SetCluster(layer, cluster); };
            BinWDis.PropertyChanged += (c, e) => { SetCluster(layer, cluster); };
            
            // These four options change what hist.GetViewables returns, so the cached
            // cluster.viewable is cleared and the reload is forced. Every other option in the bag
            // only changes drawing, so a redraw is enough.
            ViewerProperties.PropertyChanged += (o, e) =>
            {
                string pname = e.PropertyName;
                if(pname.Contains(RenderOptSelectedVerts.Name) ||
                   pname.Contains(RenderOptShowRemoved.Name) ||
                   pname.Contains(RenderOptShowAnnotations.Name) ||
                   pname.Contains(RenderOptShowSelected.Name))
                {
                    cluster.viewable = null;
                    SetCluster(layer, cluster, true);
                }
                else
                {
                    RefreshControl();
                }
            };
            // RenderOptUseFinalPos is not in the bag. Its debug menu entry forces the reload
            // itself.
            ViewerProperties.AddProperty(RenderOptBoundingBox);
            ViewerProperties.AddProperty(RenderOptOrigin);
            ViewerProperties.AddProperty(RenderOptTargetPosition);
            ViewerProperties.AddProperty(RenderOptGroupNumbers);
            ViewerProperties.AddProperty(RenderOptVTags);
            ViewerProperties.AddProperty(RenderOptTTags);
            ViewerProperties.AddProperty(RenderOptSeparateViewports);
            ViewerProperties.AddProperty(RenderOptClusterInfo);
            ViewerProperties.AddProperty(RenderOptGrid);
            ViewerProperties.AddProperty(RenderOptRotationGizmoOpt);
            ViewerProperties.AddProperty(RenderOptTransparentForeground);
            ViewerProperties.AddProperty(RenderOptSkipReordering);
            ViewerProperties.AddProperty(RenderOptSelectedVerts);
            ViewerProperties.AddProperty(RenderOptShowAnnotations);
            ViewerProperties.AddProperty(RenderOptShowRemoved);
            ViewerProperties.AddProperty(RenderOptShowSelected);
            ViewerProperties.AddProperty(RenderOptWireframe);

            this.gltext = new GLText("LibMonoBlueShadowed.png");

            // Start Threads
            smoothtimer.Elapsed += SmoothTimerElapsed;
            
            // The easing handler is attached just above. Before this point, an ease started by the
            // earlier SetCluster call only runs the timer without moving the camera.
            processthread.Start();

            // Create Context Menu
            contextmenu = new ContextMenu(new[]{
                new MenuItem("View", new [] {
                    new MenuItem("Artist", (c, e) =>
                    {
                        // The menu entries only set the selection; the ViewSelection handler does
                        // the easing.
                        ViewSelection.Set(ViewSelections.Artist);
                    }),
                    new MenuItem("BestView", (c, e) =>
                    {
                        ViewSelection.Set(ViewSelections.BestView);
                    }),
                    new MenuItem("User", (c, e) =>
                    {
                        ViewSelection.Set(ViewSelections.User);
                    }),
                }),
                new MenuItem("Toggle Options", new []
                {
                    new MenuItem("Ortho/Persp", (c,e) =>
                    {
                        // Flips projection on the user camera and switches to it, so the change is
                        // seen.
                        ViewUser.Ortho.Set(!ViewUser.Ortho.Val);
                        ViewSelection.Set(ViewSelections.User);
                    }),
                    new MenuItem("Render Grid", (c,e) =>
                    {
                        RenderOptGrid.Val = !RenderOptGrid.Val;
                    }),
                    new MenuItem("Render Origin", (c,e) =>
                    {
                        RenderOptOrigin.Val = !RenderOptOrigin.Val;
                    }),
                    new MenuItem("Render Camera Target", (c,e) =>
                    {
                        RenderOptTargetPosition.Val = !RenderOptTargetPosition.Val;
                    }),
                    new MenuItem("Render Selections", (c,e) =>
                    {
                        RenderOptSelectedVerts.Val = !RenderOptSelectedVerts.Val;
                    }),
                    new MenuItem("Render Rotation Gizmo", (c, e) =>
                    {
                        RenderOptRotationGizmoOpt.Val = !RenderOptRotationGizmoOpt.Val;
                    }),
                    new MenuItem("Render VTags", (c, e) =>
                    {
                        RenderOptVTags.Val = !RenderOptVTags.Val;
                    }),
                }),
                new MenuItem("Clear Selection", (c, e) =>
                {
                    hist.HighlightsClearAll();
                    RefreshControl();
                }),
                new MenuItem("Render to bitmap", (c, e) =>
                {
                    // Makes this control's context current so ReadPixels reads its framebuffer.
                    this.MakeCurrent();
                    Bitmap bitmap = new Bitmap(this.Width, this.Height);
                    System.Drawing.Imaging.BitmapData data = bitmap.LockBits(this.ClientRectangle, System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    // Bgra unsigned bytes match the in-memory byte order of a 32bpp ARGB bitmap on
                    // little-endian machines, so pixels copy straight into Scan0.
                    GL.ReadPixels(0, 0, this.ClientSize.Width, this.ClientSize.Height, OpenTK.Graphics.OpenGL.PixelFormat.Bgra, PixelType.UnsignedByte, data.Scan0);
                    bitmap.UnlockBits(data);
                    // Rotate180FlipX is a vertical flip, which turns OpenGL's bottom-up rows into
                    // top-down image order. The file name is fixed, so each save overwrites the
                    // last.
                    bitmap.RotateFlip(RotateFlipType.Rotate180FlipX);
                    bitmap.Save("bitmap.png");
                    bitmap.Dispose();
                })
            });
            // Debug-only entries are appended after a separator.
            if (ModelingHistory.DEBUGMODE)
            {
                contextmenu.MenuItems.AddRange(new[]
                {
                    new MenuItem("-"),
                    new MenuItem("Debug", new[]
                {
                    new MenuItem("Options", new[]
                    {
                        new MenuItem("Transparent Foreground", (c, e) =>
                        {
                            RenderOptTransparentForeground.Val = !RenderOptTransparentForeground.Val;
                        }),
                        new MenuItem("Use Final Positions", (c, e) =>
                        {
                            // Final positions change the vertex data, so the cluster is reloaded
                            // with overridesame set.
                            RenderOptUseFinalPos.Toggle();
                            SetCluster(layer, cluster, true);
                        }),
                    }),
                    new MenuItem("Print ViewUser", (c, e) =>
                    {
                        // Prints target, distance and rotation, with the quaternion written as
                        // <<x, y, z>, w>.
                        Vec3f v = this.ViewUser.GetRotation().Vector;
                        string Quat = String.Format("<<{0}, {1}, {2}>, {3}>", v.x, v.y, v.z, this.ViewUser.GetRotation().Scalar);
                        string Target = this.ViewUser.GetTarget().ToStringFormatted();
                        Console.WriteLine("Camera: " + Target + " + " + this.ViewUser.GetDistance() + " x " + Quat);
                    }),
                    new MenuItem("Print cameras", (c, e) =>
                    {
                        // Prints every entry with its list index, which is the index GetViewIndex
                        // uses.
                        this.cameras.Each((cam,i) =>
                        {
                            Vec3f v = cam.GetRotation().Vector;
                            string Quat = String.Format("<<{0}, {1}, {2}>, {3}>", v.x, v.y, v.z, cam.GetRotation().Scalar);
                            string Target = cam.GetTarget().ToStringFormatted();
                            Console.WriteLine("Camera " + i + ": " + Target + " + " + cam.GetDistance() + " x " + Quat);
                        });
                    })
                })});
            }

            this.ContextMenu = contextmenu;

            if (!cam0)
            {
                ViewSelection.Set(ViewSelections.User);
            }
        }

        /// <summary>
        /// Reloads viewables only when the layer or cluster differs.
        /// </summary>
        public void SetCluster(Clustering layer, Cluster cluster)
        {
            SetCluster(layer, cluster, false);
        }
        /// <summary>
        /// Reloads and trims viewables only when the layer or cluster changed or overridesame is
        /// set. The camera list, timestamp and easing are redone on every call, which lets
        /// parameter changes reuse this method.
        /// </summary>
        public void SetCluster(Clustering layer, Cluster cluster, bool overridesame)
        {
            bool sameview = this.cluster == cluster && this.layer == layer;
            if (!sameview || overridesame)
            {
                this.layer = layer;
                this.cluster = cluster;
                // Marks the new data as not yet drawn.
                HasRendered = false;
                long timetoload = Timer.GetExecutionTime_ms(() =>
                {
                    // The flags passed are final positions, selected-only, annotations (negated,
                    // so showing annotations passes false) and removed items.
                    viewables = hist.GetViewables(cluster, RenderOptUseFinalPos, RenderOptShowSelected, !RenderOptShowAnnotations, RenderOptShowRemoved);
                });
                long timetofilter = Timer.GetExecutionTime_ms(() =>
                {
                    // TrimInvisible is applied to each viewable in place after loading.
                    foreach (var viewable in viewables)
                        IndexedViewableAlpha.TrimInvisible(viewable);
                });

                reprocess = false;
            }
            // -1 means the cluster is not in this layer. The previous camera list is then kept, so
            // it may belong to another cluster.
            int index = layer.GetClusterIndex(cluster);
            if (index != -1)
                this.cameras = hist.GetCameras(cluster, SigmaT.Val, SigmaX.Val, BinEpsilon.Val, BinFromt0.Val,
                    BinWTar.Val, BinWRot.Val, BinWDis.Val).AddReturn(ViewUser);
            // Start padded to four digits, a plus sign, then length padded to three. For example,
            // start 12 and end 57 give "0012+045".
            timestamp = $"{cluster.start:0000}+{(cluster.end - cluster.start):000}";
            // Eases toward the current selection in the new camera list. For User it only redraws.
            SmoothView();
        }

        /// <summary>
        /// Background loop. It polls every 5 ms until reprocess is set, clears it and redraws. It
        /// exits when ModelingHistory.ENDING becomes true, either while waiting or between redraws.
        /// </summary>
        private void ProcessViewable()
        {
            while (!ModelingHistory.ENDING)
            {
                while (!reprocess && !ModelingHistory.ENDING)
                {
                    Thread.Sleep(5);
                }
                if (ModelingHistory.ENDING)
                    return;

                reprocess = false;

                if (reprocess)
                    continue;

                RefreshControl();
            }
        }

        private void SmoothTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // The same lock as in SmoothView, so a tick never blends one ease's parameter with
            // another ease's end points.
            lock (smoothtimer)
            {
                // The parameter is clamped to exactly 1, and the equality test turns the timer off
                // after the final pose.
                smootht = Math.Min(smootht + EaseSpeed, 1);
                if (smootht == 1)
                    smoothtimer.Enabled = false;

                // Rotation uses spherical interpolation, while target and distance blend linearly.
                // For example, at t = 0.5 with dsrc = 10 and dtar = 4, the distance is 7.
                var q = Quatf.Slerp(qsrc, qtar, smootht);
                var v = vsrc * (1 - smootht) + vtar * smootht;
                var d = dsrc * (1 - smootht) + dtar * smootht;
                ViewUser.Set(v, q, d);
                RefreshControl();
            }
        }

        private int GetViewIndex()
        {
            return GetViewIndex(ViewSelection.Val);
        }
        /// <summary>
        /// Maps a selection to an index in cameras. Unsmoothed Artist and BestView are 0 and 1.
        /// Smoothed Artist is 2, 3 or 4 and smoothed BestView is 5, 6 or 7, for Gaussian, Bilateral
        /// or Binary. For example, BestView with Bilateral smoothing gives 5 + 1 = 6.
        /// </summary>
        private int GetViewIndex(ViewSelections viewsel)
        {
            // Any other smoothing value leaves the offset at 0, the same as Gaussian.
            int modeoffset = 0;
            switch (SmoothingMethod.Val)
            {
                case CameraSmoothing.Gaussian:
                    modeoffset = 0;
                    break;
                case CameraSmoothing.Bilateral:
                    modeoffset = 1;
                    break;
                case CameraSmoothing.Binary:
                    modeoffset = 2;
                    break;
            }
            switch (viewsel)
            {
                case ViewSelections.Artist:
                    return (SmoothedCamera ? 2 + modeoffset : 0);
                case ViewSelections.BestView:
                    return (SmoothedCamera ? 5 + modeoffset : 1);
                case ViewSelections.User:
                    // The user camera is the one SetCluster appends after the eight above.
                    return 8;
                default:
                    throw new Exception("Unimplemented ViewSelection: " + ViewSelection.Val);
            }
        }
        /// <summary>
        /// The User selection is already the live ViewUser camera, so there is nothing to ease
        /// toward and only a redraw is needed.
        /// </summary>
        public void SmoothView()
        {
            if (ViewSelection.Val == ViewSelections.User)
            {
                RefreshControl();
                return;
            }
            var camera = cameras[GetViewIndex()];
            SmoothView(camera);
        }
        private void SmoothView(CameraProperties cam)
        {
            SmoothView(cam.GetTarget(), cam.GetRotation(), cam.GetDistance(), cam.GetOrtho());
        }
        /// <summary>
        /// These overloads change one part of the pose and keep the rest from ViewUser's current
        /// values. During an ease those are the partly interpolated values.
        /// </summary>
        public void SmoothView(Vec3f target)
        {
            SmoothView(target, ViewUser.GetRotation(), ViewUser.GetDistance(), ViewUser.GetOrtho());
        }
        public void SmoothView(Quatf rotation)
        {
            SmoothView(ViewUser.GetTarget(), rotation, ViewUser.GetDistance(), ViewUser.GetOrtho());
        }
        public void SmoothView(float distance)
        {
            SmoothView(ViewUser.GetTarget(), ViewUser.GetRotation(), distance, ViewUser.GetOrtho());
        }
        public void SmoothView(bool ortho)
        {
            SmoothView(ViewUser.GetTarget(), ViewUser.GetRotation(), ViewUser.GetDistance(), ortho);
        }
        /// <summary>
        /// Central camera move; every other SmoothView overload ends here.
        /// </summary>
        public void SmoothView(Vec3f target, Quatf rotation, float distance, bool orthographic)
        {
            // Fixed distance overrides both the distance and the target, so every view is taken
            // around the origin.
            if (FixedCameraDist > 0)
            {
                distance = FixedCameraDist;
                target = new Vec3f();
            }
            if (ViewEasing)
            {
                // The timer is stopped and the sources are reset under the lock that each tick
                // holds, so no tick in flight can mix the old t with the new endpoints.
                lock (smoothtimer)
                {
                    smoothtimer.Enabled = false;
                    smootht = 0;

                    qsrc = ViewUser.GetRotation();
                    vsrc = ViewUser.GetTarget();
                    dsrc = ViewUser.GetDistance();

                    qtar = rotation;
                    vtar = target;
                    dtar = distance;
                }
                // Projection switches at once rather than being eased.
                ViewUser.Ortho.Set(orthographic);

                // Starts the ticks outside the lock. The first tick then moves t from 0 to
                // EaseSpeed.
                smoothtimer.Enabled = true;
                RefreshControl();
            }
            else
            {
                // Without easing, the end fields are still updated so CameraReady compares against
                // the pose just set.
                qtar = rotation;
                vtar = target;
                dtar = distance;
                ViewUser.Set(target, rotation, distance, orthographic);
            }
        }
        /// <summary>
        /// True at once unless the Artist selection is active. Otherwise it compares the live base
        /// camera with the ease's end pose. The eye position is computed as the target minus the
        /// forward vector times the distance.
        /// </summary>
        public bool CameraReady
        {
            get
            {
                if (ViewSelection.Val != ViewSelections.Artist)
                    return true;

                // set properties
                var cr = Camera.GetRotation();
                var vc = Camera.GetTarget();
                var dc = Camera.GetDistance();


                // compute vectors
                var forcur = cr.Rotate(-Vec3f.Z);
                // Forward is the rotated -Z axis and up is the rotated Y axis, for both the
                // current and the end pose.
                var upcur = cr.Rotate(Vec3f.Y);
                var pccur = vc - forcur * dc;
                var fortar = qtar.Rotate(-Vec3f.Z);
                var uptar = qtar.Rotate(Vec3f.Y);
                var pctar = vtar - fortar * dtar;


                // iterate through values with weights
                float error = (vc - vtar).LengthSqr*200;
                // Four terms, each weighted by 200: squared target offset, one minus the dot
                // product of the up vectors, squared eye offset, and squared distance difference.
                // A target off by 0.02 alone gives 0.0004 * 200 = 0.08, which passes; off by 0.03
                // gives 0.18, which fails.
                error += (1 - (upcur%uptar))*200;
                error += (pccur - pctar).LengthSqr*200;
                error += ((dc - dtar)*(dc - dtar))*200;

                return error < 0.1f;
            }
        }

        /// <summary>
        /// Writes three images named from the prefix and the shared counter: the colour frame, a
        /// depth image ("d") and a depth-shaded colour image ("m"). With prefix "snap" and count 3
        /// they are snap0003.png, snap0003d.png and snap0003m.png.
        /// </summary>
        public void SaveSnapshot(String filename)
        {
            String snapshotfilename = $"{filename}{snapshotcount:0000}.png";
            String debugfilename = $"{filename}{snapshotcount:0000}d.png";
            String maskfilename = $"{filename}{snapshotcount:0000}m.png";

            // Works on a copy, so a render that rewrites screenshot during the save does not
            // change the pixels being read. (Mono's RotateFlip leaves a new Bitmap(image) copy
            // unflipped; a Clone flips.)
            Bitmap temp = (Bitmap)this.screenshot.Clone();
            Bitmap depth = new Bitmap(this.Width, this.Height);
            Bitmap mask = new Bitmap(this.Width, this.Height);
            // Finds the depth range over covered pixels only. Depth 1.0 is the cleared background,
            // so it is excluded. The starting values are chosen so that any covered pixel replaces
            // them.
            float rmax = 0, rmin = 1;
            for (int i = 0; i < this.Width; i++)
            {
                for (int j = 0; j < this.Height; j++)
                {
                    float d = this.depth[i + j * this.Width];
                    if (d < 1.0f)
                    {
                        rmax = Math.Max(rmax, d);
                        rmin = Math.Min(rmin, d);
                    }
                }
            }
            float scale = rmax - rmin;
            for (int i = 0; i < this.Width; i++)
            {
                for (int j = 0; j < this.Height; j++)
                {
                    // Nearest covered depth maps to 1 (white) and farthest to 0. Background
                    // usually lands at or below 0 and is clamped. For example, with rmin 0.4 and
                    // rmax 0.6, depth 0.5 gives a = 0.5 and grey level 127.
                    float a = Math.Max(1.0f - (this.depth[i + j * this.Width] - rmin) / scale, 0.0f);
                    int av = (int)(a * 255);

                    Color c = Color.FromArgb(av, av, av);
                    // Writes to row Height-1-j, turning bottom-up buffer rows into top-down image
                    // rows.
                    depth.SetPixel(i, this.Height - 1 - j, c);

                    // Reads temp before it is flipped, so row j of temp and row j of the depth
                    // buffer are the same screen row.
                    c = temp.GetPixel(i, j);
                    // Zero shading becomes 1, so background and the farthest surface keep their
                    // full colour in the mask image instead of going black.
                    if (a == 0) { a = 1; }
                    c = Color.FromArgb((int)(c.R * a), (int)(c.G * a), (int)(c.B * a));
                    mask.SetPixel(i, this.Height - 1 - j, c);
                }
            }

            // The flip comes only after the loop above, because the loop needs temp's rows in
            // buffer order.
            temp.RotateFlip(RotateFlipType.Rotate180FlipX);
            temp.Save(snapshotfilename);
            temp.Dispose();

            depth.Save(debugfilename);
            depth.Dispose();
            mask.Save(maskfilename);
            mask.Dispose();

            Console.WriteLine("Saved snapshot to "+snapshotfilename);
            // Increments only after all three files are written.
            snapshotcount++;
        }

        public void ResetSnapshotCount()
        {
            snapshotcount = 0;
        }

        public bool CurrentlyRendering { get; private set; }

        /// <summary>
        /// Draws one frame. It skips everything when there is nothing to show. It draws each
        /// viewable in its slice, captures depth, overlays the gizmo, brush and text, then captures
        /// the colour frame.
        /// </summary>
        public override void RenderData()
        {
            var viewables = this.viewables;
            if (viewables == null || viewables.Length == 0)
                return;
            CurrentlyRendering = true;

            var starttime = DateTime.Now;

            // The slice count always follows the viewable count here, even when OnResize set it to
            // 1. The user camera's aspect is resized to one slice.
            if (viewports != viewables.Count())
            {
                viewports = viewables.Count();
                ViewUser.Resize(Width / viewports, Height);
            }
            int vwidth = Width / viewports;
            int vheight = Height;
            int voffset = 0;
            for (int viewport = 0; viewport < viewports; viewport++)
            {
                // Each slice keeps a 1 px margin on both sides. For example, with Width 800 and
                // two viewables, the slices start at x = 1 and x = 401, each 398 wide.
                GL.Viewport(vwidth * viewport + 1, voffset, vwidth - 2, vheight);
                RenderViewport(viewables[viewport]);
            }

            // Depth is read before the gizmo, brush and text are drawn, so it holds only the
            // model. The highlight test and snapshots rely on that.
            GL.ReadPixels(0, 0, Width, Height, OpenTK.Graphics.OpenGL.PixelFormat.DepthComponent, PixelType.Float, depth);

            if (RenderOptRotationGizmoOpt.Val)
            {
                // The gizmo sits in a 100 px wide corner whose height follows the control's
                // aspect. For example, 800x600 gives 75 px.
                GL.Viewport(0, 0, 100, (int)(100 * Height/(float) Width));
                RenderRotationGizmo();
            }

            // finally, draw tool stuff if HighlightLine mode
            GL.Viewport(0, 0, Width, Height);
            // The full-control viewport is restored first, so the brush circle lines up with mouse
            // coordinates over the whole control.
            RenderTool();

            // print viewable cluster information
            var endtime = DateTime.Now;
            var durtime = endtime - starttime;
            if (RenderOptClusterInfo || RenderOptTTags || ModelingHistory.DEBUGMODE)
            {
                RenderClusterText(durtime);
            }

            // store back buffer into current graphics context
            System.Drawing.Imaging.BitmapData data = screenshot.LockBits(this.ClientRectangle, System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // Colour is read last, so the screenshot includes the overlays.
            GL.ReadPixels(0, 0, this.ClientSize.Width, this.ClientSize.Height, OpenTK.Graphics.OpenGL.PixelFormat.Bgra, PixelType.UnsignedByte, data.Scan0);
            screenshot.UnlockBits(data);

            CurrentlyRendering = false;
            // Cleared even when no text is drawn, and only after both readbacks.
            HasRendered = true;
        }
        

        /// <summary>
        /// Draws one viewable into the current GL viewport: an optional grid, origin and target
        /// marker, then the mesh with non-highlighted parts de-emphasized, then optional labels.
        /// </summary>
        private void RenderViewport(IndexedViewableAlpha viewable)
        {
            // prepare for alpha blending
            GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
            // render grid
            if(RenderOptGrid)
            {
                // The dot product of forward with an axis, raised to the 100th power, fades a grid
                // in only when looking almost straight along that axis. For example, 0.99 gives
                // about 0.37 (0.073 after the 0.2 factor), while 0.9 gives about 3e-5. The XY grid
                // gets the weight the other two leave over.
                float flatxz = FMath.Pow(Math.Abs((Camera.GetForward() % Vec3f.Y)), 100.0f);
                RenderGridXZ(flatxz * 0.2f);
                float flatyz = FMath.Pow(Math.Abs((Camera.GetForward() % Vec3f.X)), 100.0f);
                RenderGridYZ(flatyz * 0.2f);
                RenderGridXY((1 - flatxz) * (1 - flatyz) * 0.2f);
            }

            // start rendering clear
            GL.Clear(ClearBufferMask.DepthBufferBit);

            // render origin
            if(RenderOptOrigin)
            {
                // The depth buffer is cleared just before this, after the grid, so the grid never
                // hides any later geometry.
                RenderViewable(fvOrigin);
            }

            if (RenderOptTargetPosition)
            {
                RenderCameraTarget(0.01f, Vec3f.One);
            }


            // render mesh
            RenderViewable(hist.DeEmphasizeNonHighlighted(viewable, RenderOptBackColor), RenderOptWireframe);
                
            // Setup text rendering
            gltext.InitTexturing(Width, Height);
            // render group numbers (bonds for connectivity, bridges for topology)
            if(RenderOptGroupNumbers)
            {
                // Only groups of size 2 are labelled. Each label is "uidA-uidB" from two
                // consecutive index entries starting at the index passed in.
                for (int g = 0; g < viewable.GroupSizes.Length; g++)
                {
                    if (viewable.GroupSizes[g] != 2)
                        continue;
                    var edgeind = viewable.Indices[g];
                    RenderLabeledGroups(viewable, g, gltext, (iedge) =>
                        $"{viewable.VertUIDs[edgeind[iedge]]}-{viewable.VertUIDs[edgeind[iedge + 1]]}");
                }
            }
            if (RenderOptVTags)
            {
                for (int g = 0; g < viewable.GroupSizes.Length; g++)
                {
                    if (viewable.GroupSizes[g] != 1)
                        continue;
                    var vertind = viewable.Indices[g];
                    // Only size-1 groups are tagged. Unselected vertices get an empty label, and a
                    // selected one shows its VTags joined with commas.
                    RenderLabeledGroups(viewable, g, gltext, (ivert) => viewable.Selected[vertind[ivert]] ? String.Join(",",hist.GetVTags(viewable.VertUIDs[vertind[ivert]]).ToArray()) : "");
                }
            }
        }


        /// <summary>
        /// Writes overlay text down the left edge. top is passed by ref, so each WriteString moves
        /// the next line down.
        /// </summary>
        private void RenderClusterText(TimeSpan durtime)
        {
            // store info for next frame
            double left = gltext.GetLeft();
            double top = gltext.GetTop();

            // Clearing depth lets the text draw over everything already in the frame.
            GL.Clear(ClearBufferMask.DepthBufferBit);
            gltext.InitTexturing(Width, Height);

            if(RenderOptTTags)
            {
                gltext.WriteString(left, ref top, "OTag: "+cluster.GetOTag(), GLTextPosition.LeftTop);
                gltext.WriteString(left, ref top, "TTags:"+String.Join(",",cluster.GetTTags()), GLTextPosition.LeftTop);
            }
            if (RenderOptClusterInfo || ModelingHistory.DEBUGMODE)
            {
                // Shows the name of the camera the current selection maps to.
                var selected = cameras[GetViewIndex()].Name;
                gltext.WriteString(left, ref top, "View: " + selected, GLTextPosition.LeftTop);
                gltext.WriteString(left, ref top, "Time: " + timestamp, GLTextPosition.LeftTop);
            }
            if(ModelingHistory.DEBUGMODE)
            {
                double msnow = durtime.TotalMilliseconds;
                // Running sum update: subtract the value leaving the ring and add the new one.
                // runwindow counts up to 1000, so early averages use only frames seen so far. For
                // example, 10, 20 and 30 ms give 60 / 3 = 20.
                msrunning += -mstimes[curavgpos] + msnow;
                mstimes[curavgpos] = msnow;
                curavgpos = (++curavgpos) % avgwindow;
                runwindow = Math.Min(runwindow + 1, avgwindow);
                double msavg = msrunning / runwindow;
                String sdurtime = $"Render: {msnow:0.00},{msavg:0.00}";
                gltext.WriteString(left, ref top, sdurtime, GLTextPosition.LeftTop);
            }

        }

        private void RenderTool()
        {
            // Draws the brush only for the line highlight tool while the mouse is over the
            // control.
            if (ToolSelection.Val == ViewerMouseStates.HighlightLine && bMouseInside)
            {
                // Converts pixels to normalized device coordinates: x from 0..Width to -1..1, and
                // y flipped so the top edge is +1.
                float mx = 2f * lastMouseLocation.X / Width - 1, my = 1 - 2f * lastMouseLocation.Y / Height;
                Vec3f toolpos = Unproject2DTo3D(new Vec3f(mx, my, -0.95f));
                // Brush scale follows the projection: 8 / Scale in orthographic mode, a fixed
                // 1/600 in perspective. HighlightSamplesLine repeats the same numbers so the test
                // matches the drawn circle.
                float scale = ViewUser.GetOrtho() ? 1.0f / (float)ViewUser.Scale * 8.0f : 1.0f / 600;
                Vec3f toolaxisx = ViewUser.GetRight() * (float)(BrushSize * scale);
                Vec3f toolaxisy = ViewUser.GetUp() * (float) (BrushSize * scale);
                Vec3f col;
                // Red for the add brush, yellow for any other colour.
                if (BrushColor == HighlightColors.Red)
                    col = new Vec3f(1, 0, 0);
                else
                    col = new Vec3f(1, 1, 0);
                RenderCircle(toolpos, toolaxisx, toolaxisy, col);
            }
        }

        /// <summary>
        /// Creates every toolstrip button and the view drop-down, and maps clicks onto properties.
        /// InitToolStrip decides which of them are shown.
        /// </summary>
        protected void CreateToolStipButtons()
        {
            tsbOrbit = new ToolStripButton("Orbit Target", MiscFileIO.LoadBitmapResource("orbit.png"));
            tsbOrbit.DisplayStyle = ToolStripItemDisplayStyle.Image;
            tsbOrbit.Click += (c, e) => { ToolSelection.Set(ViewerMouseStates.OrbitOnlyCamera); };
            
            tsbOrbitDolly = new ToolStripButton("Orbit and Dolly Target", MiscFileIO.LoadBitmapResource("orbittruck.png"));
            tsbOrbitDolly.DisplayStyle = ToolStripItemDisplayStyle.Image;
            tsbOrbitDolly.Click += (c, e) => { ToolSelection.Set(ViewerMouseStates.OrbitAndDollyCamera); };

            tsbPan = new ToolStripButton("Pan and Tilt Camera", MiscFileIO.LoadBitmapResource("pancamera.png"));
            tsbPan.DisplayStyle = ToolStripItemDisplayStyle.Image;
            tsbPan.Click += (c, e) => { ToolSelection.Set(ViewerMouseStates.PanAndTiltCamera); };

            tsbTruck = new ToolStripButton("Truck Camera", MiscFileIO.LoadBitmapResource("truckcamera.png"));
            tsbTruck.DisplayStyle = ToolStripItemDisplayStyle.Image;
            tsbTruck.Click += (c, e) => { ToolSelection.Set(ViewerMouseStates.TruckCamera); };

            tsbHighlightLine = new ToolStripButton("Highlight Line", MiscFileIO.LoadBitmapResource("highlightline.png"));
            tsbHighlightLine.DisplayStyle = ToolStripItemDisplayStyle.Image;
            tsbHighlightLine.Click += (c, e) => { ToolSelection.Set(ViewerMouseStates.HighlightLine); };

            tsbHighlightSphere = new ToolStripButton("Highlight Sphere", MiscFileIO.LoadBitmapResource("highlightsphere.png"));
            tsbHighlightSphere.DisplayStyle = ToolStripItemDisplayStyle.Image;
            tsbHighlightSphere.Click += (c, e) => { ToolSelection.Set(ViewerMouseStates.HighlightSphere); };
            // The sphere tool is created but disabled.
            tsbHighlightSphere.Enabled = false;

            tsbHighlightClear = new ToolStripButton("Clear Highlight", MiscFileIO.LoadBitmapResource("highlightclear.png"));
            tsbHighlightClear.DisplayStyle = ToolStripItemDisplayStyle.Image;
            // Clearing highlights also switches off the main window's unfilter option.
            tsbHighlightClear.Click += (c, e) => { 
                ViewerWindow.viewwin.UnFilterHighlightedVerts.Enabled.Set(false);
                hist.HighlightsClearAll(); 
            };

            tsbNumberVerts = new ToolStripButton("Toggle Vertex Numbers On / Off", MiscFileIO.LoadBitmapResource("numbers.png"));
            tsbNumberVerts.CheckOnClick = true;
            tsbNumberVerts.DisplayStyle = ToolStripItemDisplayStyle.Image;
            // CheckOnClick toggles Checked itself, and this mirrors the new state into
            // RenderOptGroupNumbers.
            tsbNumberVerts.CheckedChanged += (c, e) => { RenderOptGroupNumbers.Set(tsbNumberVerts.Checked); };
        
            tsbOrtho = new ToolStripButton("Toggle Orthographic / Perspective", MiscFileIO.LoadBitmapResource("ortho.png"));
            tsbOrtho.DisplayStyle = ToolStripItemDisplayStyle.Image;
            tsbOrtho.Click += (c, e) => {
                ViewUser.Ortho.Toggle();
                ViewSelection.Set(ViewSelections.User);
            };
            tsbOrtho.Checked = ViewUser.Ortho;
            // Keeps the button in step when ortho is changed from keys or the menu.
            ViewUser.Ortho.PropertyChanged += (c, e) => { tsbOrtho.Checked = ViewUser.Ortho; };

            tsbAlignUp = new ToolStripButton("Align Up Direction", MiscFileIO.LoadBitmapResource("alignupvec.png"));
            tsbAlignUp.DisplayStyle = ToolStripItemDisplayStyle.Image;
            tsbAlignUp.Click += (c, e) => { };
            tsbAlignUp.Enabled = false; 


            tsbViewArtist = new ToolStripButton("Artist");
            tsbViewBest = new ToolStripButton("BestView");
            tsbViewUser = new ToolStripButton("User");
            tsbViewSmoothNone = new ToolStripButton("None");
            tsbViewSmoothGaussian = new ToolStripButton("Gaussian Smoothing");
            tsbViewSmoothBilateral = new ToolStripButton("Bilateral Smoothing");
            tsbViewSmoothBinary = new ToolStripButton("Binary Smoothing");
            tsbViewSigmaT = new ToolStripButton("Set Sigma T...");
            tsbViewSigmaX = new ToolStripButton("Set Sigma X...");
            tsbViewBinEpsilon = new ToolStripButton("Set Binary Epsilon...");
            tsbViewBinFromt0 = new ToolStripButton("Toggle Binary From-t0");
            tsbViewBinWTar = new ToolStripButton("Set Binary Weight Target...");
            tsbViewBinWRot = new ToolStripButton("Set Binary Weight Rotation...");
            tsbViewBinWDis = new ToolStripButton("Set Binary Weight Distance...");

            // View entries only set the selection; the ViewSelection handler does the easing.
            tsbViewArtist.Click += (c, e) => { ViewSelection.Set(ViewSelections.Artist); };
            tsbViewBest.Click += (c, e) => { ViewSelection.Set(ViewSelections.BestView); };
            tsbViewUser.Click += (c, e) => { ViewSelection.Set(ViewSelections.User); };
            tsbViewSmoothNone.Click += (c, e) => { SmoothedCamera.Set(false); };
            // Each Set fires a SetCluster rebuild. The method is set second, so the final camera
            // list and ease use the chosen method.
            tsbViewSmoothGaussian.Click += (c, e) => { SmoothedCamera.Set(true); SmoothingMethod.Set(CameraSmoothing.Gaussian); };
            tsbViewSmoothBilateral.Click += (c, e) => { SmoothedCamera.Set(true); SmoothingMethod.Set(CameraSmoothing.Bilateral); };
            tsbViewSmoothBinary.Click += (c, e) => { SmoothedCamera.Set(true); SmoothingMethod.Set(CameraSmoothing.Binary); };
            // The dialog edits the property itself, and its change event rebuilds the camera list.
            tsbViewSigmaT.Click += (c, e) => { InputBox.GetPropertyFloat("Adjust Smoothing Parameters", SigmaT, false, false, true); };
            tsbViewSigmaX.Click += (c, e) => { InputBox.GetPropertyFloat("Adjust Smoothing Parameters", SigmaX, false, false, true); };
            tsbViewBinEpsilon.Click += (c, e) => { InputBox.GetPropertyFloat("Adjust Smoothing Parameters", BinEpsilon, false, false, true); };
            tsbViewBinFromt0.Click += (c, e) => { BinFromt0.Toggle(); };
            tsbViewBinWTar.Click += (c, e) => { InputBox.GetPropertyFloat("Adjust Smoothing Parameters", BinWTar, false, true, true); };
            tsbViewBinWRot.Click += (c, e) => { InputBox.GetPropertyFloat("Adjust Smoothing Parameters", BinWRot, false, true, true); };
            tsbViewBinWDis.Click += (c, e) => { InputBox.GetPropertyFloat("Adjust Smoothing Parameters", BinWDis, false, true, true); };

            tsddView = new ToolStripDropDown();
            tsddView.Items.Add(tsbViewArtist);
            tsddView.Items.Add(tsbViewBest);
            tsddView.Items.Add(tsbViewUser);
            tsddView.Items.Add(new ToolStripSeparator());
            tsddView.Items.Add(new ToolStripLabel("- Camera Smoothing -"));
            tsddView.Items.Add(tsbViewSmoothNone);
            tsddView.Items.Add(tsbViewSmoothGaussian);
            tsddView.Items.Add(tsbViewSmoothBilateral);
            tsddView.Items.Add(tsbViewSmoothBinary);
            tsddView.Items.Add(new ToolStripSeparator());
            tsddView.Items.Add(new ToolStripLabel("- Smoothing Options -"));
            tsddView.Items.Add(tsbViewSigmaT);
            tsddView.Items.Add(tsbViewSigmaX);
            tsddView.Items.Add(tsbViewBinEpsilon);
            tsddView.Items.Add(tsbViewBinFromt0);
            tsddView.Items.Add(tsbViewBinWTar);
            tsddView.Items.Add(tsbViewBinWRot);
            tsddView.Items.Add(tsbViewBinWDis);

            tsbView = new ToolStripDropDownButton("View Selection", MiscFileIO.LoadBitmapResource("viewselection.png"));
            tsbView.DisplayStyle = ToolStripItemDisplayStyle.Image;
            tsbView.DropDown = tsddView;
        }

        /// <summary>
        /// Outside debug mode only the clear-highlight button is shown.
        /// </summary>
        protected override void InitToolStrip()
        {
            if (ModelingHistory.DEBUGMODE)
            {
                toolstrip.Items.Add(tsbOrbit);
                toolstrip.Items.Add(tsbOrbitDolly);
                toolstrip.Items.Add(tsbPan);
                toolstrip.Items.Add(tsbTruck);
                toolstrip.Items.Add(tsbHighlightLine);
                toolstrip.Items.Add(tsbHighlightSphere);
            }
            toolstrip.Items.Add(tsbHighlightClear);
            if (ModelingHistory.DEBUGMODE)
            {
                toolstrip.Items.Add(new ToolStripSeparator());
                toolstrip.Items.Add(tsbNumberVerts);
                toolstrip.Items.Add(tsbOrtho);
                toolstrip.Items.Add(tsbView);
            }

            UpdateToolStrip();
        }

        /// <summary>
        /// Re-derives every check mark and the cursor from the current property values.
        /// </summary>
        protected void UpdateToolStrip()
        {
            if (ignorestatechange)
                return;
            ignorestatechange = true;

            tsbOrbit.Checked = ToolSelection.Val == ViewerMouseStates.OrbitOnlyCamera;
            tsbOrbitDolly.Checked = ToolSelection.Val == ViewerMouseStates.OrbitAndDollyCamera;
            tsbPan.Checked = ToolSelection.Val == ViewerMouseStates.PanAndTiltCamera;
            tsbTruck.Checked = ToolSelection.Val == ViewerMouseStates.TruckCamera;
            tsbHighlightLine.Checked = ToolSelection.Val == ViewerMouseStates.HighlightLine;
            tsbHighlightSphere.Checked = ToolSelection.Val == ViewerMouseStates.HighlightSphere;
            tsbViewArtist.Checked = ViewSelection.Val == ViewSelections.Artist;
            tsbViewBest.Checked = ViewSelection.Val == ViewSelections.BestView;
            tsbViewUser.Checked = ViewSelection.Val == ViewSelections.User;
            tsbViewSmoothNone.Checked = !SmoothedCamera.Val;
            tsbViewSmoothGaussian.Checked = SmoothedCamera.Val && SmoothingMethod.Val == CameraSmoothing.Gaussian;
            tsbViewSmoothBilateral.Checked = SmoothedCamera.Val && SmoothingMethod.Val == CameraSmoothing.Bilateral;
            tsbViewSmoothBinary.Checked = SmoothedCamera.Val && SmoothingMethod.Val == CameraSmoothing.Binary;
            tsbViewBinFromt0.Checked = BinFromt0.Val;
            // The cursor is hidden in line-highlight mode because RenderTool draws the brush
            // circle in its place.
            if (ToolSelection.Val == ViewerMouseStates.HighlightLine) {
                bHideCuror = true;
            }else{
                bHideCuror = false;
            }
            SetMouseCursor();
            ignorestatechange = false;
        }

        /// <summary>
        /// Keeps the theme field and the background colour together so the B key cycles on
        /// correctly.
        /// </summary>
        public void SetRenderingTheme(RenderingThemes nTheme)
        {
            switch(nTheme)
            {
                case RenderingThemes.White:
                    this.render_backcolor = RenderingThemes.White;
                    RenderOptBackColor.Set(Color.White);
                    break;
                case RenderingThemes.Black:
                    this.render_backcolor = RenderingThemes.Black;
                    RenderOptBackColor.Set(Color.Black);
                    break;
                case RenderingThemes.DarkGray:
                    this.render_backcolor = RenderingThemes.DarkGray;
                    RenderOptBackColor.Set(Color.DimGray);
                    break;
            }
        }

        // Handlers
        protected override void OnResize(EventArgs e)
        {
            // Depth and screenshot are reallocated to the new size. A new bitmap is made only when
            // both dimensions are positive.
            base.OnResize(e);
            this.depth = new float[Width * Height];
            if (screenshot != null)
                screenshot.Dispose();
            if(Width > 0 && Height > 0)
                screenshot = new Bitmap(Width, Height);
            // With separate viewports the camera aspect is one slice. An empty or missing viewable
            // set returns early and leaves the camera size unchanged.
            if (RenderOptSeparateViewports)
            {
                if (viewables == null || viewables.Count() == 0)
                    return;
                viewports = viewables.Count();
                ViewUser.Resize(Width / viewports, Height);
            }
            else
            {
                viewports = 1;
                ViewUser.Resize(Width, Height);
            }
            if (ModelingHistory.DEBUGMODE)
                Console.WriteLine("w: " + Width + ", h: " + Height);
        }

        /// <summary>
        /// Keyboard shortcuts. keyData includes modifier bits, so a combination such as Ctrl+G
        /// matches no case. Every key except Tab then passes on to the base handler.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Keys react on press only, and also with Alt held.
            if (msg.Msg == ViewerWindow.WM_KEYDOWN || msg.Msg == ViewerWindow.WM_SYSKEYDOWN)
            {
                switch (keyData)
                {
                    case Keys.D1:
                        ViewSelection.Set(ViewSelections.Artist);
                        Console.WriteLine("view: artist");
                        break;
                    case Keys.D2: 
                        // Toggling smoothing triggers a camera-list rebuild and an ease through
                        // its handler.
                        SmoothedCamera.Toggle();
                        Console.WriteLine("cam: smoothed = " + SmoothedCamera.Val); 
                        break;
                    case Keys.D3: 
                        ViewUser.Ortho.Toggle();
                        ViewSelection.Set(ViewSelections.User);
                        Console.WriteLine("cam: ortho = " + ViewUser.Ortho.Val); 
                        break;
                    case Keys.D0:
                        snapshotcount = 0;
                        Console.WriteLine("reset snapshot count"); 
                        break;
                    case Keys.NumPad1:
                        // Switching to User first makes the selection handler only redraw.
                        // SmoothView then eases to the preset rotation while keeping the current
                        // target and distance.
                        ViewSelection.Set(ViewSelections.User);
                        SmoothView(new Quatf(0.707107f, -0.707107f, 0, 0));
                        Console.WriteLine("view: front");
                        break;
                    case Keys.NumPad3: 
                        ViewSelection.Set(ViewSelections.User);
                        SmoothView(new Quatf(-0.5f, 0.5f, 0.5f, 0.5f));
                        Console.WriteLine("view: right");
                        break;
                    case Keys.NumPad5: 
                        ViewUser.Ortho.Toggle();
                        ViewSelection.Set(ViewSelections.User);
                        Console.WriteLine("cam: ortho = "+ViewUser.Ortho.Val);
                        break;
                    case Keys.NumPad7: 
                        ViewSelection.Set(ViewSelections.User);
                        SmoothView(new Quatf(-1, 0, 0, 0));
                        Console.WriteLine("view: top");
                        break;
                    // Tab flips between orbit and line-highlight. Any tool other than orbit
                    // returns to orbit.
                    case Keys.Tab:
                        String modestr = "";
                        switch (ToolSelection.Val)
                        {
                            case ViewerMouseStates.OrbitOnlyCamera:
                                ToolSelection.Set(ViewerMouseStates.HighlightLine);
                                modestr = "highlight";
                                break;
                            default:
                                ToolSelection.Set(ViewerMouseStates.OrbitOnlyCamera);
                                modestr = "orbit";
                                break;
                        }
                        UpdateToolStrip();
                        RefreshControl();
                        Console.WriteLine("tool: " + modestr);
                        // Returning true consumes Tab, so focus does not move to the next control.
                        return true;
                    case Keys.F2: SaveSnapshot("snap"); break;
                    case Keys.F12: 
                        ViewSelection.Set(ViewSelections.User);
                        SmoothView(new Vec3f(), new Quatf(0.73907f, -0.53697f, -0.23907f, -0.32906f), 10.53924f, true);
                        Console.WriteLine("view: neutral");
                        break;
                    case Keys.Home: 
                        ViewSelection.Set(ViewSelections.User);
                        SmoothView(Vec3f.Zero);
                        Console.WriteLine("view: neutral2");
                        break;
                    case Keys.A: 
                        RenderOptShowAnnotations.Toggle();
                        Console.WriteLine("render: annotations = "+RenderOptShowAnnotations.Val);
                        break;
                    // Cycles the background dark grey → white → black → dark grey.
                    case Keys.B:
                        String backstr = "";
                        switch (this.render_backcolor)
                        {
                            case RenderingThemes.DarkGray:
                                this.render_backcolor = RenderingThemes.White;
                                this.RenderOptBackColor.Set(Color.White);
                                backstr = "white";
                                break;
                            case RenderingThemes.White:
                                this.render_backcolor = RenderingThemes.Black;
                                this.RenderOptBackColor.Set(Color.Black);
                                backstr = "black";
                                break;
                            case RenderingThemes.Black:
                                this.render_backcolor = RenderingThemes.DarkGray;
                                this.RenderOptBackColor.Set(Color.DimGray);
                                backstr = "gray";
                                break;
                        }
                        Console.WriteLine("render: bg = " + backstr);
                        break;
                    case Keys.C:
                        ViewerWindow.viewwin.UnFilterHighlightedVerts.Enabled.Set(false);
                        hist.HighlightsClearAll();
                        Console.WriteLine("highlights: cleared");
                        break;
                    case Keys.E:
                        ViewEasing.Toggle();
                        Console.WriteLine("view: easing = " + ViewEasing.Val);
                        break;
                    case Keys.F:
                        var distfixed = ""+FixedCameraDist;
                        float distvalue;
                        // Cancel or text that does not parse leaves the distance unchanged. A new
                        // value takes effect through the re-ease.
                        if (InputBox.Show("Set fixed camera distance", "Enter the fixed camera distance ( <=0 := off )", ref distfixed) != DialogResult.Cancel
                            && float.TryParse(distfixed, out distvalue))
                        {
                            FixedCameraDist = distvalue;
                            SmoothView();
                            Console.WriteLine("view: fixed");
                        }
                        break;
                    case Keys.G:
                        RenderOptGrid.Toggle();
                        Console.WriteLine("render: grid = " + RenderOptGrid.Val);
                        break;
                    case Keys.I:
                        hist.HighlightConnected(viewables);
                        RefreshControl();
                        Console.WriteLine("highlights: increased");
                        break;
                    case Keys.O: 
                        RenderOptRotationGizmoOpt.Toggle();
                        Console.WriteLine("render: rot gizmo = " + RenderOptRotationGizmoOpt.Val);
                        break;
                    case Keys.R: 
                        RenderOptShowRemoved.Toggle();
                        Console.WriteLine("render: removed = " + RenderOptShowRemoved.Val);
                        break;
                    case Keys.T: RenderOptTTags.Toggle(); Console.WriteLine("render: ttags = "+RenderOptTTags.Val);
                        break;
                    case Keys.S: RenderOptShowSelected.Toggle(); Console.WriteLine("render: selected = " + RenderOptShowSelected.Val);
                        break;
                    case Keys.V: RenderOptVTags.Toggle(); Console.WriteLine("render: vtags = " + RenderOptVTags.Val);
                        break;
                    case Keys.W: 
                        RenderOptWireframe.Toggle(); 
                        Console.WriteLine("render: wireframe = " + RenderOptWireframe.Val);
                        break;
                    // Keypad + selects the add brush and keypad − the removing brush (colour
                    // None). Both switch to the line tool.
                    case Keys.Add:
                        BrushColor.Set(HighlightColors.Red);
                        ToolSelection.Set(ViewerMouseStates.HighlightLine);
                        RefreshControl();
                        Console.WriteLine("tool: highlight add");
                        break;
                    case Keys.Subtract:
                        BrushColor.Set(HighlightColors.None);
                        ToolSelection.Set(ViewerMouseStates.HighlightLine);
                        RefreshControl();
                        Console.WriteLine("tool: highlight rem");
                        break;
                    // Arrow keys move the user camera forward or back by 0.1 and make it the
                    // active view.
                    case Keys.Up: ViewUser.TruckRightForward(0, 0.1); ViewSelection.Set(ViewSelections.User); break;
                    case Keys.Down: ViewUser.TruckRightForward(0, -0.1); ViewSelection.Set(ViewSelections.User); break;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void HandleMouseEnter()
        {
            RefreshControl();
        }

        protected override void HandleMouseLeave()
        {
            RefreshControl();
        }

        /// <summary>
        /// Chooses an action from the selected tool, then lets the button and modifiers override it
        /// in order. Right button trucks, the wheel zooms (or resizes the brush in highlight mode),
        /// middle orbits and dollies, and Shift+left trucks.
        /// </summary>
        protected override void HandleMouse(MouseEventArgs e, ViewerControlMouseStates state)
        {
            LastMouseState = MouseState.Val;
            MouseState.Val = new MouseStatus()
            {
                x = e.X,
                y = e.Y,
                buttons = e.Button
            };
            var c = ToolSelection.Val;
            // Deltas are measured from the base class's last mouse location.
            int dx = e.X - lastMouseLocation.X;
            int dy = e.Y - lastMouseLocation.Y;

            if (state == ViewerControlMouseStates.MouseUp)
                return;

            if (e.Button == MouseButtons.Right)
                c = ViewerMouseStates.TruckCameraRightForward;
            if(state == ViewerControlMouseStates.MouseWheel)
            {
                if (c == ViewerMouseStates.HighlightLine)
                    c = ViewerMouseStates.ResizeBrush;
                else
                    c = ViewerMouseStates.Zoom;
            }

            // A plain move with no button does nothing except redraw the brush, so the circle
            // follows the cursor.
            if (e.Button == MouseButtons.None && state != ViewerControlMouseStates.MouseWheel)
            {
                if (c == ViewerMouseStates.HighlightLine)
                    RefreshControl();
                return;
            }

            if(e.Button == MouseButtons.Middle)
                c = ViewerMouseStates.OrbitAndDollyCamera;
            if(bShiftPressed && e.Button == MouseButtons.Left)
                c = ViewerMouseStates.TruckCamera;
             
            // Any camera move or highlight stroke switches to the User view at the end.
            bool changeview = false;
            switch (c)
            {
                case ViewerMouseStates.Nothing:
                    break;
                case ViewerMouseStates.PanAndTiltCamera:
                    // Each camera drag stops the easing timer first, so a running ease does not
                    // overwrite the drag. Paired moves are bracketed by DeferPropertyChanged.
                    smoothtimer.Enabled = false;
                    ViewUser.Properties.DeferPropertyChanged = true;
                    ViewUser.Pan(dx);
                    ViewUser.Tilt(dy);
                    ViewUser.Properties.DeferPropertyChanged = false;
                    changeview = true;
                    break;
                case ViewerMouseStates.Zoom:
                    smoothtimer.Enabled = false;
                    ViewUser.Properties.DeferPropertyChanged = true;
                    // One wheel notch (delta 120) dollies by 12, or by 1.2 with Shift held.
                    if (bShiftPressed)
                        ViewUser.DollyIntoTarget(e.Delta * 0.01);
                    else
                        ViewUser.DollyIntoTarget(e.Delta * 0.1);
                    ViewUser.Properties.DeferPropertyChanged = false;
                    changeview = true;
                    break;
                case ViewerMouseStates.ResizeBrush:
                    // One wheel notch changes the size by 0.12. For example, 0.5 becomes 0.62.
                    BrushSize.Set(BrushSize + e.Delta/1000.0);
                    break;
                case ViewerMouseStates.OrbitOnlyCamera:
                    smoothtimer.Enabled = false;
                    ViewUser.Properties.DeferPropertyChanged = true;
                    ViewUser.OrbitTarget(dx);
                    ViewUser.OrbitTargetUpDown(dy, true);
                    ViewUser.Properties.DeferPropertyChanged = false;
                    changeview = true;
                    break;
                case ViewerMouseStates.OrbitAndDollyCamera:
                    smoothtimer.Enabled = false;
                    ViewUser.Properties.DeferPropertyChanged = true;
                    ViewUser.OrbitTarget(dx);
                    ViewUser.DollyIntoTarget(-dy*1.0);
                    ViewUser.Properties.DeferPropertyChanged = false;
                    changeview = true;
                    break;
                case ViewerMouseStates.TruckCamera:
                    smoothtimer.Enabled = false;
                    // Ctrl switches to TruckXYAxis. Horizontal drag is negated in both modes.
                    if (bControlPressed)
                        ViewUser.TruckXYAxis(dx * -0.01, dy * 0.01);
                    else
                        ViewUser.Truck(dx * -0.01, dy * 0.01);
                    changeview = true;
                    break;
                case ViewerMouseStates.TruckCameraRightForward:
                    smoothtimer.Enabled = false;
                    ViewUser.TruckRightForward(dx * -0.01, -dy * 0.01);
                    changeview = true;
                    break;
                case ViewerMouseStates.HighlightLine:
                    HighlightSamplesLine(e.X, e.Y);
                    changeview = true;
                    break;
                case ViewerMouseStates.HighlightSphere:
                    HighlightSamplesSphere(e.X, e.Y);
                    changeview = true;
                    break;
                default:
                    throw new Exception("Unimplemented MouseState");
            }
            if (changeview)
                ViewSelection.Set(ViewSelections.User);
        }

        /// <summary>
        /// Highlights every vertex of each size-1 group whose projection lies within BrushSize/4 of
        /// the cursor. Distance is measured in normalized coordinates, with x scaled by the aspect
        /// ratio to keep the brush round. Entries with a negative UID are skipped.
        /// </summary>
        protected void HighlightSamplesLineold(int mx, int my)
        {
            float mx0 = 2f * mx / Width - 1, my0 = 1 - 2f * my / Height;
            float aspect = (float)Width / Height;
            double radius2 = BrushSize * BrushSize / 16;
            Vec3f? hcol = Highlight.GetColor(BrushColor);       //  color of highlight
            Vec4f hcola = hcol.HasValue ?
                new Vec4f( hcol.Value.x,  hcol.Value.y,  hcol.Value.z, 1.0f) :
                new Vec4f(0.0f, 0.0f, 0.0f, 0.0f);              //  highlight RGBA value

            foreach (var viewable in viewables)
            {
                for (int g = 0; g < viewable.Indices.Length; g++)
                {
                    if (viewable.GroupSizes[g] != 1)
                        continue;
                    var vertind = viewable.Indices[g];
                    var lastiter = vertind.Length;
                    for (int iv = 0; iv < lastiter; iv++)
                    {
                        int idx = viewable.VertUIDs[vertind[iv]];
                        if (idx < 0) continue;

                        var vert = viewable.Verts[vertind[iv]];

                        var vert2d = Project3DTo2D(vert);
                        // Squared distance with x scaled by aspect, compared against BrushSize
                        // squared over 16.
                        float dis2 = (vert2d.x - mx0) * (vert2d.x - mx0) * aspect * aspect + (vert2d.y - my0) * (vert2d.y - my0);
                        if (dis2 <= radius2)
                        {
                            hist.HighlightUID(idx, BrushColor);
                        }
                    }
                }
            }
            RefreshControl();
        }

        /// <summary>
        /// Highlights vertices inside the drawn brush circle that are also not hidden behind the
        /// surface stored in the last frame's depth buffer.
        /// </summary>
        protected void HighlightSamplesLine(int mx, int my)
        {
            int w = Width; int h = Height;
            // A cursor outside the control would index outside the depth buffer, so it is ignored.
            if (mx < 0 || my < 0 || mx >= w || my >= h) return;
            float aspect = (float)w / h;
            float mx0 = 2f * mx / w - 1; float my0 = 1 - 2f * my / h;
            
            // unproject border of brush on the mouse position at the depth RenderTool draws the
            // circle at, get a distance for visibility test
            Vec3f worldpos = Unproject2DTo3D(new Vec3f(mx0, my0, -0.95f));
            // The brush radius in screen space comes from unprojecting the cursor at the same
            // depth and scale RenderTool uses, stepping one brush radius along the camera's right
            // axis, and projecting back. The squared, aspect-scaled x gap is the squared radius.
            float scale = ViewUser.GetOrtho() ? 1.0f / (float)ViewUser.Scale * 8.0f : 1.0f / 600;
            Vec3f viewable_right = ViewUser.GetRight() * (float) BrushSize * scale;
            Vec3f borderpos = Project3DTo2D(worldpos);
            Vec3f borderpos2 = Project3DTo2D(worldpos + viewable_right);
            float radius2 = (borderpos.x - borderpos2.x) * (borderpos.x - borderpos2.x) * aspect * aspect;

            foreach (var layer in viewables)
            {
                // Walks each top-level viewable and its attached chain, so attached pieces are
                // highlightable too.
                for (IndexedViewableAlpha viewable = layer; viewable != null; viewable = viewable.attached)
                {
                    for (int g = 0; g < viewable.Indices.Length; g++)
                    {
                        if (viewable.GroupSizes[g] != 1)
                            continue;
                        var vertind = viewable.Indices[g];
                        var lastiter = vertind.Length;
                        for (int iv = 0; iv < lastiter; iv++)
                        {
                            int idx = viewable.VertUIDs[vertind[iv]];
                            // Vertices with a negative UID are never highlighted.
                            if (idx < 0) continue;

                            var vert = viewable.Verts[vertind[iv]];

                            var vert2d = Project3DTo2D(vert);
                            float dis2 = (vert2d.x - borderpos.x) * (vert2d.x - borderpos.x) * aspect * aspect + (vert2d.y - borderpos.y) * (vert2d.y - borderpos.y);
                            if (dis2 > radius2) continue;
                            // Normalized coordinates to pixels. For example, x = 0.5 with w = 800
                            // gives column 600. Rows count from the bottom, matching the depth
                            // buffer's layout.
                            int px = (int) ((vert2d.x+1)/2 * w);
                            int py = (int) ((vert2d.y+1)/2 * h);
                            if (px < 0 || py < 0 || px >= w || py >= h) continue;
                            // Converts the projected z from -1..1 to the 0..1 window depth stored
                            // in the buffer.
                            float vert3d = (vert2d.z + 1)/2;
                            float df = depth[px + py * w];

                            // The vertex counts as visible when it is no deeper than the stored
                            // surface, with a 1e-5 tolerance so vertices lying on that surface
                            // pass.
                            if(df+0.00001f >= vert3d)
                                hist.HighlightUID(idx, BrushColor);
                        }
                    }
                }
            }
            RefreshControl();
        }

        protected void HighlightSamplesSphere(int sx, int sy)
        {
            // Squared brush radius, and the collision radius squared as a fraction of it.
            double radius2 = BrushSize * BrushSize;
            double cradius2 = radius2 * BrushCollisionRatio * BrushCollisionRatio;

            //  unproject from screenspace to world, store results in rayorigin and raydir
            var raytest = ViewUser.Unproject(sx, sy);
            Vec3f rayorigin = raytest[0];
            Vec3f raydir = Vec3f.Normalize(raytest[1] - rayorigin);

            //  move rayorigin along raydir towards the eye position
            Vec3f rp = ViewUser.GetPosition() - rayorigin;
            // The origin moves along the ray to the ray's closest point to the eye: the dot
            // product gives how far along the ray the eye lies.
            float lrp = raydir % rp;
            Vec3f dirrp = raydir * lrp;
            rayorigin += dirrp;

            //  find distance from eye to surface
            float distsurf = float.PositiveInfinity;

            //  color of highlight
            var hcol = Highlight.GetColor(BrushColor);
            //  highlight RGBA value
            Vec4f hcola = hcol.HasValue ?
                new Vec4f( hcol.Value.x,  hcol.Value.y,  hcol.Value.z, 1.0f) :
                new Vec4f(0.0f, 0.0f, 0.0f, 0.0f);

            RefreshControl();
        }
    }
}
