using System;
using System.Collections.Generic;
using System.Linq;
using Common.Libs.VMath;

namespace ModelingViewer
{
    public partial class ModelingHistory
    {
        static readonly Vec4f MeshColor = new Vec4f(0.8f, 0.8f, 0.8f, 1);
        static readonly Vec4f SelectedColor = new Vec4f(1.0f, 0.55f, 0.1f, 1);
        static readonly Vec4f NewFaceColor = new Vec4f(0.55f, 0.75f, 1.0f, 0.7f);
        static readonly Vec4f ProvenanceColor = new Vec4f(0.1f, 0.4f, 0.9f, 1);
        static readonly Vec4f RemovedColor = new Vec4f(0.5f, 0.5f, 0.5f, 0.2f);
        // how far DeEmphasizeNonHighlighted moves a colour toward the background
        const float DeEmphasisFade = 0.75f;

        /// <summary>
        /// One viewable per panel of the cluster's composition; the last (the state after the
        /// cluster) carries the cluster's changes in its attached chain. Cached in
        /// cluster.viewable for the same flags.
        /// </summary>
        public IndexedViewableAlpha[] GetViewables(Cluster cluster, bool useFinalPos, bool showSelected, bool noAnnotations, bool showRemoved)
        {
            int flags = (useFinalPos ? 1 : 0) | (showSelected ? 2 : 0) | (noAnnotations ? 4 : 0) | (showRemoved ? 8 : 0);
            // the playback, preview and filter threads ask for the same clusters at once
            lock (cluster)
            {
                var cached = cluster.viewable;
                if (cached != null && cluster.viewableflags == flags)
                    return cached;

                var comp = cluster.composition;
                int last = SnapshotCount - 1;
                IndexedViewableAlpha[] panels;
                if (comp.Intervals_Use && cluster.intervals != null)
                {
                    panels = cluster.intervals.Select(s => BuildPanel(s, useFinalPos, showSelected)).ToArray();
                }
                else
                {
                    int[] shown;
                    switch (comp.Mode)
                    {
                        case ComparisonModes.BeforeAfter:
                            shown = new[] { cluster.start - 1, cluster.end };
                            break;
                        case ComparisonModes.BeforeCurrentAfter:
                            shown = new[] { cluster.start - 1, cluster.end, Math.Min(cluster.end + 1, last) };
                            break;
                        default:
                            shown = new[] { cluster.end };
                            break;
                    }
                    panels = shown.Select(s => BuildPanel(s, useFinalPos, showSelected)).ToArray();

                    // the changes go on the panel of the state after the cluster (snapshot end)
                    int after = Array.IndexOf(shown, cluster.end);
                    var tail = panels[after];
                    foreach (var a in BuildChanges(cluster, comp, useFinalPos, noAnnotations, showRemoved))
                    {
                        tail.attached = a;
                        tail = a;
                    }
                }

                cluster.viewable = panels;
                cluster.viewableflags = flags;
                return panels;
            }
        }

        /// <summary>
        /// While any vertex is highlighted, a copy of the viewable (and its attached chain) with
        /// highlighted vertices in their colour and the rest faded toward the background;
        /// otherwise the viewable itself.
        /// </summary>
        public IndexedViewableAlpha DeEmphasizeNonHighlighted(IndexedViewableAlpha viewable, System.Drawing.Color background)
        {
            if (viewable == null || Array.TrueForAll(highlights, h => h == HighlightColors.None))
                return viewable;
            var bg = new Vec3f(background.R / 255f, background.G / 255f, background.B / 255f);
            return DeEmphasized(viewable, bg);
        }

        IndexedViewableAlpha DeEmphasized(IndexedViewableAlpha v, Vec3f bg)
        {
            var colors = new Vec4f[v.nVerts];
            for (int i = 0; i < v.nVerts; i++)
            {
                var c = v.Colors[i];
                int uid = v.VertUIDs[i];
                Vec3f? h = uid >= 0 ? Highlight.GetColor(highlights[uid]) : null;
                if (h.HasValue)
                    colors[i] = new Vec4f(h.Value.x, h.Value.y, h.Value.z, c.w);
                else
                    colors[i] = new Vec4f(c.x + (bg.x - c.x) * DeEmphasisFade, c.y + (bg.y - c.y) * DeEmphasisFade,
                        c.z + (bg.z - c.z) * DeEmphasisFade, c.w);
            }
            var copy = new IndexedViewableAlpha(v.Verts, colors, v.VertUIDs, v.Selected, v.Indices, v.GroupSizes);
            if (v.attached != null)
                copy.attached = DeEmphasized(v.attached, bg);
            return copy;
        }

        /// <summary>
        /// The mesh at snapshot s: every vertex as a point, its edges and its faces. An empty
        /// mesh for s &lt; 0 (before the first snapshot).
        /// </summary>
        IndexedViewableAlpha BuildPanel(int s, bool useFinalPos, bool showSelected)
        {
            var b = new ViewableBuilder();
            if (s < 0)
                return b.Build();
            var snap = Snapshots[s];
            for (int i = 0; i < snap.UIDs.Count; i++)
            {
                var c = showSelected && snap.Selected[i] ? SelectedColor : MeshColor;
                if (snap.Hidden[i])
                    c.w = 0;
                b.AddElement(b.AddVertex(Place(snap, i, useFinalPos), c, snap.UIDs[i], snap.Selected[i]));
            }
            // the builder's vertex i is the snapshot's vertex i
            foreach (var e in snap.Edges)
                b.AddElement(e.Select(uid => snap.IndexOf[uid]).ToArray());
            foreach (var f in snap.Faces)
                b.AddElement(f.Select(uid => snap.IndexOf[uid]).ToArray());
            return b.Build();
        }

        /// <summary>
        /// The attached viewables showing what the cluster changed between snapshots start-1 and
        /// end, each only where the composition asks for it.
        /// </summary>
        List<IndexedViewableAlpha> BuildChanges(Cluster cluster, Composition comp, bool useFinalPos, bool noAnnotations, bool showRemoved)
        {
            var result = new List<IndexedViewableAlpha>();
            var before = cluster.start > 0 ? Snapshots[cluster.start - 1] : new Snapshot();
            var after = Snapshots[cluster.end];

            if (!noAnnotations && comp.Show_Diff_AfterBefore)
            {
                // new faces, tinted over the mesh
                var old = new HashSet<string>(before.Faces.Select(ElementKey));
                var b = new ViewableBuilder();
                foreach (var f in after.Faces.Where(f => !old.Contains(ElementKey(f))))
                    b.AddElement(f.Select(uid => AddCopy(b, after, uid, useFinalPos, NewFaceColor, -1)).ToArray());
                result.Add(b.Build());
            }
            if (!noAnnotations && comp.Show_Provenance)
            {
                // a line from each moved vertex's place before the cluster to its place after
                var b = new ViewableBuilder();
                for (int i = 0; i < after.UIDs.Count; i++)
                {
                    int j;
                    if (after.Hidden[i] || !before.IndexOf.TryGetValue(after.UIDs[i], out j))
                        continue;
                    var from = before.Positions[j];
                    var to = after.Positions[i];
                    if ((to - from).LengthSqr == 0)
                        continue;
                    b.AddElement(b.AddVertex(from, ProvenanceColor, -1, false), b.AddVertex(to, ProvenanceColor, -1, false));
                }
                result.Add(b.Build());
            }
            if (showRemoved && comp.Show_Diff_BeforeAfter)
            {
                // faces and edges gone after the cluster, faint, with their vertices' UIDs
                var kept = new HashSet<string>(after.Faces.Concat(after.Edges).Select(ElementKey));
                var b = new ViewableBuilder();
                foreach (var el in before.Faces.Concat(before.Edges).Where(el => !kept.Contains(ElementKey(el))))
                    b.AddElement(el.Select(uid => AddCopy(b, before, uid, useFinalPos, RemovedColor, uid)).ToArray());
                result.Add(b.Build());
            }
            result.RemoveAll(v => v.nVerts == 0);
            return result;
        }

        // a vertex of snap, as a new vertex of b (alpha 0 when hidden)
        int AddCopy(ViewableBuilder b, Snapshot snap, int uid, bool useFinalPos, Vec4f color, int newuid)
        {
            int i = snap.IndexOf[uid];
            if (snap.Hidden[i])
                color.w = 0;
            return b.AddVertex(Place(snap, i, useFinalPos), color, newuid, false);
        }

        Vec3f Place(Snapshot snap, int i, bool useFinalPos)
        {
            return useFinalPos ? finalpositions[snap.UIDs[i]] : snap.Positions[i];
        }

        // edges and faces compared as sets of UIDs
        static string ElementKey(int[] uids)
        {
            return string.Join(",", uids.OrderBy(u => u));
        }

        /// <summary>
        /// Collects vertices and elements, then groups the elements by size (points, edges,
        /// triangles, quads; empty sizes omitted).
        /// </summary>
        class ViewableBuilder
        {
            readonly List<Vec3f> verts = new List<Vec3f>();
            readonly List<Vec4f> colors = new List<Vec4f>();
            readonly List<int> uids = new List<int>();
            readonly List<bool> selected = new List<bool>();
            readonly List<int>[] groups = { null, new List<int>(), new List<int>(), new List<int>(), new List<int>() };

            public int AddVertex(Vec3f pos, Vec4f color, int uid, bool sel)
            {
                verts.Add(pos);
                colors.Add(color);
                uids.Add(uid);
                selected.Add(sel);
                return verts.Count - 1;
            }

            public void AddElement(params int[] indices)
            {
                groups[indices.Length].AddRange(indices);
            }

            public IndexedViewableAlpha Build()
            {
                var sizes = Enumerable.Range(1, 4).Where(n => groups[n].Count > 0).ToArray();
                return new IndexedViewableAlpha(verts.ToArray(), colors.ToArray(), uids.ToArray(), selected.ToArray(),
                    sizes.Select(n => groups[n].ToArray()).ToArray(), sizes);
            }
        }
    }
}
