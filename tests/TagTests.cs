/*
 * Tests vertex highlighting, vertex and time tags, and the highlight-based filters against the
 * small two-snapshot history that Made builds. Made leaves the history on level 0, so each
 * snapshot is its own cluster: cluster 0 adds the mesh, and cluster 1 selects vertex 5. Most tests
 * count HighlightedChanged or TagsChanged events to pin down that a call raises exactly one event,
 * or none when nothing changes. Highlighted reads the state back as the sorted highlighted UIDs.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ModelingViewer.Tests
{
    public class TagTests
    {
        // 0-1-2 a chain of edges, 0-3-4 a face, 5-6 an edge apart, 7 alone; v5 selected in snapshot 1
        static ModelingHistory Made()
        {
            // Vertex lines begin with their UID. UID 5 is written apart from the shared mesh, so
            // snapshot 1 can mark it selected with s.
            var mesh = new[] { "v 0 0 0 0", "v 1 1 0 0", "v 2 2 0 0", "v 3 0 1 0", "v 4 1 1 0", "v 6 5 1 0", "v 7 9 9 0",
                "e 0 1", "e 1 2", "f 0 3 4", "e 5 6" };
            var h = TestSupport.LoadText(new[] { "snapshot topo.add", "v 5 5 0 0" }.Concat(mesh)
                .Concat(new[] { "snapshot select.vertex", "v 5 5 0 0 s" }).Concat(mesh).ToArray());
            h.CurrentClusteringLayerLevel_Set(0);
            return h;
        }

        static int[] Highlighted(ModelingHistory h)
        {
            return Enumerable.Range(0, h.UniqueVertCount).Where(h.IsHighlighted).ToArray();
        }

        static IndexedViewableAlpha[] Viewables(ModelingHistory h)
        {
            return h.GetViewables(h.Layers.GetClusters()[0], false, false, false, false);
        }

        [Fact]
        public void HighlightRaisesOnlyOnChangeAndNoneRemovesIt()
        {
            var h = Made();
            int raised = 0;
            h.HighlightedChanged += () => raised++;
            // Highlighting again with the same colour is not a change, so only one event is
            // raised. None removes the highlight and counts as a change.
            h.HighlightUID(2, HighlightColors.Red);
            h.HighlightUID(2, HighlightColors.Red);
            Assert.Equal(new[] { 2 }, Highlighted(h));
            Assert.Equal(1, raised);
            h.HighlightUID(2, HighlightColors.None);
            Assert.Empty(Highlighted(h));
            Assert.Equal(2, raised);
        }

        [Fact]
        public void DeEmphasizeCopiesWithHighlightsFadingTheRestUntilClearAll()
        {
            var h = Made();
            var v = Viewables(h)[0];
            Assert.NotNull(v.attached); // the new faces of the first snapshot
            h.HighlightUID(0, HighlightColors.Red);
            // The result must be a new chain that runs parallel to v through attached. In it, the
            // highlighted vertex 0 turns pure red, every other vertex darkens in all three
            // channels, and alpha is kept.
            var d = h.DeEmphasizeNonHighlighted(v, System.Drawing.Color.Black);
            Assert.NotSame(v, d);
            for (var a = v; a != null; a = a.attached, d = d.attached)
            {
                Assert.NotNull(d);
                for (int i = 0; i < a.nVerts; i++)
                {
                    var c = d.Colors[i];
                    if (a.VertUIDs[i] == 0)
                        Assert.Equal(new[] { 1f, 0f, 0f }, new[] { c.x, c.y, c.z });
                    else
                        Assert.True(c.x < a.Colors[i].x && c.y < a.Colors[i].y && c.z < a.Colors[i].z);
                    Assert.Equal(a.Colors[i].w, c.w);
                }
            }
            // Vertex 0's green channel shows that the input chain was not recoloured.
            Assert.NotEqual(0f, v.Colors[Array.IndexOf(v.VertUIDs, 0)].y); // the original keeps its colours
            int raised = 0;
            h.HighlightedChanged += () => raised++;
            // Clearing all highlights raises one event. With nothing highlighted, the same
            // instance comes back rather than a copy.
            h.HighlightsClearAll();
            Assert.Empty(Highlighted(h));
            Assert.Equal(1, raised);
            Assert.Same(v, h.DeEmphasizeNonHighlighted(v, System.Drawing.Color.Black));
        }

        [Fact]
        public void HighlightConnectedAddsNeighboursByEdgeOrFaceOneStep()
        {
            var h = Made();
            h.HighlightUID(0, HighlightColors.Red);
            int raised = 0;
            h.HighlightedChanged += () => raised++;
            // From vertex 0, one step reaches 1 by edge and reaches 3 and 4 through face 0-3-4;
            // vertex 2 lies two edges away. All the additions together raise a single event.
            h.HighlightConnected(Viewables(h));
            Assert.Equal(new[] { 0, 1, 3, 4 }, Highlighted(h)); // not 2, two edges away
            Assert.Equal(1, raised);
        }

        [Fact]
        public void HighlightByVTagHighlightsTheTaggedVertices()
        {
            var h = Made();
            h.HighlightUID(3, HighlightColors.Red);
            h.HighlightUID(6, HighlightColors.Red);
            // Vertices 3 and 6 are tagged while highlighted, and then the highlights are cleared.
            // HighlightByVTag must therefore rebuild them from the tags alone, with one event.
            h.AddVTag(null, "t", AddVTagCriterion.Highlighted);
            h.HighlightsClearAll();
            int raised = 0;
            h.HighlightedChanged += () => raised++;
            h.HighlightByVTag("t", HighlightColors.Red);
            Assert.Equal(new[] { 3, 6 }, Highlighted(h));
            Assert.Equal(1, raised);
        }

        [Fact]
        public void VTagsGoToHighlightedVerticesAndLoadReplacesWhatSaveWrote()
        {
            var h = Made();
            int raised = 0;
            h.TagsChanged += () => raised++;
            h.HighlightUID(1, HighlightColors.Red);
            h.HighlightUID(2, HighlightColors.Red);
            // Only the highlighted vertices 1 and 2 receive the tag, and one TagsChanged event is
            // raised.
            h.AddVTag(null, "arm", AddVTagCriterion.Highlighted);
            Assert.Equal(1, raised);
            Assert.Equal(new[] { "arm" }, h.GetVTags(1));
            Assert.Empty(h.GetVTags(0));
            string file = Path.GetTempFileName();
            try
            {
                // After saving, leg goes onto 0, 1 and 2. Loading must replace all tags with the
                // saved ones rather than merge them, leaving 0 with no tags and 1 and 2 with arm
                // only. The add and the load raise one event each, so the total reaches 3.
                h.SaveVTags(file);
                h.HighlightUID(0, HighlightColors.Red);
                h.AddVTag(null, "leg", AddVTagCriterion.Highlighted);
                h.LoadVTags(file);
                Assert.Equal(3, raised);
                Assert.Empty(h.GetVTags(0));
                Assert.Equal(new[] { "arm" }, h.GetVTags(1));
                Assert.Equal(new[] { "arm" }, h.GetVTags(2));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void TTagsOfAClusterAndASpanGoToTheClustersTheyOverlap()
        {
            var h = Made();
            var clusters = h.Layers.GetClusters();
            int raised = 0;
            h.TagsChanged += () => raised++;
            // The span form tags every cluster overlapping snapshots 0 to 1, here both, while the
            // cluster form tags only its own cluster. Tags keep the order they were added in, and
            // each call raises one event.
            h.AddTTag(0, 1, "span");
            h.AddTTag(clusters[1], "second");
            Assert.Equal(2, raised);
            Assert.Equal(new[] { "span" }, clusters[0].GetTTags());
            Assert.Equal(new[] { "span", "second" }, clusters[1].GetTTags());
        }

        [Fact]
        public void HighlightFiltersFollowAHighlightOnASelectedVertex()
        {
            var h = Made();
            var filter = new FilteringVertexHighlightedTag("alter", false);
            var unfilter = new UnFilteringVertexHighlightedTag("do not alter", false);
            h.Filters.AddFilters(new Filtering[] { filter, unfilter });
            filter.Enabled.Set(true);
            unfilter.Enabled.Set(true);
            var selecting = h.Layers.GetClusters()[1];
            // Vertex 0 is highlighted but selected in no snapshot, so the selecting cluster does
            // not match the highlight filter.
            h.HighlightUID(0, HighlightColors.Red); // not selected anywhere
            Assert.False(filter.IsFiltered(selecting));
            Assert.True(unfilter.IsFiltered(selecting));
            // Highlighting 5, which is selected in snapshot 1, makes that cluster match, even with
            // vertex 0 still highlighted. Cluster 0 does not match, because 5 is unselected there.
            h.HighlightUID(5, HighlightColors.Red);
            Assert.True(filter.IsFiltered(selecting));
            Assert.False(unfilter.IsFiltered(selecting));
            Assert.False(filter.IsFiltered(h.Layers.GetClusters()[0]));
        }
    }
}
