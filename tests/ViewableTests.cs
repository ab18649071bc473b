/*
 * Tests how Viewable flattens points, edges and triangles into render arrays under each highlight
 * mode, with masking and exposure applied. P builds points that share one grey base colour, and
 * Counts flattens all three kinds and returns their vertex counts. The grey components are powers
 * of two, so scaling by 2 or 0.5 stays exact and colours can be compared with plain equality.
 */
using Common.Libs.VMath;
using Xunit;

namespace ModelingViewer.Tests
{
    public class ViewableTests
    {
        static readonly Vec3f Grey = new Vec3f(0.5f, 0.25f, 0.125f), Red = new Vec3f(1, 0, 0);

        static ViewPoint P(float x, float y, float z, HighlightColors h = HighlightColors.None, bool masked = false)
        {
            return new ViewPoint(new Vec3f(x, y, z), new AppearanceData(Grey, h, masked));
        }

        // p1 highlighted, p3 masked; edge 2-3 has a masked end
        static Viewable Sample()
        {
            return new Viewable(new[] { P(0, 0, 0), P(1, 0, 0, HighlightColors.Red), P(0, 1, 0), P(0, 0, 2, masked: true) },
                new[] { new ViewEdge(0, 1), new ViewEdge(2, 3) }, new[] { new ViewPoly(0, 1, 2), new ViewPoly(2, 0, 1) });
        }

        static int[] Counts(Viewable v)
        {
            return new[] { v.GetFlattenedViewablePoints().nVerts, v.GetFlattenedViewableEdges().nVerts, v.GetFlattenedViewablePolygons().nVerts };
        }

        [Fact]
        public void FlattensPerHighlightModeAndExposure()
        {
            var v = Sample();
            // In the default mode the masked p3 is dropped, and edge 2-3 with it. That leaves 3
            // points, 2 edge vertices and 6 triangle vertices, and point colours ignore the
            // highlight.
            Assert.Equal(new[] { 3, 2, 6 }, Counts(v));
            var pts = v.GetFlattenedViewablePoints();
            Assert.Equal(new[] { new Vec3f(0, 0, 0), new Vec3f(1, 0, 0), new Vec3f(0, 1, 0) }, pts.Verts);
            Assert.Equal(new[] { Grey, Grey, Grey }, pts.Colors);
            // GroupSize is the number of vertices per element: 1 for points, 2 for edges and 3 for
            // triangles.
            Assert.Equal(new[] { 1, 2, 3 }, new[] { pts.GroupSize, v.GetFlattenedViewableEdges().GroupSize, v.GetFlattenedViewablePolygons().GroupSize });
            // Vertex 3 starts the second triangle, 2-0-1, so it is point 2 at (0, 1, 0).
            Assert.Equal(new Vec3f(0, 1, 0), v.GetFlattenedViewablePolygons().Verts[3]);
            // The bounds include the masked point: its z of 2 sets Max, and Center is the midpoint
            // of Min and Max.
            Assert.Equal(new[] { new Vec3f(0, 0, 0), new Vec3f(1, 1, 2), new Vec3f(0.5f, 0.5f, 1) }, new[] { v.Min, v.Max, v.Center });

            var all = Sample();
            all.RenderHighlights = HighlightViewingOptions.AllWithHighlights;
            Assert.Equal(new[] { 3, 2, 6 }, Counts(all));
            // AllWithHighlights keeps every element but shows p1 in red.
            Assert.Equal(new[] { Grey, Red, Grey }, all.GetFlattenedViewablePoints().Colors);

            var only = Sample();
            only.RenderHighlights = HighlightViewingOptions.OnlyHighlights;
            // OnlyHighlights keeps p1 alone, because every edge and triangle touches an
            // unhighlighted point.
            Assert.Equal(new[] { 1, 0, 0 }, Counts(only));
            Assert.Equal(new[] { Red }, only.GetFlattenedViewablePoints().Colors);

            all.Exposure = 2;
            // Exposure scales the grey but leaves the highlight colour unchanged.
            Assert.Equal(new[] { Grey * 2, Red, Grey * 2 }, all.GetFlattenedViewablePoints().Colors);
        }

        [Fact]
        public void MaskedCornerAnywhereDropsEdgeOrTriangle()
        {
            var v = new Viewable(new[] { P(0, 0, 0), P(1, 0, 0), P(0, 1, 0), P(0, 0, 1, masked: true) },
                new[] { new ViewEdge(3, 0), new ViewEdge(0, 3), new ViewEdge(1, 2) },
                new[] { new ViewPoly(3, 0, 1), new ViewPoly(0, 3, 1), new ViewPoly(0, 1, 3), new ViewPoly(2, 1, 0) });
            // The masked point 3 removes each edge and triangle it belongs to, whatever its
            // position there, leaving edge 1-2 and triangle 2-1-0.
            Assert.Equal(new[] { 3, 2, 3 }, Counts(v));
            Assert.Equal(new[] { new Vec3f(1, 0, 0), new Vec3f(0, 1, 0) }, v.GetFlattenedViewableEdges().Verts);
            Assert.Equal(new Vec3f(0, 1, 0), v.GetFlattenedViewablePolygons().Verts[0]);
        }

        [Fact]
        public void OnlyHighlightsDropsElementsTouchingAnUnhighlightedPoint()
        {
            var v = new Viewable(new[] { P(0, 0, 0, HighlightColors.Red), P(1, 0, 0, HighlightColors.Red), P(0, 1, 0) },
                new[] { new ViewEdge(0, 1), new ViewEdge(1, 2) }, new[] { new ViewPoly(0, 1, 2) });
            v.RenderHighlights = HighlightViewingOptions.OnlyHighlights;
            // Edge 0-1 survives because both its ends are highlighted, while edge 1-2 and the
            // triangle touch point 2.
            Assert.Equal(new[] { 2, 2, 0 }, Counts(v));
            Assert.Equal(new[] { new Vec3f(0, 0, 0), new Vec3f(1, 0, 0) }, v.GetFlattenedViewablePoints().Verts);
        }

        [Fact]
        public void ExposureScalesOnlyUnhighlightedColoursOfEdgesAndTriangles()
        {
            var v = Sample();
            v.RenderHighlights = HighlightViewingOptions.AllWithHighlights;
            // Flattening once before setting Exposure checks that a later exposure still reaches
            // the next flatten.
            Counts(v);
            v.Exposure = 0.5f;
            var g = Grey * 0.5f;
            Assert.Equal(new[] { g, Red }, v.GetFlattenedViewableEdges().Colors);
            // Triangle 0-1-2 gives g, Red, g, and triangle 2-0-1 gives g, g, Red.
            Assert.Equal(new[] { g, Red, g, g, g, Red }, v.GetFlattenedViewablePolygons().Colors);
        }

        [Fact]
        public void HighlightModeChangeReachesTheNextFlatten()
        {
            var v = Sample();
            // The flatten taken in the default mode must not stick after the mode changes.
            Counts(v);
            v.RenderHighlights = HighlightViewingOptions.AllWithHighlights;
            Assert.Equal(Red, v.GetFlattenedViewablePoints().Colors[1]);
            Assert.Equal(Red, v.GetFlattenedViewableEdges().Colors[1]);
            Assert.Equal(Red, v.GetFlattenedViewablePolygons().Colors[1]);
            v.RenderHighlights = HighlightViewingOptions.OnlyHighlights;
            Assert.Equal(new[] { 1, 0, 0 }, Counts(v));
        }

        [Fact]
        public void EmptyViewableHasZeroBounds()
        {
            // Both the parameterless constructor and empty points with null edges and triangles
            // must give zero Min, Max and Center.
            foreach (var v in new[] { new Viewable(), new Viewable(new ViewPoint[0], null, null) })
                Assert.Equal(new[] { Vec3f.Zero, Vec3f.Zero, Vec3f.Zero }, new[] { v.Min, v.Max, v.Center });
        }
    }
}
