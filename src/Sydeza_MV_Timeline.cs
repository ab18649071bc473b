/*
 * A WinForms control that draws the modeling history as a horizontal strip of clusters from the
 * current clustering level. The user can scrub a current time and adjust a view window over it.
 * Positions are held as snapshot indices (i0), mapped to cluster indices through clustering and
 * then to pixels through indsub, xmult and xleft, which SetupViewMapping sets. Property-change
 * handlers on the current time, the window bounds, the mode, the level and filter re-evaluation
 * chain CacheFiltered, UpdateConstraints, SetupViewMapping and RefreshControl. OnPaint copies a
 * background bitmap that is rebuilt only when redrawcache is set, then overlays the
 * current-cluster marker. Filtered clusters, cached in isfiltered, are drawn dark and skipped when
 * snapping the current time or choosing interval ticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.ComponentModel;

using Common.Libs.MiscFunctions;
using Common.Libs.ParallelFunctions;

namespace ModelingViewer
{
	public class Timeline : Control
	{
		#region Global Access

		public static Timeline timeline = null;

		#endregion

		#region Events

		public delegate void Index0CurrentChangedHandler(bool click);

		public event Index0CurrentChangedHandler Index0CurrentChanged;
		/// <summary>
		/// Handlers receive true while a mouse drag state is active and false for keyboard, wheel
		/// or programmatic changes.
		/// </summary>
		public void FireIndex0CurrentChangedHandler()
		{
			if (Index0CurrentChanged != null) Index0CurrentChanged(mousestate != MouseStates.Nothing);
		}

		#endregion

		#region Controls

		/// <summary>
		/// The mode handler remaps the view, and the tickInterval handler forces the background to
		/// be redrawn. Local mode ticks every cluster and Global mode every 100.
		/// </summary>
		public void ToggleMode()
		{
			switch (mode.Val)
			{
				case TimelineModes.Global:
					mode.Set(TimelineModes.Local);
					tickInterval.Set(1);
					break;

				case TimelineModes.Local:
					mode.Set(TimelineModes.Global);
					tickInterval.Set(100);
					break;

				default:
					throw new Exception("Unhandled mode!");
			}
		}

		/// <summary>
		/// Snaps the current time to the nearest unfiltered cluster. If every cluster is filtered
		/// the search gives -1, and the last cluster is returned instead.
		/// </summary>
		public Cluster GetCurrentCluster()
		{
			var ci = SnapIndex0ToUnfilteredCluster(i0Current.Val);
			if (ci == -1)
				return lstClusters[indmax]; //give back final
			return lstClusters[ci];
		}

		public Cluster GetViewWindowCluster()
		{
			return new Cluster(i0WindowMin.Val, i0WindowMax.Val, "Intervals", Composition.GetPreset(CompositionPresets.Intervals), GetViewWindowIntervals());
		}

		/// <summary>
		/// Collects the unfiltered cluster indices between the window ends and keeps at most
		/// intervalcount of them, spread evenly, returning their start snapshots. With no
		/// unfiltered cluster it returns only the start of the current time's cluster.
		/// </summary>
		public int[] GetViewWindowIntervals()
		{
			var intindices = new List<int>();
			var indmin = clustering.GetClusterIndex(i0WindowMin.Val);
			var indmax = clustering.GetClusterIndex(i0WindowMax.Val);
			for (var i = indmin; i <= indmax; i++)
			{
				if (isfiltered[i])
					continue;
				intindices.Add(i);
			}

			var count = intindices.Count;
			if (count == 0)
				return new[] { SnapIndex0ToClusterIndex0Start(i0Current.Val) };

			var icount = Math.Min(count, intervalcount);
			var intervalindices = new int[icount];
			for (var i = 0; i < icount; i++)
			{
				// Spreads picks over the list: with count 10 and icount 4, z = i*9/3 gives 0, 3,
				// 6, 9. When icount is 1 the division is 0/0, giving NaN with an unspecified int
				// cast, and the Max clamps that case to 0.
				var z = (int)((float)i * (count - 1) / (icount - 1));
				z = Math.Max(0, z);
				var cluster = lstClusters[intindices[z]];
				intervalindices[i] = cluster.start;
			}

			return intervalindices;
		}

		public Clustering GetCurrentLayer()
		{
			return clustering;
		}

		public int GetIndex0ViewWindowStart()
		{
			return i0WindowMin.Val;
		}

		public int GetIndex0ViewWindowEnd()
		{
			return i0WindowMax.Val;
		}

		public int GetIndex0Current()
		{
			return i0Current.Val;
		}

		/// <summary>
		/// Searches forward from the window start for the first unfiltered cluster; nothing changes
		/// if none is found. The i0Current handler then redraws and notifies listeners.
		/// </summary>
		public void CurrentToFirst()
		{
			var ind = SnapIndex0ToUnfilteredCluster(i0WindowMin.Val, 1);
			if (ind == -1)
				return;
			i0Current.Set(lstClusters[ind].start);
		}

		public void CurrentToLast()
		{
			var ind = SnapIndex0ToUnfilteredCluster(i0WindowMax.Val, -1);
			if (ind == -1)
				return;
			i0Current.Set(lstClusters[ind].start);
		}

		/// <summary>
		/// Starts searching one snapshot past the current cluster's end. Because the index is
		/// clamped to the last snapshot, at the end of history the search can land on the current
		/// cluster again.
		/// </summary>
		public void CurrentToNext()
		{
			var ind = clustering.GetClusterIndex(i0Current.Val);
			ind = SnapIndex0ToUnfilteredCluster(lstClusters[ind].end + 1, 1);
			if (ind == -1)
				return;
			i0Current.Set(lstClusters[ind].start);
		}

		/// <summary>
		/// Mirror of CurrentToNext: searches backward from one snapshot before the current
		/// cluster's start.
		/// </summary>
		public void CurrentToPrev()
		{
			var ind = clustering.GetClusterIndex(i0Current.Val);
			ind = SnapIndex0ToUnfilteredCluster(lstClusters[ind].start - 1, -1);
			if (ind == -1)
				return;
			i0Current.Set(lstClusters[ind].start);
		}

		#endregion

		#region Global Data

		/// <summary>
		/// Groups the two window bounds so mouse handlers can defer their change events together
		/// during a right-button drag.
		/// </summary>
		public PropertyBag ViewWindowProperties;
		public PropertyBool RenderOptDrawTicks = new PropertyBool("Draw Ticks", false);

		protected Property<TimelineModes> mode = new Property<TimelineModes>("Mode", TimelineModes.Global);

		//Brushes used  
		protected Brush brBackground = new SolidBrush(Color.FromArgb(0, 0, 0));
		protected Brush brTimeline = new SolidBrush(Color.FromArgb(128, 128, 128));
		protected Brush brWindow = new SolidBrush(Color.FromArgb(255, 255, 255));
		protected Brush brTicks = new SolidBrush(Color.FromArgb(192, 192, 192));
		protected Pen pnThumbTick = new Pen(Color.FromArgb(255, 255, 255));
		protected Brush brFiltered = new SolidBrush(Color.FromArgb(64, 64, 64));
		/// <summary>
		/// Alpha 128 lets the background show through the current-time marker that OnPaint draws on
		/// top.
		/// </summary>
		protected Brush brCurrentTime = new SolidBrush(Color.FromArgb(128, 255, 255, 0));
		protected Brush brLoD = new SolidBrush(Color.FromArgb(255, 255, 255));
		protected Brush brLoDDark = new SolidBrush(Color.FromArgb(64, 64, 64));
		#endregion

		protected bool Initialized = false;

		#region Constructor

		/// <summary>
		/// The window starts covering the whole history, with the current time at its start.
		/// i0Current is built from the window values, so the window properties must exist first.
		/// CacheFiltered runs before any handler is attached, so clustering, lstClusters and
		/// isfiltered are ready for the first mapping.
		/// </summary>
		public Timeline(ModelingHistory history)
		{
			this.history = history;

			i0min = 0;
			i0max = history.SnapshotCount - 1;
			indmin = 0;

			i0WindowMin = new PropertyConstrainedInt("Window Min", i0min, i0min, i0min);
			i0WindowMax = new PropertyConstrainedInt("Window Max", i0max, i0min, i0max);
			i0Current = new PropertyConstrainedInt("Current Time", i0WindowMin.Val, i0WindowMin.Val, i0WindowMax.Val);
			tickInterval = new PropertyConstrainedInt("Tick Interval", 100, 1, int.MaxValue);

			intervalcount = Composition.GetPreset(CompositionPresets.Intervals).Intervals_Count;

			CacheFiltered();

			mode.PropertyChanged += (object c, PropertyChangedEventArgs e) =>
			{
				SetupViewMapping(); RefreshControl();
			};

			i0Current.PropertyChanged += (object c, PropertyChangedEventArgs e) =>
			{
				UpdateConstraints(); RefreshControl(); FireIndex0CurrentChangedHandler();
			};

			i0WindowMin.PropertyChanged += (object c, PropertyChangedEventArgs e) =>
			{
				UpdateConstraints(); SetupViewMapping(); RefreshControl();
			};

			i0WindowMax.PropertyChanged += (object c, PropertyChangedEventArgs e) =>
			{
				UpdateConstraints(); SetupViewMapping(); RefreshControl();
			};

			// A level change first replaces clusters and filter flags, then remaps, because
			// SetupViewMapping reads indmax and drawing reads isfiltered.
			history.CurrentLevel.PropertyChanged += (object c, PropertyChangedEventArgs e) =>
			{
				CacheFiltered(); SetupViewMapping(); RefreshControl(); FireIndex0CurrentChangedHandler();
			};

			history.Filters.Reevaluated += () =>
			{
				CacheFiltered(); SetupViewMapping(); RefreshControl(); FireIndex0CurrentChangedHandler();
			};

			tickInterval.PropertyChanged += (object c, PropertyChangedEventArgs e) =>
			{ 
				redrawcache = true;
				RefreshControl(); 
			};

			ViewWindowProperties = new PropertyBag(i0WindowMin, i0WindowMax);
		}

		/// <summary>
		/// Must be called before any redraw: CreateHandle gives Invoke in RefreshControl a window
		/// to marshal to, and Initialized is set last to open that gate.
		/// </summary>
		public void InitializeControl()
		{
			//force creation of the handle for the control
			CreateHandle();

			//to avoid redraw flicker
			this.DoubleBuffered = true;

			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

			//the minimum needed for bounds...
			this.MinimumSize = new Size(50, 50);

			SetupCache();

			Initialized = true;
		}

		#endregion

		#region 'Constants'

		private enum MouseStates
		{
			Nothing,
			Scrubbing,
			MovingWindowStart,
			MovingWindowEnd,
			MovingWindow
		}

		#endregion

		#region Member Variables

		protected ModelingHistory history;

		/// <summary>
		/// i0min and i0max are the first and last snapshot. indmin stays 0, while indmax is the
		/// last cluster index and is reset by CacheFiltered.
		/// </summary>
		protected int i0min, indmin;
		protected int i0max, indmax;

		/// <summary>
		/// Upper bound on how many thumb ticks GetViewWindowIntervals returns, taken from the
		/// Intervals composition preset.
		/// </summary>
		protected int intervalcount;

		#region View Window

		//the i0 to be used as the start of the LoD visible window
		protected Property<int> i0WindowMin;

		//the i0 to be used as the end of the LoD visible window
		protected Property<int> i0WindowMax;

		#endregion

		#region Caching

		private Clustering clustering;

		/// <summary>
		/// Replaced together with clustering and isfiltered in CacheFiltered; isfiltered[k] belongs
		/// to lstClusters[k].
		/// </summary>
		private List<Cluster> lstClusters;

		protected bool[] isfiltered;

		//all drawing uses a cached bitmap, drawn into a PaintEvent, and only regenerated if redrawcache == true
		private bool redrawcache = true;
		private Bitmap bmpCached = null;
		private Graphics gCached = null;

		#endregion

		#region Current Time

		//the current time, used for drawing the indicator and scrubbing functionality
		protected Property<int> i0Current;

		#endregion

		#region Misc Data

		//state and automata for mouse input
		private MouseStates mousestate = MouseStates.Nothing;
		/// <summary>
		/// Previous pointer position, used to compute the dx that Local-mode edge dragging treats
		/// as a number of clusters.
		/// </summary>
		private int lastmx, lastmy;

		//guards against re-entering the mouse move handler
		private bool handlingmousemove = false;

		//clustering indices
		private float xleft, xright, xspan;
		/// <summary>
		/// xmult is pixels per cluster, and indsub is the cluster drawn at xleft.
		/// </summary>
		private float xmult;
		private int indsub, indspan, indend;

		//tick frequency
		protected Property<int> tickInterval;

		#endregion

		#endregion

		#region Member Functions

		#region Update Control and Cache

		/// <summary>
		/// Disposes and recreates the backing bitmap at the current size, so it also serves as the
		/// resize step, then remaps the view.
		/// </summary>
		private void SetupCache()
		{
			//always updates the cached buffer and transforms
			//this is necessary as this function is also the resize function

			if (gCached != null) gCached.Dispose();
			if (bmpCached != null) bmpCached.Dispose();
			bmpCached = new Bitmap(Width, Height);
			gCached = Graphics.FromImage(bmpCached);
			gCached.CompositingQuality = CompositingQuality.HighSpeed;
			gCached.SmoothingMode = SmoothingMode.HighSpeed;
			gCached.InterpolationMode = InterpolationMode.Bilinear;

			SetupViewMapping();

			//this would force the cached background to be regenerated
			redrawcache = true;
		}

		/// <summary>
		/// Makes each bound follow its neighbour so that window min ≤ current ≤ window max holds.
		/// With current 50 and window 10..80, window min may rise to 50, window max may fall to 50,
		/// and current stays within 10..80.
		/// </summary>
		private void UpdateConstraints()
		{
			((PropertyConstrained<int>)i0WindowMin).Maximum = i0Current.Val;
			((PropertyConstrained<int>)i0WindowMax).Minimum = i0Current.Val;
			((PropertyConstrained<int>)i0Current).Maximum = i0WindowMax.Val;
			((PropertyConstrained<int>)i0Current).Minimum = i0WindowMin.Val;
		}

		/// <summary>
		/// The left 40 pixels are kept for the level labels. For example, Width 560 gives xspan
		/// 501; in Global mode with indmax 100, indend 99 and indspan 100 give xmult 5.01, so
		/// cluster 99 sits at about x 536. Local mode spans only the clusters between the window
		/// ends.
		/// </summary>
		private void SetupViewMapping()
		{
			//this is only stored since cluster indices will be mapped in conjunction with a floating point control position
			xleft = 40;
			xright = Width - 20;
			xspan = xright - xleft + 1;

			//initialized with special case for global cluster view
			if (mode.Val == TimelineModes.Global)
			{
				indsub = 0;
				indend = Math.Max(indmax - 1, 0);
			}
			else
			{
				indsub = MapIndex0ToClusterIndex(i0WindowMin.Val);
				indend = ClampClusterIndex(MapIndex0ToClusterIndex(i0WindowMax.Val));
			}

			indspan = indend - indsub + 1;
			xmult = xspan / indspan;

			//this would force the cached background to be regenerated
			redrawcache = true;
		}

		/// <summary>
		/// Invoke runs Invalidate on the control's thread and waits for it; before
		/// InitializeControl there is no handle, so the call is skipped.
		/// </summary>
		private void RefreshControl()
		{
			if (!Initialized)
				return;

			Invoke((MethodInvoker)(() =>
			{
				Invalidate();
			}));
		}

		#endregion

		#region Events

		protected override void OnResize(EventArgs e)
		{
			//this is called when the control is first initialized
			SetupCache();
			base.OnResize(e);
		}

		/// <summary>
		/// Rebuilds in layers only when redrawcache is set: window block, thumb ticks, timeline
		/// bar, filtered clusters, optional ticks, then level labels. The local indmin and indmax
		/// hold the window's clusters, while this.indmin and this.indmax span all clusters.
		/// </summary>
		private Bitmap GetBackgroundBitmap()
		{
			if (!redrawcache && bmpCached != null)
				return bmpCached;

			//this is called when first initializing the control, in which case the cached image isn't ready yet
			if (bmpCached == null)
				SetupCache();

			gCached.FillRectangle(brBackground, 0, 0, Width, Height);

			var indmin = MapIndex0ToClusterIndex(i0WindowMin.Val);
			var indmax = MapIndex0ToClusterIndex(i0WindowMax.Val);
			var min = lstClusters[indmin].start;
			var max = lstClusters[indmax].end;
			// Extends the window block to the next cluster's start so that the last window cluster
			// gets its full width; at the final cluster its own end is used.
			if (indmax < this.indmax)
				max = lstClusters[indmax + 1].start;
			RenderIndex0Block(gCached, brWindow, min, max, 21);

			//active view window tick marks
			var intervalindices = GetViewWindowIntervals();
			foreach (var i0 in intervalindices)
			{
				RenderIndex0ThumbTick(gCached, pnThumbTick, i0, 25);
			}

			//main timeline
			RenderIndex0Block(gCached, brTimeline, i0min, i0max, 15);

			//render in filtered markers
			for (var i = this.indmin; i <= this.indmax; i++)
			{
				if (isfiltered[i])
					RenderClusterBlock(gCached, brFiltered, i, 15);
			}

			if (RenderOptDrawTicks)
			{
				var indmincontrol = MapControlToClusterIndex(0);
				// Aligns ticks to multiples of tickInterval; for example, with a leftmost cluster
				// of 137 and interval 100, ticks fall on 100, 200 and so on.
				indmincontrol -= indmincontrol % tickInterval.Val;
				var indmaxcontrol = MapControlToClusterIndex(Width);
				for (var i = indmincontrol; i <= indmaxcontrol; i += tickInterval.Val)
				{
					RenderIndex0Block(gCached, brTicks, lstClusters[i].start, lstClusters[i].start, 3);
				}
			}
			//render numbers
			gCached.FillRectangle(brBackground, 0, 0, 20, Height);
			var lod = history.CurrentClusteringLayerLevel_Get();
			RenderCenteredString(gCached, "" + (lod), brLoD, 10, Height / 2);
			if (clustering.Above != null)
				RenderCenteredString(gCached, "" + (lod + 1), brLoDDark, 10, Height / 2 - 13);
			if (clustering.Below != null)
				RenderCenteredString(gCached, "" + (lod - 1), brLoDDark, 10, Height / 2 + 13);

			redrawcache = false;
			return bmpCached;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			var g = e.Graphics;

			var back = GetBackgroundBitmap();
			g.DrawImageUnscaled(back, 0, 0);

			// If every cluster is filtered, ind is -1; the clamp in the mapping then draws a
			// one-pixel marker at the first cluster.
			var ind = SnapIndex0ToUnfilteredCluster(i0Current.Val);
			RenderClusterBlock(g, brCurrentTime, ind, 25);
		}

		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			// Returning true for Tab consumes it before focus navigation sees it.
			if ((msg.Msg == ViewerWindow.WM_SYSKEYDOWN) || (msg.Msg == ViewerWindow.WM_KEYDOWN))
			{
				switch (keyData)
				{
					case Keys.Tab:
						ToggleMode();
						return true;
				}
			}

			//leave everything else as-is
			return base.ProcessCmdKey(ref msg, keyData);
		}

		/// <summary>
		/// The left button scrubs. The right button moves whichever window edge is on the pointer's
		/// side of the current time, with the window events deferred until release. The trailing
		/// OnMouseMove applies the press position at once.
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
				mousestate = MouseStates.Scrubbing;

			if (e.Button == MouseButtons.Right)
			{
				//left of current means edit min
				if (e.X < MapIndex0ToControl(i0Current.Val))
					mousestate = MouseStates.MovingWindowStart;
				else
					mousestate = MouseStates.MovingWindowEnd;

				ViewWindowProperties.DeferPropertyChanged = true;
			}

			//re-caclulate current time according to mouse pointer
			OnMouseMove(e);
		}

		/// <summary>
		/// The state is reset before the trailing OnMouseMove, so that call only records the
		/// position. Clearing the deferral afterwards lets the held window changes go out.
		/// </summary>
		protected override void OnMouseUp(MouseEventArgs e)
		{
			mousestate = MouseStates.Nothing;

			//re-caclulate current time according to mouse pointer
			OnMouseMove(e);

			ViewWindowProperties.DeferPropertyChanged = false;
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			// A nested call while a move is being handled returns at once, without updating lastmx
			// and lastmy.
			if (handlingmousemove)
				return;

			handlingmousemove = true;

			var dx = e.X - lastmx;
			var dy = e.Y - lastmy;
			lastmx = e.X;
			lastmy = e.Y;

			switch (mousestate)
			{
				case MouseStates.Nothing:
					break;

				case MouseStates.Scrubbing:
					// Snaps to the start of the cluster under the pointer; the constraints on
					// i0Current keep it inside the window.
					i0Current.Set(MapControlToIndex0_ClusterStart(e.X));
					break;

				case MouseStates.MovingWindow:
					int indnew;
					if (dx < 0)
					{
						var i0min = this.i0WindowMin.Val;
						var indmin = MapIndex0ToClusterIndex(i0min);
						indnew = ClampClusterIndex(indmin + dx);
						var dind = indnew - indmin;

						var i0curr = this.i0Current.Val;

						this.i0WindowMin.SetWithoutEvent(lstClusters[indnew].start);
						this.i0Current.SetWithoutEvent(lstClusters[MapIndex0ToClusterIndex(i0curr) + dind].start);
						this.i0WindowMax.SetWithoutEvent(lstClusters[MapIndex0ToClusterIndex(i0WindowMax.Val) + dind].end);
					}
					else
					{
						var i0max = this.i0WindowMax.Val;
						var indmax = MapIndex0ToClusterIndex(i0max);
						indnew = ClampClusterIndex(indmax + dx);
						var dind = indnew - indmax;

						var i0curr = this.i0Current.Val;

						this.i0WindowMax.SetWithoutEvent(lstClusters[indnew].start);
						this.i0Current.SetWithoutEvent(lstClusters[MapIndex0ToClusterIndex(i0curr) + dind].start);
						this.i0WindowMin.SetWithoutEvent(lstClusters[MapIndex0ToClusterIndex(i0WindowMin.Val) + dind].end);
					}

					UpdateConstraints();
					SetupViewMapping();
					RefreshControl();
					FireIndex0CurrentChangedHandler();
					break;
				case MouseStates.MovingWindowStart:
					// In Global mode the edge follows the pointer absolutely; in Local mode each
					// pixel of motion moves the edge by one cluster.
					if (mode.Val == TimelineModes.Global)
					{
						i0WindowMin.Set(MapControlToIndex0_ClusterStart(e.X));
					}
					else
					{
						indnew = ClampClusterIndex(MapIndex0ToClusterIndex(i0WindowMin.Val) + dx);
						i0WindowMin.Set(lstClusters[indnew].start);
					}
					break;

				case MouseStates.MovingWindowEnd:
					if (mode.Val == TimelineModes.Global)
					{
						i0WindowMax.Set(MapControlToIndex0_ClusterEnd(e.X));
					}
					else
					{
						indnew = ClampClusterIndex(MapIndex0ToClusterIndex(i0WindowMax.Val) + dx);
						i0WindowMax.Set(lstClusters[indnew].start);
					}
					break;

				default:
					throw new Exception("Unimplemented MouseState " + mousestate);
			}

			handlingmousemove = false;
		}

		/// <summary>
		/// Acts only when a lower level exists. The right button resets the window to the whole
		/// history. The left button narrows the window to the current cluster through the next
		/// one's start (for example cluster 7 to the start of cluster 8), then drops one level,
		/// which triggers recaching.
		/// </summary>
		protected override void OnMouseDoubleClick(MouseEventArgs e)
		{
			if (clustering.Below == null)
				return;

			//if right-button, then revert back to default snapshot interval
			if (e.Button == MouseButtons.Right)
			{
				i0WindowMin.Set(i0min);
				i0WindowMax.Set(i0max);
			}

			//if left-button, either move down layer, or do nothing
			if (e.Button == MouseButtons.Left)
			{
				//has the side effect of adding/removing full groups
				var indmincurr = MapIndex0ToClusterIndex(i0Current.Val);
				var indmaxnew = ClampClusterIndex(MapIndex0ToClusterIndex(i0Current.Val) + 1);

				i0WindowMin.DeferPropertyChanged = true;
				i0WindowMin.Set(lstClusters[indmincurr].start);
				i0WindowMax.Set(lstClusters[indmaxnew].start);
				i0WindowMin.DeferPropertyChanged = false;

				history.CurrentLevel.Set(clustering.Below);
			}
		}

		/// <summary>
		/// Wheel up moves to the level above, wheel down to the level below, and a zero delta does
		/// nothing.
		/// </summary>
		protected override void OnMouseWheel(MouseEventArgs e)
		{
			if (e.Delta > 0)
				history.CurrentClusteringLayerLevel_Up();
			else if (e.Delta < 0)
				history.CurrentClusteringLayerLevel_Down();
		}

		#endregion

		#region Rendering Helper Functions

		protected void RenderCenteredString(Graphics g, string st, Brush brush, int x, int y)
		{
			var size = g.MeasureString(st, Font);
			var left = x - (int)(size.Width / 2);
			var top = y - (int)(size.Height / 2);
			g.DrawString(st, Font, brush, left, top);
		}

		protected int GetBlockLeft(int ind)
		{
			return (int)(MapClusterIndexToControl(ind));
		}

		/// <summary>
		/// Spans from this cluster's left edge to the next cluster's, plus one pixel, so that
		/// adjacent blocks touch.
		/// </summary>
		protected void RenderClusterBlock(Graphics g, Brush brush, int ind, int height)
		{
			var left = (int)(MapClusterIndexToControl(ind));
			var right = (int)(MapClusterIndexToControl(ind + 1));
			var top = (Height - height) / 2;
			var width = right - left + 1;
			g.FillRectangle(brush, left, top, width, height);
		}

		/// <summary>
		/// Both ends map through their clusters, so the block runs from the left edge of i0Left's
		/// cluster to the left edge of i0Right's cluster.
		/// </summary>
		protected void RenderIndex0Block(Graphics g, Brush brush, int i0Left, int i0Right, int height)
		{
			var left = (int)(MapIndex0ToControl(i0Left));
			var right = (int)(MapIndex0ToControl(i0Right));
			var top = (Height - height) / 2;
			var width = right - left + 1;

			//don't bother rendering blocks that won't be shown
			if (((left + width) < 0) || (left > Width)) return;

			g.FillRectangle(brush, left, top, width, height);
		}

		/// <summary>
		/// Draws a small caret centred over the cluster containing i0, using the next cluster's
		/// start to find the centre.
		/// </summary>
		protected void RenderIndex0ThumbTick(Graphics g, Pen pen, int i0, int height)
		{
			var cind = SnapIndex0ToClusterIndex0Start(i0);
			var cend = SnapIndex0ToNextClusterIndex0Start(i0);
			var left = (int)(MapIndex0ToControl(cind));
			var right = (int)(MapIndex0ToControl(cend));
			var center = (left + right) / 2;

			var xmin = center - 2;
			var xmax = center + 2;
			var top = (Height - height) / 2;
			var ytop = top - 2;
			var ybottom = top - 2;

			g.DrawLine(pen, xmin, ytop, center, top);
			g.DrawLine(pen, center, top, xmax, ybottom);
		}
		#endregion

		#region Mapping Functions

		public int ClampClusterIndex(int ind)
		{
			return Math.Max(indmin, Math.Min(lstClusters.Count - 1, ind));
		}

		public int ClampIndex0(int i0)
		{
			return Math.Max(i0min, Math.Min(i0max, i0));
		}

		public int SnapIndex0ToClusterIndex0Start(int i0)
		{
			return clustering.GetCluster(ClampIndex0(i0)).start;
		}

		public int SnapIndex0ToClusterIndex0End(int i0)
		{
			return clustering.GetCluster(ClampIndex0(i0)).end;
		}

		public int SnapIndex0ToNextClusterIndex0Start(int i0)
		{
			var ind = clustering.GetClusterIndex(ClampIndex0(i0));
			return lstClusters[ClampClusterIndex(ind + 1)].start;
		}

		/// <summary>
		/// Returns the nearer unfiltered cluster, with ties going to the later one. For example,
		/// from 10, candidates 8 and 12 give 12, and candidates 8 and 11 give 11. An unfiltered
		/// start returns itself.
		/// </summary>
		public int SnapIndex0ToUnfilteredCluster(int i0)
		{
			var indpre = SnapIndex0ToUnfilteredCluster(i0, -1);
			var indpost = SnapIndex0ToUnfilteredCluster(i0, 1);
			var ind = MapIndex0ToClusterIndex(i0);

			if (indpre == -1) return indpost;
			if (indpost == -1) return indpre;

			if (((ind - indpre) < (indpost - ind)))
				return indpre;
			return indpost;
		}

		/// <summary>
		/// Steps by delta from i0's cluster until an unfiltered cluster is found; it returns -1
		/// after leaving 0..indmax.
		/// </summary>
		public int SnapIndex0ToUnfilteredCluster(int i0, int delta)
		{
			//default search is i0 + delta, unless all clusters are filtered out, in which case -1 is returned
			var ind = MapIndex0ToClusterIndex(i0);
			while (ind >= indmin && ind <= indmax)
			{
				if (!isfiltered[ind])
					break;
				ind += delta;
			}

			if (ind < indmin || ind > indmax)
				return -1;

			return ind;
		}

		public float MapIndex0ToControl(int i0)
		{
			return MapClusterIndexToControl(MapIndex0ToClusterIndex(ClampIndex0(i0)));
		}

		public int MapIndex0ToClusterIndex(int i0)
		{
			return clustering.GetClusterIndex(ClampIndex0(i0));
		}

		/// <summary>
		/// Linear map from cluster index to pixels; with indsub 0 and xmult 5.01, cluster 10 maps
		/// to 40 + 50.1 = 90.1.
		/// </summary>
		public float MapClusterIndexToControl(int ind)
		{
			return (ClampClusterIndex(ind) - indsub) * xmult + xleft;
		}

		/// <summary>
		/// Inverse of MapClusterIndexToControl, truncated toward zero and clamped to a valid
		/// cluster.
		/// </summary>
		public int MapControlToClusterIndex(float x)
		{
			return ClampClusterIndex(((int)((x - xleft) / xmult)) + indsub);
		}

		public int MapControlToIndex0_ClusterStart(float x)
		{
			var ind = ClampClusterIndex(MapControlToClusterIndex(x));
			return lstClusters[ind].start;
		}

		public int MapControlToIndex0_ClusterEnd(float x)
		{
			var ind = ClampClusterIndex(MapControlToClusterIndex(x));
			return lstClusters[ind].end;
		}

		/// <summary>
		/// Reloads the current level's clusters and evaluates the filters once per cluster; each
		/// callback writes only its own slot of isfiltered. It must run before SetupViewMapping,
		/// which reads indmax.
		/// </summary>
		private void CacheFiltered()
		{
			clustering = history.CurrentLevel.Val;
			lstClusters = clustering.GetClusters();
			indmax = lstClusters.Count - 1;
			isfiltered = new bool[lstClusters.Count];
			lstClusters.EachInParallel((cluster, ind) =>
			{
				isfiltered[ind] = history.Filters.IsFiltered(cluster);
			});

			redrawcache = true;
		}
		#endregion

		#endregion
	}

	#region Modes

	/// <summary>
	/// Global maps every cluster across the control; Local maps only the clusters inside the view
	/// window.
	/// </summary>
	public enum TimelineModes
	{
		Global,
		Local
	}

	#endregion
}
