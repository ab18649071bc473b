/*
 * Small drawing types: the highlight enum with its colour lookup, per-point appearance, and index
 * structs for edges and triangles.
 */
using Common.Libs.VMath;

namespace ModelingViewer
{
    /// <summary>
    /// None means not highlighted; DeEmphasizeNonHighlighted treats a highlights array of only None
    /// as nothing to emphasise.
    /// </summary>
    public enum HighlightColors { None, Red }

    public enum HighlightViewingOptions { NoHighlights = 0, AllWithHighlights, OnlyHighlights }

    public static class Highlight
    {
        /// <summary>
        /// The drawing colour of a highlight; null for None, which is no highlight.
        /// </summary>
        public static Vec3f? GetColor(HighlightColors highlight)
        {
            // Red is the only value with a colour; any other value, None included, gives null, so
            // callers keep or fade the vertex's own colour.
            switch (highlight)
            {
                case HighlightColors.Red:
                    return new Vec3f(1, 0, 0);
                default:
                    return null;
            }
        }
    }

    public struct AppearanceData
    {
        public bool IsMasked;
        public Vec3f Color;
        public HighlightColors Highlight;

        public AppearanceData(Vec3f color, HighlightColors highlight, bool masked)
        {
            Color = color;
            Highlight = highlight;
            IsMasked = masked;
        }
    }

    public struct ViewPoint
    {
        public Vec3f coord;
        public AppearanceData appearance;

        public ViewPoint(Vec3f coord, AppearanceData appearance)
        {
            this.coord = coord;
            this.appearance = appearance;
        }
    }

    public struct ViewEdge
    {
        public int i1, i2;

        public ViewEdge(int i1, int i2)
        {
            this.i1 = i1;
            this.i2 = i2;
        }
    }

    public struct ViewPoly
    {
        public int i1, i2, i3;

        public ViewPoly(int i1, int i2, int i3)
        {
            this.i1 = i1;
            this.i2 = i2;
            this.i3 = i3;
        }
    }
}
