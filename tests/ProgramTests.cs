/*
 * Tests the viewer's timeline navigation, clustering levels, history loader, name and vertex
 * filters, and the timeline's coordinate mapping, each against a freshly loaded history. Most
 * tests load the example history or a history written from inline lines. They then run their
 * checks through WithTimeline, which installs a new Timeline in the static Timeline.timeline and
 * ends background threads afterwards even when an assertion fails. Walk turns repeated stepping
 * into the list of cluster starts visited, so navigation can be compared with plain index lists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Xunit;

namespace ModelingViewer.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void WindowStartsOnTopLevelFirstCluster()
        {
            // EndThreads sits in finally so the threads stop even when an assertion fails; the
            // using block has already disposed the window by then.
            try
            {
                var hist = TestSupport.LoadExample();
                Timeline.timeline = new Timeline(hist);
                using (var win = new ViewerWindow(hist))
                {
                    win.Show();
                    // DoEvents pumps pending window messages on this thread, so the shown window
                    // handles them before the asserts run.
                    System.Windows.Forms.Application.DoEvents();
                    Assert.True(win.Visible);
                    // The window is expected to open on the last clustering level in the list and
                    // on that level's first cluster.
                    var top = hist.ClusteringLayerLevels.Last();
                    Assert.Same(top, hist.CurrentLevel.Val);
                    Assert.Same(top.GetClusters()[0], Timeline.timeline.GetCurrentCluster());
                }
            }
            finally { TestSupport.EndThreads(); }
        }

        static void WithTimeline(ModelingHistory hist, Action<Timeline> body)
        {
            // The same timeline goes into the static and to the body, and is disposed when the
            // body returns or throws; EndThreads then stops the threads that poll
            // ModelingHistory.ENDING.
            try { using (var tl = Timeline.timeline = new Timeline(hist)) body(tl); }
            finally { TestSupport.EndThreads(); }
        }

        // the starts of the clusters visited by repeating step until it changes nothing
        static List<int> Walk(Timeline tl, Action first, Action step)
        {
            first();
            var seen = new List<int> { tl.GetCurrentCluster().start };
            // Each step is taken before its check, so the loop ends the first time a step leaves
            // the start unchanged. Stepping past either end must therefore stay put for Walk to
            // finish, and the repeated start is not added twice.
            for (step(); tl.GetCurrentCluster().start != seen.Last(); step())
                seen.Add(tl.GetCurrentCluster().start);
            return seen;
        }

        [Fact]
        public void SteppingVisitsOnlyUnfilteredClusters()
        {
            var hist = TestSupport.LoadExample();
            // At level 0 each cluster is one snapshot, so the expected cluster starts are plain
            // snapshot indices.
            hist.CurrentClusteringLayerLevel_Set(0);
            // The third argument true enables the filter from construction, so it applies as soon
            // as it is added to the history's set.
            var view = new FilteringNameStartsWith("Filter View Operations", "view", true);
            hist.Filters.AddFilters(new Filtering[] { view });
            var unviewed = Enumerable.Range(0, hist.SnapshotCount).Where(i => !hist.Snapshots[i].Operation.StartsWith("view")).ToList();
            WithTimeline(hist, tl =>
            {
                // Forward from the first unfiltered cluster must visit exactly the non-view
                // snapshots in order, and backward from the last must visit them reversed.
                Assert.Equal(unviewed, Walk(tl, tl.CurrentToFirst, tl.CurrentToNext));
                unviewed.Reverse();
                Assert.Equal(unviewed, Walk(tl, tl.CurrentToLast, tl.CurrentToPrev));

                // Disabling the filter must reach the timeline without re-adding it, after which
                // every snapshot is visited.
                view.Enabled.Set(false);
                Assert.Equal(Enumerable.Range(0, hist.SnapshotCount), Walk(tl, tl.CurrentToFirst, tl.CurrentToNext));
                view.Enabled.Set(true);
                // After the reversal, unviewed[0] is the last non-view index, which is where
                // CurrentToLast should land once the filter is back on.
                tl.CurrentToLast();
                Assert.Equal(unviewed[0], tl.GetCurrentCluster().start);
            });
        }

        [Fact]
        public void FilteringTheCurrentClusterKeepsToItsPlace()
        {
            // top level: ... 15-15:visible.reveal 16-16:transform.translate 17-17:undo.undo 18-21:topo.extrude ...
            var hist = TestSupport.LoadExample();
            // All three are created disabled, so the cursor can first be walked onto snapshot 16
            // while nothing is filtered.
            var filters = new Filtering[] { new FilteringNameStartsWith("t", "transform", false),
                new FilteringName("u", "undo.undo", false), new UnFilteringNameStartsWith("a", "none", false) };
            hist.Filters.AddFilters(filters);
            WithTimeline(hist, tl =>
            {
                tl.CurrentToFirst();
                while (tl.GetCurrentCluster().start != 16)
                    tl.CurrentToNext();
                // With the cursor on 16, filtering transform and undo.undo hides 16 and 17. The
                // nearest unfiltered cluster is then 15, one back, rather than 18, two ahead.
                filters[0].Enabled.Set(true);
                filters[1].Enabled.Set(true);
                // one cluster back is nearer than two ahead
                Assert.Equal(15, tl.GetCurrentCluster().start);
                // This filters every cluster whose name does not start with none, and the test
                // expects a single interval of 16 rather than an empty list.
                filters[2].Enabled.Set(true);
                // with the whole window filtered, its one interval is the current snapshot
                Assert.Equal(new[] { 16 }, tl.GetViewWindowIntervals());
            });
        }

        [Fact]
        public void LevelChangesAreFollowedByTheTimeline()
        {
            var hist = TestSupport.LoadExample();
            WithTimeline(hist, tl =>
            {
                tl.CurrentToLast();
                // Up at the top and Down at 0 stay where they are
                var steps = new Tuple<Action, int>[] { Tuple.Create<Action, int>(hist.CurrentClusteringLayerLevel_Up, 3),
                    Tuple.Create<Action, int>(hist.CurrentClusteringLayerLevel_Down, 2), Tuple.Create<Action, int>(() => hist.CurrentClusteringLayerLevel_Set(0), 0),
                    Tuple.Create<Action, int>(hist.CurrentClusteringLayerLevel_Down, 0), Tuple.Create<Action, int>(hist.CurrentClusteringLayerLevel_Up, 1) };
                // Each action is paired with the level it should leave behind. The example's top
                // level is 3, so Up there stays at 3, and Down from 0 stays at 0. After every
                // change the timeline must report the history's current level and a current
                // cluster that belongs to it.
                foreach (var step in steps)
                {
                    step.Item1();
                    Assert.Equal(step.Item2, hist.CurrentLevel.Val.Level);
                    Assert.Same(hist.CurrentLevel.Val, tl.GetCurrentLayer());
                    Assert.Contains(tl.GetCurrentCluster(), tl.GetCurrentLayer().GetClusters());
                }
            });
        }

        [Fact]
        public void LoaderKeepsCameraAndReadsFlags()
        {
            // The # line and the blank line are expected to be skipped. A vertex line starts with
            // its UID and may end in s or h for selected or hidden, and edges name UIDs.
            // UniqueVertCount is 5 because the highest UID used is 4, although only UIDs 0, 4 and
            // 2 appear.
            var hist = TestSupport.LoadText(
                "# made", "snapshot a.b", "camera 1 2 3 1 0 0 0 5 1", "v 0 0 0 0 s", "v 4 1 0 0 h", "e 0 4",
                "", "snapshot c.d", "v 2 0 0 0");
            var s1 = hist.Snapshots[1];
            // Snapshot 1 holds the camera line, and the test expects target (1, 2, 3) and distance
            // 5 from it.
            Assert.Equal(new[] { 1f, 2f, 3f, 5f }, new[] { s1.CameraTarget.x, s1.CameraTarget.y, s1.CameraTarget.z, s1.CameraDistance });
            Assert.True(s1.CameraOrtho);
            Assert.Equal(5, hist.UniqueVertCount);
            Assert.Equal(new[] { true, false }, hist.Snapshots[0].Selected);
            Assert.Equal(new[] { false, true }, hist.Snapshots[0].Hidden);
            // Snapshot 1's one vertex carries no flag, so both of its arrays are all false.
            Assert.Equal(new[] { false, false }, s1.Selected.Concat(s1.Hidden));
        }

        /// <summary>
        /// Each case gives the 1-based position of its bad line: an edge to UID 1, which the
        /// snapshot lacks; an unknown q record; and a vertex before any snapshot line.
        /// </summary>
        [Theory]
        [InlineData(3, "snapshot a", "v 0 0 0 0", "e 0 1")]
        [InlineData(2, "snapshot a", "q 1 2")]
        [InlineData(1, "v 0 0 0 0", "snapshot a")]
        public void LoaderRejectsBadLines(int line, params string[] lines)
        {
            var e = Assert.Throws<FormatException>(() => TestSupport.LoadText(lines));
            Assert.Contains(":" + line + ":", e.Message);
        }

        /// <summary>
        /// Renders a level as start-end:name per cluster, so whole layouts can be compared as
        /// strings.
        /// </summary>
        static string Layout(Clustering c)
        {
            return string.Join(" ", c.GetClusters().Select(k => k.start + "-" + k.end + ":" + k.name));
        }

        [Fact]
        public void LevelsMergeByTheirRules()
        {
            var names = new[] { "topo.extrude", "topo.extrude", "view.rotate", "topo.extrude", "select.face",
                "transform.translate", "transform.scale", "view.rotate" };
            var hist = TestSupport.LoadText(names.Select(n => "snapshot " + n).ToArray());
            var levels = hist.ClusteringLayerLevels;

            // Level 0 keeps one cluster per snapshot, and level 1 joins runs of the same name,
            // such as snapshots 0 and 1.
            Assert.Equal(string.Join(" ", names.Select((n, i) => i + "-" + i + ":" + n)), Layout(levels[0]));
            Assert.Equal("0-1:topo.extrude 2-2:view.rotate 3-3:topo.extrude 4-4:select.face 5-5:transform.translate 6-6:transform.scale 7-7:view.rotate", Layout(levels[1]));
            // Level 2 expects the view.rotate and select.face clusters to join the cluster after
            // them under its name. The final view.rotate is the exception: it joins the
            // transform.scale before it.
            Assert.Equal("0-1:topo.extrude 2-3:topo.extrude 4-5:transform.translate 6-7:transform.scale", Layout(levels[2]));
            // Level 3 joins neighbours that share the part before the dot. It keeps the full name
            // when the names match (0-3) and only that part when they differ (4-7).
            Assert.Equal("0-3:topo.extrude 4-7:transform", Layout(levels[3]));

            // Every level must link to the levels below and above it, with null at the ends, and
            // its clusters together must list snapshots 0 to 7 once each, in order.
            for (int i = 0; i < levels.Count; i++)
            {
                Assert.Same(i > 0 ? levels[i - 1] : null, levels[i].Below);
                Assert.Same(i + 1 < levels.Count ? levels[i + 1] : null, levels[i].Above);
                Assert.Equal(Enumerable.Range(0, names.Length), levels[i].GetClusters().SelectMany(k => k.snapshots));
            }
        }

        [Fact]
        public void NameFiltersAndSets()
        {
            // Builds clusters that differ only in their name.
            Func<string, Cluster> c = n => new Cluster(0, 0, n, Composition.GetPreset(CompositionPresets.Current));
            var undo = new FilteringName("u", "undo.undo", true);
            // FilteringName matches the whole name, so a longer name with the same start is not
            // filtered.
            Assert.True(undo.IsFiltered(c("undo.undo")));
            Assert.False(undo.IsFiltered(c("undo.undo2")));
            // With several prefixes, a name is filtered when it starts with any of them; the
            // UnFiltering form filters exactly the names the other lets through.
            var some = new FilteringNameStartsWith("s", new[] { "visible", "modifier" }, true);
            var allBut = new UnFilteringNameStartsWith("a", new[] { "visible", "modifier" }, true);
            foreach (var n in new[] { "visible.hide", "modifier.mirror", "topo.extrude" })
            {
                bool named = !n.StartsWith("topo");
                Assert.Equal(named, some.IsFiltered(c(n)));
                Assert.Equal(!named, allBut.IsFiltered(c(n)));
            }

            var set = new FilteringSet();
            int reevaluated = 0;
            // The expected count of 2 matches the two Enabled changes below.
            set.Reevaluated += () => reevaluated++;
            set.AddFilters(new Filtering[] { undo, some });
            undo.Enabled.Set(false);
            // A disabled filter filters nothing, and the set filters a cluster only while an
            // enabled member does.
            Assert.False(undo.IsFiltered(c("undo.undo")));
            Assert.False(set.IsFiltered(c("undo.undo")));
            Assert.True(set.IsFiltered(c("visible.hide")));
            some.Enabled.Set(false);
            Assert.False(set.IsFiltered(c("visible.hide")));
            Assert.Equal(2, reevaluated);
        }

        [Fact]
        public void VertexFiltersLookAtSelectedVertices()
        {
            // vertex 0 is selected in snapshot 0 only; vertex 1 never
            var hist = TestSupport.LoadText("snapshot select.vertex", "v 0 0 0 0 s", "v 1 1 0 0", "e 0 1",
                "snapshot topo.extrude", "v 0 0 0 0", "v 1 1 0 0", "e 0 1");
            // These are level 0 clusters, one per snapshot, so index 0 is the snapshot that
            // selects vertex 0.
            var cl = hist.ClusteringLayerLevels[0].GetClusters();
            var tag = new FilteringVertexTag("t", "t", true);
            var untag = new UnFilteringVertexTag("u", "t", true);
            var hl = new FilteringVertexHighlightedTag("h", true);
            var unhl = new UnFilteringVertexHighlightedTag("n", true);
            Func<Filtering, bool[]> on = f => cl.Select(f.IsFiltered).ToArray();

            // Vertex 1 is highlighted and tagged but never selected, so neither the tag filter nor
            // the highlight filter matches any cluster, and both inverse filters match every
            // cluster.
            hist.HighlightUID(1, HighlightColors.Red);
            hist.AddVTag(null, "t", AddVTagCriterion.Highlighted);
            Assert.Equal(new[] { false, false }, on(tag));
            Assert.Equal(new[] { true, true }, on(untag));
            Assert.Equal(new[] { false, false }, on(hl));
            Assert.Equal(new[] { true, true }, on(unhl));

            // Clearing highlights is expected to keep vertex 1's tag. Highlighting vertex 0 makes
            // only cluster 0, where it is selected, match the highlight filter. The tag filter
            // matches only once vertex 0 is tagged too.
            hist.HighlightsClearAll();
            hist.HighlightUID(0, HighlightColors.Red);
            Assert.Equal(new[] { true, false }, on(hl));
            Assert.Equal(new[] { false, true }, on(unhl));
            Assert.Equal(new[] { false, false }, on(tag));
            hist.AddVTag(null, "t", AddVTagCriterion.Highlighted);
            Assert.Equal(new[] { true, false }, on(tag));
            Assert.Equal(new[] { false, true }, on(untag));
        }

        [Fact]
        public void GlobalMappingPutsTheLastClusterAtTheRightEnd()
        {
            // The one-snapshot history checks the mapping when the last index is 0, and the
            // example checks it with many clusters.
            foreach (var hist in new[] { TestSupport.LoadText("snapshot a.b", "v 0 0 0 0"), TestSupport.LoadExample() })
            {
                hist.CurrentClusteringLayerLevel_Set(0);
                WithTimeline(hist, tl =>
                {
                    tl.Size = new Size(460, 50);
                    // The control is sized first and then initialised, so the mapping works
                    // against a width of 460.
                    tl.InitializeControl();
                    int last = hist.SnapshotCount - 1;
                    float xl = tl.MapClusterIndexToControl(last);
                    Assert.False(float.IsNaN(xl) || float.IsInfinity(xl));
                    if (last > 0)
                        Assert.InRange(xl, tl.Width - 19.5f, tl.Width - 18.5f);
                    Assert.Equal(last, tl.MapControlToClusterIndex(tl.Width - 19));
                });
            }
        }
    }
}
