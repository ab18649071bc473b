/*
 * Builds the main window of a viewer that steps through a recorded modeling history. The window
 * combines a main model viewer for the timeline's current cluster, a second viewer for the
 * timeline's viewing window, a cluster-info panel, a toolbar and the shared timeline. The
 * constructor registers display filters with the history and wires history and timeline events so
 * that both viewers reload whenever the highlights, filters, level or timeline position change. A
 * background thread plays the history: keys and play buttons set `PlayState` or `deltai`, and the
 * thread steps the timeline, waits for the viewer to finish rendering, then pauses. Snapshot
 * commands run on their own threads and save an image after each finished render; closing the form
 * sets `ModelingHistory.ENDING`, which stops the playback loop.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using Common.Libs.VMath;
using Common.Libs.MiscFunctions;

namespace ModelingViewer
{
    public class ViewerWindow : Form
    {
        /// <summary>
        /// Static handle to the window; the constructor overwrites it, so it refers to the most
        /// recently created instance.
        /// </summary>
        public static ViewerWindow viewwin = null;

        /// <summary>
        /// Pause after each step in normal forward or reverse play. The P key can change this value
        /// and the three after it at run time.
        /// </summary>
        public static int PlayDelay = 500; //ms
        /// <summary>
        /// Pause after each step in fast play. A value of zero or less still gives a 100 ms pause,
        /// so fast play never runs without any delay.
        /// </summary>
        public static int PlayDelayFast = 100; //ms
        /// <summary>
        /// UpdatePlayState copies one of these two speeds into the viewer. A new value entered with
        /// the P key therefore takes effect only on the next play-state change.
        /// </summary>
        public static float EaseSpeed = 0.03f;
        public static float EaseSpeedFast = 0.1f;

        /// <summary>
        /// Initial form placement and size, applied by Initialize.
        /// </summary>
        public static int WindowX = 0;
        public static int WindowY = 0;
        public static int WindowW = 1280;
        public static int WindowH = 720;

        /// <summary>
        /// Win32 key-down message ids. ProcessCmdKey reacts to keys only for these messages.
        /// </summary>
        internal const int WM_KEYDOWN = 0x100;
        internal const int WM_SYSKEYDOWN = 0x104;

        /// <summary>
        /// Main viewer for the current cluster. It hosts the toolbar, and the playback and snapshot
        /// threads poll its render flags.
        /// </summary>
        private ModelViewerControl viewer;
        /// <summary>
        /// Secondary viewer that shows the cluster covering the timeline's viewing window, with
        /// separate viewports enabled.
        /// </summary>
        private ModelViewerControl viewerwindow;
        private ModelingHistory hist;
        /// <summary>
        /// Runs MoveCurrent for the lifetime of the form.
        /// </summary>
        protected Thread currentmover;
        protected ToolTip ttBlank;

        protected enum PlayStates { Stop, Play, PlayFast, PlayRev, PlayFastRev };
        /// <summary>
        /// Written on the UI thread through UpdatePlayState and read by the playback thread on each
        /// pass of its loop.
        /// </summary>
        protected PlayStates PlayState;

        /// <summary>
        /// Pending single step: -1 for back, 1 for forward, 0 for none. Arrow keys set it, and the
        /// playback thread also sets it while playing; the thread resets it to 0 after each step.
        /// </summary>
        protected int deltai = 0;
        /// <summary>
        /// ClusterChange sets this flag while it writes the annotation text, so the resulting
        /// TextChanged call to UpdateClusterInfo returns at once.
        /// </summary>
        protected bool ignoreinfochange = false; //used when simply refreshing, but don't want to actually change cluster info
        /// <summary>
        /// Cluster most recently fetched by ClusterChange. UpdateClusterInfo does nothing while it
        /// is null.
        /// </summary>
        protected Cluster currentcluster = null;

        /// <summary>
        /// Every filter starts disabled. The constructor adds them to `hist.Filters`, and
        /// FillFilterDropDown builds one toggle per filter, labelled with the first constructor
        /// argument.
        /// </summary>
        public Filtering FilterHighlightedVerts = new FilteringVertexHighlightedTag("Filter Clusters that alter highlighted verts", false);
        public Filtering UnFilterHighlightedVerts = new UnFilteringVertexHighlightedTag("Filter Clusters that do not alter highlighted verts", false);
        /// <summary>
        /// Prefix filters: an operation name is matched against the given prefix. The visibility
        /// filter takes two prefixes.
        /// </summary>
        public Filtering FilterNameView = new FilteringNameStartsWith("Filter View Operations", "view", false);
        public Filtering FilterNameSelect = new FilteringNameStartsWith("Filter Select Operations", "select", false);
        public Filtering FilterNameVisibility = new FilteringNameStartsWith("Filter Visibility Operations", new string[] { "visible", "modifier" }, false);
        public Filtering FilterNameTransform = new FilteringNameStartsWith("Filter Transform Operations", "transform", false);
        public Filtering FilterNameExtrude = new FilteringNameStartsWith("Filter Extrude Operations", "topo.extrude", false);

        public Filtering UnFilterNameExtrude = new UnFilteringNameStartsWith("Filter All But Extrude Operations", "topo.extrude", false);

        public Filtering FilterUndos = new FilteringName("Filter Undo Operations", "undo.undo", false);

        /// <summary>
        /// True while a snapshot sequence runs. It is set on the UI thread before the worker starts
        /// and cleared by the worker, so a second F4 or F8 press is refused until the first
        /// finishes.
        /// </summary>
        private bool snapshotting = false;
        /// <summary>
        /// Filename prefix shared by F4 and F8. The last value entered becomes the default in the
        /// next prompt.
        /// </summary>
        private string snapfilename = "snap";
        /// <summary>
        /// Orbit step for F8, in degrees. The step count is `360 / rotstepsize` as a float, and the
        /// loop runs while `i` is below it: 90 gives 4 images; 7 gives about 51.43, so `i` runs 0
        /// to 51 and 52 images are saved.
        /// </summary>
        private float rotstepsize = 1;


        /// <summary>
        /// Root layout with four rows, filled in the order controls are added: toolbar (auto size),
        /// main viewer plus info panel (100%), `viewerwindow` (a fixed 100 px) and the timeline
        /// (auto size).
        /// </summary>
        protected TableLayoutPanel tlp;
        /// <summary>
        /// Holds the main viewer in a 100% column and the info panel in an auto-size column beside
        /// it.
        /// </summary>
        protected TableLayoutPanel tlpViewerCluster;
        protected TableLayoutPanel tlpClusterInfo;
        protected TextBox txtName;
        protected ComboBox cboComposition;
        protected TextBox txtAnnotation;

        protected ToolStripButton tsbPlayFastRevSteps;
        protected ToolStripButton tsbPlayRevSteps;
        protected ToolStripButton tsbPlaySteps;
        protected ToolStripButton tsbPlayFastSteps;
        protected ToolStripButton tsbPauseSteps;
        protected ToolStripButton tsbFirstStep;
        protected ToolStripButton tsbPrevStep;
        protected ToolStripButton tsbNextStep;
        protected ToolStripButton tsbLastStep;

        protected ToolStripDropDownButton tsbUnfilter;
        protected ToolStripDropDownButton tsbFilter;
        protected ToolStripDropDownButton tsbCluster;
        protected ToolStripDropDownButton tsbLoD;
        protected ToolStripDropDownButton tsbTag;
        protected ToolStripButton tsbFilterCommands_ViewGUI;
        protected ToolStripButton tsbFilter_NonHighlighted;
        protected ToolStripButton tsbFilter_Undos;
        protected ToolStripButton tsbCluster_RepeatedCommands;
        protected ToolStripButton tsbClusterCommands_SelectTranslate;
        protected ToolStripButton tsbShowVTags;
        protected ToolStripButton tsbShowTTags;
        protected ToolStripDropDownButton tsbInfo;
        protected ToolStripDropDown tsddInfo;
        protected ToolStripButton tsbInfo_tuples;

        protected ToolStripButton tsbDiff;

        protected SplitContainer splitViewerTimeline;
        protected SplitContainer splitViewerClusterInfo;
        /// <summary>
        /// The singleton Timeline, assigned in Initialize. It supplies the current cluster, the
        /// current layer and the viewing-window bounds.
        /// </summary>
        protected Timeline timeline;

        /// <summary>
        /// OSX-only resize state: -1 before the first resize, 0 while waiting for the height to
        /// change, 1 when the next resize must restore the width.
        /// </summary>
        protected int resizestate = -1;
        /// <summary>
        /// Last size recorded by the OSX resize handling.
        /// </summary>
        protected int lwidth = 0;
        protected int lheight = 0;

        /// <summary>
        /// Wires the history to the window, builds the controls, starts playback and shows the
        /// first cluster. The handlers attached before Initialize use `viewer` and `viewerwindow`,
        /// which Initialize creates, so those events must not fire before it runs.
        /// </summary>
        public ViewerWindow(ModelingHistory hist)
        {
            this.hist = hist;
            viewwin = this;

            // Filters must be registered before Initialize, because FillFilterDropDown, called
            // from there, builds its toggles from `hist.Filters`.
            hist.Filters.AddFilters(new Filtering[] { FilterHighlightedVerts, UnFilterHighlightedVerts });
            hist.Filters.AddFilters(new Filtering[] { FilterNameView, FilterNameVisibility, FilterNameSelect });
            hist.Filters.AddFilters(new Filtering[] { FilterNameTransform, FilterUndos });
            hist.Filters.AddFilters(new Filtering[] { FilterNameExtrude, UnFilterNameExtrude });

            // A highlight change redraws both viewers. Only the two highlighted-vertex filters
            // depend on the highlighted set, and each is re-evaluated only when enabled.
            hist.HighlightedChanged += delegate()
            {
                viewer.RefreshControl();
                viewerwindow.RefreshControl();
                if (FilterHighlightedVerts.Enabled)
                    FilterHighlightedVerts.FireReevalutadeHandler();
                if (UnFilterHighlightedVerts.Enabled)
                    UnFilterHighlightedVerts.FireReevalutadeHandler();
            
            };
            hist.TagsChanged += delegate() { };
            // Rebuilds the level-of-detail menu whenever the clustering layers are re-evaluated.
            hist.Layers.Reevaluated += delegate() { FillLoDDropDown(); };
            // A change in filtering alters the clusters, so both the viewing-window viewer and the
            // main viewer reload.
            hist.Filters.Reevaluated += delegate() { ViewWindowChange(); ClusterChange(); };
            // On a level change, the menu check mark moves to the new level and both viewers
            // reload their clusters from the new layer.
            hist.CurrentLevel.PropertyChanged += delegate(object c, System.ComponentModel.PropertyChangedEventArgs e)
            {
                SelectLoDInDropDown();
                ViewWindowChange();
                ClusterChange();
            };
            
            // Creates `timeline`, `viewer`, `viewerwindow` and every button. Every step below
            // depends on them.
            Initialize();

            // Needs the play buttons and `viewer` from Initialize. Starting in Stop checks the
            // Pause button and sets the normal easing speed.
            UpdatePlayState(PlayStates.Stop);

            //start the playback loop
            currentmover = new Thread(new ThreadStart(MoveCurrent));
            // The playback thread starts here. While the window is stopped it idles in
            // MoveCurrent's 10 ms sleep loop.
            currentmover.Start();
            currentmover.Priority = ThreadPriority.Normal;

            // Subscribed only after Initialize, because `timeline` is assigned there. Any change
            // of the current index reloads the main viewer; the click flag is ignored.
            timeline.Index0CurrentChanged += delegate(bool click) { ClusterChange(); };
            timeline.ViewWindowProperties.PropertyChanged += delegate(object c, System.ComponentModel.PropertyChangedEventArgs e) { ViewWindowChange(); };
            // Loads the viewing-window viewer once, before any window property has changed.
            ViewWindowChange();

            KeyPreview = true; //let us capture all of the keypresses (e.g. spacebar)

            //update the pressed on/off for verts/ttags if they're changed elsewhere
            viewer.RenderOptVTags.PropertyChanged += delegate(object c, System.ComponentModel.PropertyChangedEventArgs e) { tsbShowVTags.Checked = viewer.RenderOptVTags; };
            viewer.RenderOptTTags.PropertyChanged += delegate(object c, System.ComponentModel.PropertyChangedEventArgs e) { tsbShowTTags.Checked = viewer.RenderOptTTags; };


            // Moves the timeline to its first cluster, after every handler above has been
            // attached.
            First();
        }

        /// <summary>
        /// Playback loop on its own thread. Each pass waits until a play state is active or a
        /// single step is pending. It skips ahead while the viewer is rendering or not ready, steps
        /// once, clears `deltai`, waits for that render to finish, then sleeps for the play delay.
        /// A Right-arrow press while stopped leaves `deltai` at 1, so Next runs once with no pause
        /// afterwards. In PlayRev, `deltai` becomes -1 each pass, then Prev runs and the thread
        /// waits `PlayDelay` ms.
        /// </summary>
        private void MoveCurrent()
        {
            while (ModelingHistory.ENDING == false)
            {
                while (PlayState == PlayStates.Stop &&
                       deltai == 0 && ModelingHistory.ENDING == false)
                    Thread.Sleep(10);  //prevent from starving the cpu

                if (ModelingHistory.ENDING == true) //if being terminated - then exit (esp. in case stopped)
                    break;

                // `continue` returns to the top of the loop. Because playback or the pending step
                // is still set, the idle wait passes at once and these readiness checks repeat
                // until the viewer can accept a step.
                if (viewer.IsRendering) //so long as the view is rendering, waste time since it literally takes seconds to render
                    continue;

                if (viewer.CameraReady == false)
                    continue;

                if (viewer.HasRendered == false)
                    continue;

                //otherwise we start the playback!!!

                if (PlayState == PlayStates.Play || PlayState == PlayStates.PlayFast)
                    deltai = 1;
                if (PlayState == PlayStates.PlayRev || PlayState == PlayStates.PlayFastRev)
                    deltai = -1;
                // A value of 0 here is possible only when a play state has changed to Stop during
                // the checks. In that case the else branch steps forward.
                if (deltai < 0)
                    Prev();
                else
                    Next();

                deltai = 0; //turn off the playback until this rendering is finished
                while((viewer.CameraReady == false || viewer.HasRendered == false || viewer.IsRendering==true) && ModelingHistory.ENDING == false)
                    Thread.Sleep(10);

                // Only the four playing states pause. A single step taken while stopped matches
                // neither branch, so the loop returns immediately to the idle wait.
                if (PlayState == PlayStates.Play || PlayState == PlayStates.PlayRev) //pause between renderings to for 1/2 second to see it in action
                {
                    if (PlayDelay > 0)
                        Thread.Sleep(PlayDelay);
                }
                else if (PlayState == PlayStates.PlayFast || PlayState == PlayStates.PlayFastRev)
                {
                    if (PlayDelayFast > 0)
                        Thread.Sleep(PlayDelayFast);
                    else
                        Thread.Sleep(100);
                }

            }

        }

        /// <summary>
        /// Menu item text has the form "level:name", built by FillLoDDropDown. The number before
        /// the first ':' is parsed back, so "2:…" marks level 2, and only the item for the current
        /// level is checked. The cast assumes every item is a ToolStripButton, which
        /// FillLoDDropDown ensures.
        /// </summary>
        private void SelectLoDInDropDown()
        {
            int curlevel = hist.CurrentClusteringLayerLevel_Get();

            //ensure that the checkbox is on for the right item
            foreach (ToolStripItem tst in tsbLoD.DropDownItems)
                ((ToolStripButton)tst).Checked = curlevel == (int.Parse(tst.Text.SplitOnce(':')[0]));
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            // A static flag read by every wait loop in MoveCurrent. Setting it lets the playback
            // thread exit its sleeps and its main loop.
            ModelingHistory.ENDING = true;
        }

        /// <summary>
        /// Each call starts its own thread, which fetches the viewing-window cluster and gives it
        /// to `viewerwindow` together with the current layer. Rapid calls therefore start several
        /// threads.
        /// </summary>
        protected void ViewWindowChange()
        {
            //do in a new thread as this causes rendering
            new Thread(new ThreadStart(delegate()
                {
                    Cluster vwcluster = timeline.GetViewWindowCluster();
                    viewerwindow.SetCluster(timeline.GetCurrentLayer(), vwcluster);
                })).Start();

        }

        /// <summary>
        /// Reached from timeline, filter and level events, possibly on threads other than the UI
        /// thread. It records the current cluster and writes a summary of its composition into the
        /// annotation box on the UI thread. It then waits until the main viewer stops rendering
        /// before giving it the new cluster.
        /// </summary>
        protected void ClusterChange()
        {
            currentcluster = timeline.GetCurrentCluster();

            //fill in the info for this cluster (automatically)
            Composition comp = currentcluster.composition;

            //need to Invoke here since this action crosses threads
            if (IsHandleCreated == true)
                this.Invoke((MethodInvoker)delegate()
                {
                    ignoreinfochange = true;
                    // Example: with Mode BeforeAfter and only Show_After set, the text is "Mode:
                    // Before After\n", then the "Offset: …" line, then "After\n". A mode other
                    // than the three listed leaves "Mode: " directly followed by the offset line.
                    txtAnnotation.Text = "Mode: " +
                        ((comp.Mode == ComparisonModes.CurrentOnly) ? "Only Current\n" : "") +
                        ((comp.Mode == ComparisonModes.BeforeAfter) ? "Before After\n" : "") +
                        ((comp.Mode == ComparisonModes.BeforeCurrentAfter) ? "Before, Current, After\n" : "") +
                        ((comp.SeparateViewports_Use) ? "Separate Viewports\n" : "") +
                        ((comp.Intervals_Use) ? "Intervals: " + comp.Intervals_Count + "\n" : "") +
                        "Offset: " + comp.Compare_Offset.ToStringFormatted() + "\n" +
                        ((comp.Show_After == true) ? "After\n"  : "" )+                  
                        ((comp.Show_Diff_AfterBefore == true) ? "After - Before\n"  : "" )+                  
                        ((comp.Show_Diff_BeforeAfter == true) ? "Before - After\n"  : "" )+                  
                        ((comp.Show_End == true) ? "End\n"  : "" )+                  
                        ((comp.Show_Intersect_BeforeAfter == true) ? "Before intersect After\n"  : "" )+                  
                        ((comp.Show_Provenance == true) ? "Provenance\n"  : "" )+                  
                        "";
                    ignoreinfochange = false;
                });

            // Polls every 10 ms so that SetCluster is never called while a render is in progress.
            while (viewer.CurrentlyRendering == true)
                System.Threading.Thread.Sleep(10);

            viewer.SetCluster(timeline.GetCurrentLayer(), currentcluster);
        }

        /// <summary>
        /// Handler for edits to the name box, the annotation box and the composition preset.
        /// Programmatic refreshes and the case where no cluster has been loaded yet are ignored.
        /// Otherwise, when a preset value is selected, the combo box text is reset to its
        /// placeholder.
        /// </summary>
        protected void UpdateClusterInfo()
        {
            if (ignoreinfochange == true)
                return;

            if (currentcluster == null)
                return;

            if (cboComposition.SelectedValue != null)
                cboComposition.Text = "Composition Presets";
        }

        /// <summary>
        /// Runs before the focused control sees the key. It always passes on to the base
        /// implementation and returns its result, so these shortcuts do not consume the key.
        /// Because `keyData` includes modifier flags, Shift+Left matches no case here.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if ((msg.Msg == WM_KEYDOWN || msg.Msg == WM_SYSKEYDOWN)) //decide if a key has been downed
            {
                switch (keyData)
                {
                    case Keys.Left: //previous step
                        // The arrow keys only request a step. The playback thread performs it once
                        // the viewer is ready.
                        deltai = -1;
                        break;
                    case Keys.Right: //next step
                        deltai = 1;
                        break;
                    case Keys.Space: //spacebar
                        // Space starts normal play only from Stop. From any playing state,
                        // including fast or reverse, it stops playback.
                        if (PlayState == PlayStates.Stop)
                            UpdatePlayState(PlayStates.Play);
                        else
                            UpdatePlayState(PlayStates.Stop);
                        break;
                     // F3 resizes the form by the difference between the requested and current
                     // viewer size. Example: with a viewer 800 px wide in a 1280 px form, entering
                     // 1024 sets the form width to 1504. Cancelling, or entering text that is not
                     // an integer, leaves the size unchanged.
                     case Keys.F3: //set viewport size
                        string x = "" + viewer.Width;
                        string y = "" + viewer.Height;
                        if (InputBox.Show("Enter Size", "Width", ref x) == DialogResult.Cancel)
                            break;
                        int w;
                        if (int.TryParse(x, out w) == false)
                            break;
                        if (InputBox.Show("Enter Size", "Height", ref y) == DialogResult.Cancel)
                            break;
                        int h;
                        if (int.TryParse(y, out h) == false)
                            break;
                        Size = new Size(Width + (w-viewer.Width), Height + (h-viewer.Height));
                        break;
                    case Keys.P:
                        // The four prompts edit the static settings in place, one after another.
                        // Cancelling a prompt skips the remaining ones, but any values already
                        // confirmed are kept.
                        if (InputBox.Show("Easing Speed Normal", "Easing Speed Normal", ref EaseSpeed) == DialogResult.Cancel)
                            break;
                        if (InputBox.Show("Easing Speed Fast", "Easing Speed Fast", ref EaseSpeedFast) == DialogResult.Cancel)
                            break;
                        if (InputBox.Show("MS Delay Normal", "MS Delay Normal", ref PlayDelay) == DialogResult.Cancel)
                            break;
                        if (InputBox.Show("MS Delay Fast", "MS Delay Fast", ref PlayDelayFast) == DialogResult.Cancel)
                            break;
                        break;
                    case Keys.F4: //capture image sequence (entire history) to png file
                        SnapshotSequence();
                        break;
                    case Keys.F5: //cache all clusters' framebuffer to make snapshot work faster
                        timeline.GetCurrentLayer().CacheViewables(0);
                        break;
                    case Keys.F6:
                        // F6 prints the viewer's and the form's client rectangles in screen
                        // coordinates, plus the system frame and border metrics, for sizing
                        // captures.
                        Rectangle sb = viewer.RectangleToScreen(viewer.ClientRectangle);
                        Console.WriteLine("Viewer Coords: "+sb.Left+" "+sb.Top+" "+sb.Width+" "+sb.Height);
                        sb = this.RectangleToScreen(this.ClientRectangle);
                        Console.WriteLine("Window Coords: " + sb.Left + " " + sb.Top + " " + sb.Width + " " + sb.Height);
                        Console.WriteLine("FrameBorderSize: " + SystemInformation.FrameBorderSize.Width + " "+ SystemInformation.FrameBorderSize.Height);
                        Console.WriteLine("CaptionHeight: " + SystemInformation.CaptionHeight);
                        Console.WriteLine("BorderWidth: " + SystemInformation.BorderSize.Width + " " + SystemInformation.BorderSize.Height);
                        Console.WriteLine("Border3DWidth: " + SystemInformation.Border3DSize.Width + " " + SystemInformation.Border3DSize.Height);
                        break;
                    // F7 works like F3 but targets the form's client area. Example: with a form
                    // 1280 px wide and a client area 1264 px wide, entering 1024 sets the form
                    // width to 1280 + (1024 − 1264) = 1040.
                    case Keys.F7: //set window size
                        x = "" + ClientRectangle.Width;
                        y = "" + ClientRectangle.Height;
                        if (InputBox.Show("Enter Size", "Width", ref x) == DialogResult.Cancel)
                            break;
                        if (int.TryParse(x, out w) == false)
                            break;
                        if (InputBox.Show("Enter Size", "Height", ref y) == DialogResult.Cancel)
                            break;
                        if (int.TryParse(y, out h) == false)
                            break;
                        Size = new Size(Width + (w - ClientRectangle.Width), Height + (h - ClientRectangle.Height));
                        break;
                    case Keys.F8: //capture image sequence of rotations only (current cluster)
                        SnapshotRotSequence();
                        break;
                }
                
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Saves one image per cluster. It caches frames for the clusters in the viewing window
        /// first, then a worker thread turns easing off, moves to the first cluster and saves an
        /// image after each finished render. The worker stops when stepping no longer changes the
        /// current cluster, then restores easing. With clusters A, B, C: save A, step to B; save B,
        /// step to C; save C, step stays on C, so the loop ends after three images.
        /// </summary>
        private void SnapshotSequence()
        {
            if (InputBox.Show("Enter filename prefix", "Enter filename prefix", ref snapfilename) == DialogResult.Cancel)
                return;

            // This check runs after the prompt, so a second press still asks for a prefix before
            // it is refused.
            if (snapshotting == true)
            {
                Console.WriteLine("already going!");
                return;
            }

            snapshotting = true;

            Console.WriteLine("caching...");
            //cache framebuffers from all of the clusters within the viewing window
            int start0 = timeline.GetIndex0ViewWindowStart();
            int end0 = timeline.GetIndex0ViewWindowEnd();
            int start = hist.CurrentLevel.Val.GetClusterIndex(start0);
            // Cluster indices of the viewing window's bounds. The window holds its end cluster,
            // and CacheViewables takes an exclusive end, hence the +1.
            int end = hist.CurrentLevel.Val.GetClusterIndex(end0);
            timeline.GetCurrentLayer().CacheViewables(200, start, end + 1);

            Console.WriteLine("done");

            new Thread(new ThreadStart(delegate()
            {

                //turn off easing during this snapshot sequence
                bool oldease = viewer.ViewEasing.Get();
                viewer.ViewEasing.Set(false);

                // Capture starts from the first cluster of the timeline, not from the start of the
                // viewing window.
                timeline.CurrentToFirst();

                while (viewer.HasRendered == false || viewer.IsRendering == true || viewer.CameraReady == false)
                    System.Threading.Thread.Sleep(10);

                //step through clusters
                Cluster c = null;
                Cluster cprev = null;
                Console.WriteLine("capturing...");
                // Clusters are compared by reference. When CurrentToNext leaves the same cluster
                // current, the comparison with `cprev` ends the loop.
                while ((c = timeline.GetCurrentCluster()) != cprev)
                {
                    viewer.SaveSnapshot(snapfilename);
                    cprev = c;

                    timeline.CurrentToNext();

                    // Gives the step a moment to take effect before the render flags are polled.
                    System.Threading.Thread.Sleep(50);
                    while (viewer.HasRendered == false || viewer.IsRendering == true || viewer.CameraReady == false)
                        System.Threading.Thread.Sleep(10);
                }

                Console.WriteLine("done with capture");

                snapshotting = false;

                //turn easing back on
                viewer.ViewEasing.Set(oldease);
            })).Start();
        }

        /// <summary>
        /// Saves one image per orbit step around the current target. It switches the main viewer to
        /// the user camera and saves that camera's starting pose. Before each step it restores the
        /// start pose and orbits by the total angle `rotstepsize*(i+1)`, so each pose is computed
        /// from the original camera rather than from the previous pose. After the loop the camera
        /// is returned to the start pose and easing is restored.
        /// </summary>
        private void SnapshotRotSequence()
        {
            if (InputBox.Show("Enter filename prefix", "Enter filename prefix (degrees)", ref snapfilename) == DialogResult.Cancel)
                return;

            if(InputBox.Show("Enter rotation", "Enter rotation step size (degrees)", ref rotstepsize) == DialogResult.Cancel)
                return;

            if (snapshotting == true)
            {
                Console.WriteLine("already going!");
                return;
            }

            // Set before the worker thread starts, so a repeated F8 press is refused immediately.
            snapshotting = true;
            // The orbit moves the user camera, so it is shown, as after a manual camera move.
            viewer.ViewSelection.Set(ViewSelections.User);

            new Thread(new ThreadStart(delegate() 
            {

                //turn off easing during this snapshot sequence
                bool oldease = viewer.ViewEasing.Get();
                viewer.ViewEasing.Set(false);

                CameraProperties origc = new CameraProperties();
                origc.Set(viewer.ViewUser);

                while (viewer.HasRendered == false || viewer.IsRendering == true || viewer.CameraReady == false)
                    System.Threading.Thread.Sleep(10);

                // Example: a step of 90 gives 4 iterations, saving images at 0, 90, 180 and 270
                // degrees. The last orbit, to 360 degrees, is rendered but not saved.
                float steps = 360 / rotstepsize;
                Console.WriteLine("capturing "+steps+" steps...");
                for (int i = 0; i < steps; i++)
                {
                    viewer.SaveSnapshot(snapfilename);
                    viewer.ViewUser.Set(origc);
                    viewer.ViewUser.OrbitTarget(rotstepsize*(i+1));
       
                    System.Threading.Thread.Sleep(10);
                    while (viewer.HasRendered == false || viewer.IsRendering == true || viewer.CameraReady == false)
                        System.Threading.Thread.Sleep(10);
                }

                Console.WriteLine("done with capture");
                viewer.ViewUser.Set(origc);

                snapshotting = false;

                //turn easing back on
                viewer.ViewEasing.Set(oldease);
            })).Start();
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // Key presses already marked handled do not reach the base handler or the KeyPress
            // event.
            if (e.Handled == false)
                base.OnKeyPress(e);
        }

        /// <summary>
        /// On OSX, each height change, such as entering full screen, gets a follow-up nudge of the
        /// width by 1 px, which is then restored. Setting Width inside this handler raises another
        /// resize, and the state machine uses that: the nudge lands in state 1, which restores the
        /// width and returns to state 0. Example: a resize from 1280x720 to 1440x900 records
        /// 1440x900 and sets the width to 1439; the next resize sets it back to 1440.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            if (ModelingHistory.OSX == false)
                return;

            switch (resizestate)
            {
                case -1: //initial state
                    lwidth = Width;
                    lheight = Height;
                   resizestate = 0;
                   break;
               case 0: //waiting for height to change (bugfix for OSX fullscreen window!)
                   if (Height != lheight)
                   {
                       resizestate = 1;
                       lwidth = Width; //new sizes to resist
                       lheight = Height;
                       //bug: when fullscreen, get weird GL error on resize
                       //update window size to match viewer so windows resizes properly
                       if (Width > 10) //last time width was 0
                           Width = lwidth - 1;
                       else
                           Width = lwidth + 1;
                   }
                   break;
               case 1: //resist width change for 1 cycle
                   Width = lwidth;
                   resizestate = 0;
                   break;
            }


        }

        private void First()
        {
            timeline.CurrentToFirst();
        }

        private void Last()
        {
            timeline.CurrentToLast();
        }

        /// <summary>
        /// Called by the Next button and by the playback thread, so it can run on either thread.
        /// </summary>
        private void Next()
        {
            timeline.CurrentToNext();
        }

        private void Prev()
        {
            timeline.CurrentToPrev();
        }

        /// <summary>
        /// Builds every control and nests them into the layouts. This must run before anything
        /// touches `viewer`, `timeline` or the buttons. Each dropdown filler runs after its button
        /// exists. The delegates that capture `timeline` run only later, after it has been assigned
        /// below.
        /// </summary>
        private void Initialize()
        {
            Text = "MeshFlow: Interactive Visualization of Mesh Construction Sequences";
            Left = WindowX;
            Top = WindowY;
            Width = WindowW;
            Height = WindowH;
            Icon = MiscFileIO.LoadIconResource("model.ico");

            ttBlank = new ToolTip();
            ttBlank.Hide(this);

            // The four row styles match the order in which the toolbar, viewer row, `viewerwindow`
            // and timeline are added at the end of this method.
            tlp = new TableLayoutPanel() { Dock = DockStyle.Fill, Padding = new Padding(0), Margin = new Padding(0), AutoSize = false,
            BackColor = Color.Black, ForeColor=Color.Black,
            ColumnCount = 1, RowCount = 4, CellBorderStyle=TableLayoutPanelCellBorderStyle.Single};
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlp.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));
            tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            tlpViewerCluster = new TableLayoutPanel() { Dock = DockStyle.Fill, Padding = new Padding(0), Margin=new Padding(0), AutoSize = false,BackColor=Color.Black,
            ColumnCount = 2, RowCount = 1 };
            tlpViewerCluster.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            tlpViewerCluster.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpViewerCluster.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // Starts at zero width inside the auto-size column, so the main viewer takes the whole
            // row until the panel's contents size it.
            tlpClusterInfo = new TableLayoutPanel() { Dock = DockStyle.Fill, Padding = new Padding(1,0,0,0), Margin = new Padding(0), AutoSize = false,BackColor=Color.Black,
            ColumnCount = 1, RowCount = 3, Width=0};
            tlpClusterInfo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            tlpClusterInfo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpClusterInfo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpClusterInfo.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            ToolStrip ts = new ToolStrip() { GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.Fill, RenderMode = ToolStripRenderMode.Professional };
            viewer = new ModelViewerControl(hist, true) { Dock = DockStyle.Fill, Padding = new Padding(0), Margin=new Padding(0),
            BackColor=Color.Black }; 
            viewer.SetRenderingTheme(RenderingThemes.Black);
            viewer.SetToolStrip(ts);
            
            viewerwindow = new ModelViewerControl(hist, false) { Dock = DockStyle.Fill, Padding = new Padding(0,0,0,0), Margin=new Padding(0)};
            // The viewing-window viewer hides the grid, the cluster info, time tags, the rotation
            // gizmo and selected vertices, and draws separate viewports.
            viewerwindow.RenderOptGrid.Set(false);
            viewerwindow.RenderOptClusterInfo.Set(false);
            viewerwindow.RenderOptTTags.Set(false);
            viewerwindow.RenderOptRotationGizmoOpt.Set(false);
            viewerwindow.RenderOptSeparateViewports.Set(true);
            viewerwindow.RenderOptSelectedVerts.Set(false);
            viewerwindow.SmoothView(new Vec3f(), new Quatf(0.73907f, -0.53697f, -0.23907f, -0.32906f), 10.53924f, true);

            ////WINDOW/////
            tsbFirstStep = CreateToolStrip_Image("first.png", "First", delegate(object c, EventArgs e) { First(); });
            tsbPrevStep = CreateToolStrip_Image("prev.png", "Prev", delegate(object c, EventArgs e) { Prev(); });
            tsbNextStep = CreateToolStrip_Image("next.png", "Next", delegate(object c, EventArgs e) { Next(); });
            tsbLastStep = CreateToolStrip_Image("last.png", "Last", delegate(object c, EventArgs e) { Last(); });
            tsbPlayFastRevSteps = CreateToolStrip_Image("playfastrev.png", "Play Fast Reverse", delegate(object c, EventArgs e) { UpdatePlayState(PlayStates.PlayFastRev); });
            // These buttons have empty labels. All toolbar buttons here show only their image and
            // have blank tooltips.
            tsbPlayRevSteps = CreateToolStrip_Image("playrev.png", "", delegate(object c, EventArgs e) { UpdatePlayState(PlayStates.PlayRev); });
            tsbPauseSteps = CreateToolStrip_Image("pause.png", "", delegate(object c, EventArgs e) { UpdatePlayState(PlayStates.Stop); });
            tsbPlaySteps = CreateToolStrip_Image("play.png", "", delegate(object c, EventArgs e) { UpdatePlayState(PlayStates.Play); });
            tsbPlayFastSteps = CreateToolStrip_Image("playfast.png", "", delegate(object c, EventArgs e) { UpdatePlayState(PlayStates.PlayFast); });

            tsbUnfilter = CreateToolStripDropDownButton_Image("unfilter.png", "Unfilter", new ToolStripItem[0]);
            tsbFilter = CreateToolStripDropDownButton_Image("filter.png", "Filter", new ToolStripItem[0]);
            // Must follow the creation of `tsbFilter`, which it fills with one toggle per
            // registered filter.
            FillFilterDropDown();

            tsbShowVTags = CreateToolStrip_Text("Show Selected Vertices VTags", delegate(object c, EventArgs e) { viewer.RenderOptVTags.Toggle(); });
            // Sets the initial check state here; the handlers attached in the constructor keep it
            // in sync when the option changes elsewhere.
            tsbShowVTags.Checked = viewer.RenderOptVTags;
            tsbShowTTags = CreateToolStrip_Text("Show Time Tags", delegate(object c, EventArgs e) { viewer.RenderOptTTags.Toggle(); });
            tsbShowTTags.Checked = viewer.RenderOptTTags;
            tsbTag = CreateToolStripDropDownButton_Image("tag.png", "Tags", new ToolStripItem[] {
                tsbShowVTags,
                tsbShowTTags,
                CreateToolStrip_Text("Highlight by VTag", delegate(object c, EventArgs e) {
                    string x = "Enter VTag";
                    // If the user confirms without editing, the default prompt text itself is used
                    // as the tag.
                    if(InputBox.Show("Highlight by VTag", "Enter VTag", ref x) == DialogResult.Cancel)
                        return;
                    hist.HighlightByVTag(x, HighlightColors.Red);
                }),
                new ToolStripSeparator(),
                CreateToolStrip_Text("Add VTag to Highlighted Vertices", delegate(object c, EventArgs e) {
                    string x = "New VTag";
                    if(InputBox.Show("Add VTag: Highlighted Vertices", "Enter Tag", ref x) == DialogResult.Cancel)
                        return;
                    hist.AddVTag(null,x,AddVTagCriterion.Highlighted);
                }),
                CreateToolStripDropDownButton_Text("Add TTag", new ToolStripItem[] {
                                    CreateToolStrip_Text("Current View", delegate(object c, EventArgs e) {
                                        string x = "New TTag";
                                        if(InputBox.Show("Add TTag: Current View", "Enter Tag", ref x) == DialogResult.Cancel)
                                            return;
                                        // Tags only the current cluster, whereas "Viewing Window"
                                        // below tags the whole index range of the viewing window.
                                        hist.AddTTag(timeline.GetCurrentCluster(),x);
                                        //ttags changed event already fired
                                         }),
                                    CreateToolStrip_Text("Viewing Window", delegate(object c, EventArgs e) {
                                         string x = "New TTag";
                                         if(InputBox.Show("Add TTag: Viewing Window", "Enter Tag", ref x) == DialogResult.Cancel)
                                             return;
                                         hist.AddTTag(timeline.GetIndex0ViewWindowStart(),timeline.GetIndex0ViewWindowEnd(),x);
                                    })
                                }),
                new ToolStripSeparator(),
                CreateToolStrip_Text("Save VTags", delegate(object c, EventArgs e) { hist.SaveVTags("vtags.txt"); }),
                CreateToolStrip_Text("Load VTags", delegate(object c, EventArgs e) { hist.LoadVTags("vtags.txt"); })
            }); //end of tag

            tsbCluster = CreateToolStripDropDownButton_Image("cluster.png", "Cluster", new ToolStripItem[0]);
            tsbLoD = CreateToolStripDropDownButton_Image("lod.png", "Level of Detail", new ToolStripItem[0]);
            FillLoDDropDown();

            tsbInfo = CreateToolStripDropDownButton_Image("info.png", "Information", new ToolStripItem[]  {
                CreateToolStrip_Text("N-Grams", delegate(object c, EventArgs e) { hist.PrintTuplesInfo(hist.CurrentLevel.Val.GetClusters()); }),
                CreateToolStrip_Text("Camera", delegate(object c, EventArgs e) { 
                    //retrieve info from viewer window
                    CameraProperties camcur = viewer.GetCamera();
                    Console.WriteLine("Camera: {0} {1} {2} {3}", camcur.GetTarget().ToStringFormatted(), camcur.GetRotation().ToStringWXYZ(), camcur.GetDistance(), camcur.GetOrtho());
                }),
                CreateToolStrip_Text("Cluster Info", delegate(object c, EventArgs e) { 
                    //print history information for the first snapshot of the current cluster
                    Cluster cur = timeline.GetCurrentCluster();
                    // Only the first snapshot index of the current cluster is printed.
                    int histpos = cur.snapshots[0];
                    hist.PrintSnapshotInfo(histpos);
                }),
                CreateToolStrip_Text("Statistics Dump", delegate(object c, EventArgs e) { hist.StatisticsDump(); }),
                CreateToolStrip_Text("Print OTags in View Window", delegate(object c, EventArgs e) {
                    //get clusters from current level
                    int winstart0 = timeline.GetIndex0ViewWindowStart();
                    int winend0 = timeline.GetIndex0ViewWindowEnd();

                    // The cluster index range runs from winstart to winend, both inclusive,
                    // matching the loop below.
                    int winstart = hist.CurrentLevel.Val.GetClusterIndex(winstart0);
                    int winend = hist.CurrentLevel.Val.GetClusterIndex(winend0);

                    Console.WriteLine("{0}, {1}-{2}", hist.CurrentLevel.Val.Level, winstart0, winend0);
                    List<Cluster> curclusters = hist.CurrentLevel.Val.GetClusters();
                    for (int i = winstart; i <= winend; i++)
                    {
                        Console.WriteLine("{0}", curclusters[i].GetOTag());
                    }
                }),
                 CreateToolStrip_Text("Print Level Info", delegate(object c, EventArgs e) {
                     Console.WriteLine("Level: " + timeline.GetCurrentLayer().Level);
                     Console.WriteLine("Clusters: " + timeline.GetCurrentLayer().GetClusters().Count);
                }),
                CreateToolStrip_Text("Element Count", delegate(object c, EventArgs e) {
                    // Counts distinct vertices by walking the `attached` chain that starts at the
                    // first viewable and collecting every non-negative vertex uid into a set.
                    // Example: uids {3, 5, -1} and {5, 7} give a count of 3.
                    IndexedViewableAlpha[] viewables_selop = hist.GetViewables(timeline.GetCurrentCluster(), false, false, true, false);
                    IndexedViewableAlpha selop = viewables_selop[0];
                    HashSet<int> uniquevertuids = new HashSet<int>();
                    for(; selop!=null; selop=selop.attached)
                        foreach(int vuid in selop.VertUIDs)
                            if(vuid>=0)
                                uniquevertuids.Add(vuid);
                    Console.WriteLine("Verts: "+uniquevertuids.Count);
                })
            }
            );

            // Shows the viewing window as a before/after comparison in the main viewer without
            // moving the timeline. The next ClusterChange replaces it.
            tsbDiff = CreateToolStrip_Text("Diff", delegate(object c, EventArgs e) {
                Cluster comparecluster = new Cluster(timeline.GetIndex0ViewWindowStart(), timeline.GetIndex0ViewWindowEnd(),
                            "Diff", Composition.GetPreset(CompositionPresets.CompareBeforeAfter));
                viewer.SetCluster(timeline.GetCurrentLayer(), comparecluster);
            });

            timeline = Timeline.timeline; //singleton
            // InitializeControl runs before the timeline is docked and placed in the layout.
            timeline.InitializeControl();
            timeline.Dock = DockStyle.Fill;
            // Gives the timeline keyboard focus whenever the mouse enters it.
            timeline.MouseEnter += delegate(object c, EventArgs e) { timeline.Focus(); };
            timeline.Margin = timeline.Padding = new Padding(0,0,0,0);

            txtName = new TextBox() { Dock = DockStyle.Fill , 
            BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle};
            // All three info controls route their changes through UpdateClusterInfo, which ignores
            // the text writes made by ClusterChange.
            txtName.TextChanged += delegate(object c, EventArgs e) { UpdateClusterInfo(); };
            txtName.Margin = txtName.Padding = new Padding(0, 0, 0, 1);

            cboComposition = new ComboBox() { Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
            };
            cboComposition.Text = "Composition Presets";
            // The preset list is bound to every value of CompositionPresets.
            cboComposition.DataSource = Enum.GetValues(typeof(CompositionPresets));
            cboComposition.Margin = cboComposition.Padding = new Padding(1,0,1,1);
            cboComposition.SelectedValueChanged += delegate(object c, EventArgs e) { UpdateClusterInfo(); };

            txtAnnotation = new TextBox() { Dock = DockStyle.Fill, Multiline = true, WordWrap = true, ScrollBars = ScrollBars.Vertical,
            BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle};
            txtAnnotation.TextChanged += delegate(object c, EventArgs e) { UpdateClusterInfo(); };
            txtAnnotation.Margin = txtAnnotation.Padding = new Padding(0, 0, 0, 0);

            ts.Items.Add(new ToolStripSeparator());
            ts.Items.Add(tsbPlayFastRevSteps);
            ts.Items.Add(tsbPlayRevSteps);
            ts.Items.Add(tsbPauseSteps);
            ts.Items.Add(tsbPlaySteps);
            ts.Items.Add(tsbPlayFastSteps);
            ts.Items.Add(new ToolStripSeparator());
            ts.Items.Add(tsbFirstStep);
            ts.Items.Add(tsbPrevStep);
            ts.Items.Add(tsbNextStep);
            ts.Items.Add(tsbLastStep);
            ts.Items.Add(new ToolStripSeparator());

            ts.Items.Add(tsbFilter);
            ts.Items.Add(tsbTag);

            ts.Items.Add(tsbLoD);

            // The Diff and Information tools are added only in debug mode.
            if(ModelingHistory.DEBUGMODE == true)
                ts.Items.Add(tsbDiff);
            ts.Items.Add(new ToolStripSeparator());
            if(ModelingHistory.DEBUGMODE == true)
                ts.Items.Add(tsbInfo);


            // Fills the panel's three rows in order: name and preset (both auto size), then the
            // annotation box, which takes the remaining height.
            tlpClusterInfo.Controls.Add(txtName);
            tlpClusterInfo.Controls.Add(cboComposition);
            tlpClusterInfo.Controls.Add(txtAnnotation);                        
            
            tlpViewerCluster.Controls.Add(viewer);
            tlpViewerCluster.Controls.Add(tlpClusterInfo);

            // Added in row order of `tlp`: toolbar, viewer with info panel, `viewerwindow`,
            // timeline.
            tlp.Controls.Add(ts);
            tlp.Controls.Add(tlpViewerCluster);
            tlp.Controls.Add(viewerwindow);
            tlp.Controls.Add(timeline);
            Controls.Add(tlp);
        }

        /// <summary>
        /// Wraps the given items in a new dropdown for the dropdown-button helpers.
        /// </summary>
        private ToolStripDropDown CreateToolStripDropDown(ToolStripItem[] dropdownitems)
        {
            ToolStripDropDown tsdd = new ToolStripDropDown();
            tsdd.Items.AddRange(dropdownitems);
            return tsdd;
        }

        private ToolStripDropDownButton CreateToolStripDropDownButton_Image(string image, string label, ToolStripDropDown dropdown)
        {
            ToolStripDropDownButton tsdd = new ToolStripDropDownButton(label, MiscFileIO.LoadBitmapResource(image)) {
                DisplayStyle = ToolStripItemDisplayStyle.Image,
                DropDown = dropdown,
                ToolTipText = ""
            };
            return tsdd;
        }
        private ToolStripDropDownButton CreateToolStripDropDownButton_Image(string image, string label, ToolStripItem[] dropdownitems)
        {
            ToolStripDropDownButton tsdd = new ToolStripDropDownButton(label, MiscFileIO.LoadBitmapResource(image)) {
                DisplayStyle = ToolStripItemDisplayStyle.Image,
                DropDown = CreateToolStripDropDown(dropdownitems),
                ToolTipText = ""
            };
            return tsdd;
        }

        private ToolStripDropDownButton CreateToolStripDropDownButton_Text(string label, ToolStripItem[] dropdownitems)
        {
            ToolStripDropDownButton tsdd = new ToolStripDropDownButton(label)
            {
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                DropDown = CreateToolStripDropDown(dropdownitems),
                ToolTipText = ""
            };
            return tsdd;
        }

        private ToolStripButton CreateToolStrip_Image(string image, string label, EventHandler clickaction)
        {
            ToolStripButton tsb = new ToolStripButton(label, MiscFileIO.LoadBitmapResource(image));
            tsb.DisplayStyle = ToolStripItemDisplayStyle.Image;
            tsb.Click += clickaction;
            tsb.ToolTipText = "";
            return tsb;
        }

        /// <summary>
        /// Binds a button two ways to a bool property. A click flips the value; if Set throws, an
        /// error box is shown, the exception is logged and the old value is written back. Changes
        /// made elsewhere update the check mark, and since CheckOnClick stays off, the property
        /// alone drives it.
        /// </summary>
        private ToolStripButton CreateToggleToolStrip_Text(string label, Property<bool> ToggleProperty)
        {
            ToolStripButton tsb = new ToolStripButton(label);
            tsb.Checked = ToggleProperty.Val;
            tsb.Click += delegate(object c, EventArgs e) {
                bool oldval = ToggleProperty.Val;
                try
                {
                    ToggleProperty.Set(!oldval);
                }
                catch(Exception ex)
                {
                    MessageBox.Show("Cannot toggle: "+label, "MeshFlow", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Console.WriteLine("Exception caught trying to toggle: " + label);
                    Console.WriteLine(ex);
                    ToggleProperty.Set(oldval);
                }
            };
            tsb.ToolTipText = "";

            ToggleProperty.PropertyChanged += delegate(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                Property<bool> a = (Property<bool>)sender;
                // Writes the check state only when it differs, to avoid redundant updates.
                if (a.Val != tsb.Checked)
                    tsb.Checked = a.Val;
            };

            return tsb;
        }

        private ToolStripButton CreateToolStrip_Text(string label, EventHandler clickaction)
        {
            return CreateToolStrip_Text(label, clickaction, false, false);
        }

        /// <summary>
        /// `checkonclick` lets the button toggle its own check state; the shorter overload creates
        /// a plain button with both flags off.
        /// </summary>
        private ToolStripButton CreateToolStrip_Text(string label, EventHandler clickaction, bool checkonclick, bool ischecked)
        {
            ToolStripButton tsb = new ToolStripButton(label);
            tsb.CheckOnClick = checkonclick;
            tsb.Checked = ischecked;
            tsb.Click += clickaction;
            tsb.ToolTipText = "";
            return tsb;
        }

        /// <summary>
        /// Builds one bound toggle per filter, in the order `hist.Filters` enumerates them, and
        /// replaces any items already in the menu.
        /// </summary>
        private void FillFilterDropDown()
        {
            List<ToolStripItem> filterlist = new List<ToolStripItem>();
            foreach (Filtering f in hist.Filters)
                filterlist.Add(CreateToggleToolStrip_Text(f.Label, f.Enabled));

            tsbFilter.DropDownItems.Clear();
            tsbFilter.DropDownItems.AddRange(filterlist.ToArray());
        }

        /// <summary>
        /// Lists levels from highest to lowest: with three levels the items read "2:…", "1:…",
        /// "0:…". A click parses the number back from the item's text and sets that level, which
        /// raises the level-change handler. The check mark is then restored for the current level.
        /// </summary>
        private void FillLoDDropDown()
        {
            tsbLoD.DropDownItems.Clear();
            for (int i = hist.ClusteringLayerLevels.Count - 1; i >= 0; i--)
            {
                // Copied into a local inside the loop so that each item's label uses its own
                // level's name.
                string localname = hist.ClusteringLayerNames[i];
                tsbLoD.DropDownItems.Add(CreateToolStrip_Text("" + i + ":" + localname, delegate(object o, EventArgs e)
                {
                    string name = ((ToolStripButton)o).Text;
                    int levelint = int.Parse(name.SplitOnce(':')[0]);
                    hist.CurrentClusteringLayerLevel_Set(levelint);
                }));
            }

            SelectLoDInDropDown();
        }

        /// <summary>
        /// Sets the state the playback thread reads on its next pass and chooses the viewer's
        /// easing speed. Both fast states use the fast speed, and all other states, including Stop,
        /// use the normal speed. Exactly one of the five play buttons ends up checked.
        /// </summary>
        private void UpdatePlayState(PlayStates newstate)
        {
            PlayState = newstate;

            if (PlayState == PlayStates.PlayFast || PlayState == PlayStates.PlayFastRev)
                viewer.EaseSpeed = EaseSpeedFast;
            else
                viewer.EaseSpeed = EaseSpeed;

            tsbPlaySteps.Checked = PlayState == PlayStates.Play;
            tsbPlayFastSteps.Checked = PlayState == PlayStates.PlayFast;
            tsbPlayRevSteps.Checked = PlayState == PlayStates.PlayRev;
            tsbPlayFastRevSteps.Checked = PlayState == PlayStates.PlayFastRev;
            tsbPauseSteps.Checked = PlayState == PlayStates.Stop;
        }


    }
}
