using System;
using System.Collections.Generic;
using System.Linq;
using Common.Libs.VMath;

namespace ModelingViewer
{
    /// <summary>
    /// Vertices with RGBA colours, history UIDs (-1 for annotation vertices) and selection, and
    /// groups of flat index lists: Indices[g] holds elements of GroupSizes[g] indices each (1
    /// points, 2 edges, 3 triangles, 4 quads). attached chains more geometry drawn with it.
    /// </summary>
    public class IndexedViewableAlpha
    {
        public int nVerts;
        public Vec3f[] Verts;
        public Vec4f[] Colors;
        public int[] VertUIDs;
        public bool[] Selected;
        public int[][] Indices;
        public int[] GroupSizes;
        public IndexedViewableAlpha attached;

        public IndexedViewableAlpha(Vec3f[] verts, Vec4f[] colors, int[] vertuids, bool[] selected, int[][] indices, int[] groupsizes)
        {
            nVerts = verts.Length;
            Verts = verts;
            Colors = colors;
            VertUIDs = vertuids;
            Selected = selected;
            Indices = indices;
            GroupSizes = groupsizes;
        }

        /// <summary>
        /// Drops, in place and along the attached chain, every element that touches a vertex with
        /// alpha 0.
        /// </summary>
        public static void TrimInvisible(IndexedViewableAlpha viewable)
        {
            for (var v = viewable; v != null; v = v.attached)
            {
                for (int g = 0; g < v.Indices.Length; g++)
                {
                    int size = v.GroupSizes[g];
                    var kept = new List<int>(v.Indices[g].Length);
                    for (int i = 0; i + size <= v.Indices[g].Length; i += size)
                    {
                        var element = new ArraySegment<int>(v.Indices[g], i, size);
                        if (element.All(ind => v.Colors[ind].w > 0))
                            kept.AddRange(element);
                    }
                    v.Indices[g] = kept.ToArray();
                }
            }
        }
    }
}
