/*
 * Exercises ModelingHistory.GetViewables, which turns a cluster into panels of
 * IndexedViewableAlpha: vertices with colours, index groups per element size and a chain of
 * attached annotation meshes. By these tests the four flags are final positions, selection
 * colouring, no new-face or move annotations, and attaching removed geometry, and results are
 * cached on the cluster. IsSnapshot, Chain and Elements read panels back against the example's
 * snapshots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Libs.VMath;
using Xunit;

namespace ModelingViewer.Tests
{
    // the example at level 0: cluster i is snapshot i (2 select.face, 3 topo.extrude,
    // 4 transform.translate, 13 visible.hide)
    public class CompositionTests
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test loads its own history and caches.
        /// </summary>
        readonly ModelingHistory h = TestSupport.LoadExample();

        Cluster C(int i)
        {
            // The level is set on each call because GetClusters reads the current level; index i
            // then names snapshot i.
            h.CurrentClusteringLayerLevel_Set(0);
            return h.Layers.GetClusters()[i];
        }

        void IsSnapshot(int s, IndexedViewableAlpha v)
        {
            // Positions are compared by index, so a panel must list vertices in the snapshot's
            // order.
            Assert.Equal(h.Snapshots[s].UIDs, v.VertUIDs);
            for (int i = 0; i < v.nVerts; i++)
                CameraTests.Near(h.Snapshots[s].Positions[i], v.Verts[i]);
        }

        static IEnumerable<IndexedViewableAlpha> Chain(IndexedViewableAlpha v)
        {
            // Starts from v.attached, so the panel itself is not yielded.
            for (var a = v.attached; a != null; a = a.attached)
                yield return a;
        }

        static int Elements(IndexedViewableAlpha v, int size)
        {
            // GroupSizes gives the vertex count per element of each group and Indices[g] is flat,
            // so 20 indices in the size-4 group are 5 quads; a missing size counts 0.
            int g = Array.IndexOf(v.GroupSizes, size);
            return g < 0 ? 0 : v.Indices[g].Length / size;
        }

        [Fact]
        public void PanelsFollowTheCompositionModeOrIntervals()
        {
            // An ordinary cluster gives one panel; the compositions built below give more.
            Assert.Single(h.GetViewables(C(3), false, false, false, false));
            var ba = h.GetViewables(new Cluster(0, 0, "x", Composition.GetPreset(CompositionPresets.CompareBeforeAfter)), false, false, false, false);
            Assert.Equal(2, ba.Length);
            Assert.Equal(0, ba[0].nVerts); // nothing before the first snapshot
            IsSnapshot(0, ba[1]);
            // BeforeCurrentAfter around snapshot 4 gives snapshots 3, 4 and 5, in that order.
            var bca = h.GetViewables(new Cluster(4, 4, "x", new Composition { Mode = ComparisonModes.BeforeCurrentAfter }), false, false, false, false);
            Assert.Equal(3, bca.Length);
            IsSnapshot(3, bca[0]);
            IsSnapshot(4, bca[1]);
            IsSnapshot(5, bca[2]);
            // The cluster spans 0 to 23, but panels come only from the listed snapshots 0 and 5.
            var c = new Cluster(0, 23, "Intervals", Composition.GetPreset(CompositionPresets.Intervals), new[] { 0, 5 });
            var panels = h.GetViewables(c, false, false, false, false);
            Assert.Equal(2, panels.Length);
            IsSnapshot(0, panels[0]);
            IsSnapshot(5, panels[1]);
        }

        [Fact]
        public void UseFinalPosPutsVerticesAtTheirLastPlace()
        {
            // Later snapshots overwrite earlier ones, so each UID maps to its last position.
            var last = new Dictionary<int, Vec3f>();
            foreach (var s in h.Snapshots)
                for (int i = 0; i < s.UIDs.Count; i++)
                    last[s.UIDs[i]] = s.Positions[i];
            var v = h.GetViewables(C(3), true, false, false, false)[0];
            for (int i = 0; i < v.nVerts; i++)
                CameraTests.Near(last[v.VertUIDs[i]], v.Verts[i]);
            // Some vertex must differ from its snapshot-3 place, or the loop above would pass
            // without moving anything.
            Assert.Contains(Enumerable.Range(0, v.nVerts), i => (v.Verts[i] - h.Snapshots[3].Positions[i]).Length > 0.1f);
        }

        [Fact]
        public void ShowSelectedColoursOnlySelectedVertices()
        {
            var plain = h.GetViewables(C(2), false, false, true, false)[0];
            // Without selection colouring every vertex shares one colour.
            Assert.Single(plain.Colors.Distinct());
            var v = h.GetViewables(C(2), false, true, true, false)[0];
            Assert.Contains(true, v.Selected);
            Assert.Contains(false, v.Selected);
            for (int i = 0; i < v.nVerts; i++)
                Assert.Equal(!v.Selected[i], v.Colors[i].Equals(plain.Colors[0]));
        }

        [Fact]
        public void AnnotationsAttachNewFacesAndMoveLinesWithUidMinusOne()
        {
            var extrude = h.GetViewables(C(3), false, false, false, false)[0];
            // Every vertex of an annotation mesh carries UID -1.
            Assert.All(Chain(extrude), a => Assert.All(a.VertUIDs, u => Assert.Equal(-1, u)));
            Assert.Equal(5, Chain(extrude).Sum(a => Elements(a, 4))); // the extrusion's new quads

            var before = h.Snapshots[3];
            var after = h.Snapshots[4];
            // A vertex counts as moved if it differs at all from its snapshot-3 place, found by
            // UID through IndexOf; the move annotation has one line per moved vertex.
            int moved = after.UIDs.Where((u, i) => (after.Positions[i] - before.Positions[before.IndexOf[u]]).Length > 0).Count();
            Assert.True(moved > 0);
            var translate = h.GetViewables(C(4), false, false, false, false)[0];
            Assert.Equal(moved, Chain(translate).Sum(a => Elements(a, 2)));

            var bare = h.GetViewables(C(4), false, false, true, false)[0];
            // With the third flag set, nothing is attached and every UID is real.
            Assert.Null(bare.attached);
            Assert.All(bare.VertUIDs, u => Assert.True(u >= 0));
        }

        [Fact]
        public void ShowRemovedAttachesTheGeometryTheClusterRemoved()
        {
            var v = h.GetViewables(C(3), false, false, true, true)[0];
            var removed = Chain(v).ToList();
            Assert.NotEmpty(removed);
            // the extrusion replaced the face 2 3 7 6
            Assert.Contains(removed, a => Elements(a, 4) == 1 && a.VertUIDs.OrderBy(u => u).SequenceEqual(new[] { 2, 3, 6, 7 }));
        }

        [Fact]
        public void HiddenVerticesGetAlphaZeroAndTrimInvisibleDropsTheirElements()
        {
            var snap = h.Snapshots[13];
            var v = h.GetViewables(C(13), false, false, true, false)[0];
            Assert.Contains(true, snap.Hidden);
            for (int i = 0; i < v.nVerts; i++)
                Assert.Equal(snap.Hidden[i], v.Colors[i].w == 0);
            IndexedViewableAlpha.TrimInvisible(v);
            // An element survives trimming only if all its vertices are shown; faces may sit in
            // the triangle or the quad group.
            Func<int[], bool> shown = el => el.All(u => !snap.Hidden[snap.IndexOf[u]]);
            Assert.Equal(snap.Edges.Count(shown), Elements(v, 2));
            Assert.Equal(snap.Faces.Count(shown), Elements(v, 3) + Elements(v, 4));
            Assert.All(v.Indices.SelectMany(ind => ind), i => Assert.False(snap.Hidden[i]));
        }

        [Fact]
        public void CacheIsReusedOnlyForTheSameFlags()
        {
            var c = C(3);
            // Bits 1, 2, 4 and 8 of m map to the four flags in order.
            Func<int, IndexedViewableAlpha[]> get = m => h.GetViewables(c, (m & 1) != 0, (m & 2) != 0, (m & 4) != 0, (m & 8) != 0);
            foreach (int m in new[] { 1, 2, 4, 8 })
            {
                var plain = get(0);
                Assert.Same(plain, get(0));
                var other = get(m);
                // Equal flags return the same array, while other flags build a new one and replace
                // c.viewable, so a cluster caches a single result.
                Assert.NotSame(plain, other);
                Assert.Same(other, c.viewable);
            }
        }

        [Fact]
        public void CacheViewablesFillsTheRangeUpToMost()
        {
            var layer = h.ClusteringLayerLevels[0];
            var clusters = layer.GetClusters();
            Func<int[]> cached = () => Enumerable.Range(0, clusters.Count).Where(i => clusters[i].viewable != null).ToArray();
            layer.CacheViewables(2, 3, 10);
            // The first call caches only clusters 3 and 4; the second adds 5 and 6 and keeps the
            // earlier ones.
            Assert.Equal(new[] { 3, 4 }, cached());
            layer.CacheViewables(0, 5, 7);
            Assert.Equal(new[] { 3, 4, 5, 6 }, cached());
            // A cached entry is what GetViewables returns for all-false flags.
            Assert.Same(clusters[5].viewable, h.GetViewables(clusters[5], false, false, false, false));
        }
    }
}
