/*
 * Builds a stack of clustering levels over the snapshot history and lets callers move between them
 * through CurrentLevel. BuildLayers makes each level above the first by splitting the level below
 * into runs of neighbouring clusters with GroupRuns. Each run is then merged into one cluster
 * spanning its first start to its last end. The levels are linked by Below and Above, the coarsest
 * becomes current, and ClusteringLayers raises Reevaluated. The print methods write name
 * statistics to the console.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Libs.MiscFunctions;
using Common.Libs.VMath;

namespace ModelingViewer
{
    /// <summary>
    /// The history's levels of detail as the viewers see them: the current layer and its clusters.
    /// </summary>
    public class ClusteringLayers
    {
        private ModelingHistory history;

        /// <summary>Raised when the levels have been (re)built.</summary>
        public event Action Reevaluated;

        public ClusteringLayers(ModelingHistory history)
        {
            this.history = history;
        }

        public Clustering GetClusteringLayer()
        {
            return history.CurrentLevel.Val;
        }

        public List<Cluster> GetClusters()
        {
            return GetClusteringLayer().GetClusters();
        }

        internal void FireReevaluated()
        {
            if (Reevaluated != null) Reevaluated();
        }
    }

    public partial class ModelingHistory
    {
        public ClusteringLayers Layers { get; private set; }
        public Property<Clustering> CurrentLevel = new Property<Clustering>("Current Level", null);
        public List<Clustering> ClusteringLayerLevels = new List<Clustering>();
        public List<string> ClusteringLayerNames = new List<string>();

        /// <summary>
        /// Level 0 has one cluster per snapshot; each level above merges neighbouring clusters of
        /// the one below: Repeats (same name), Folded (view/select runs into the operation that
        /// follows), Kinds (same text before the first '.').
        /// </summary>
        protected void BuildLayers()
        {
            // Layers is created once and kept across rebuilds, so listeners subscribed to its
            // Reevaluated stay attached.
            if (Layers == null)
                Layers = new ClusteringLayers(this);
            ClusteringLayerLevels = new List<Clustering>();
            ClusteringLayerNames = new List<string>();

            // Level 0: cluster i covers snapshot i alone and is named by its operation.
            var ops = Enumerable.Range(0, SnapshotCount).Select(i => NewCluster(i, i, Snapshots[i].Operation)).ToList();
            AddLevel("Operations", ops);

            // Example: names a, a, b, a give runs [a, a], [b], [a]; only neighbours merge, so the
            // two a runs stay apart.
            var repeats = GroupRuns(ops, (a, b) => a.name == b.name);
            AddLevel("Repeats", repeats.Select(g => Merge(g, g[0].name)).ToList());

            // A cluster joins its predecessor's run when the predecessor is a view or select, so
            // such runs extend up to and include the next cluster. Example: view.rotate,
            // select.all, extrude, view.zoom, move give [view.rotate, select.all, extrude] and
            // [view.zoom, move].
            var folded = GroupRuns(ClusteringLayerLevels[1].GetClusters(), (a, b) => IsViewOrSelect(a.name));
            // Needs at least one snapshot, so that folded has a last run.
            var last = folded[folded.Count - 1];
            // A trailing run made only of view/select clusters has nothing after it to fold into,
            // so it joins the previous run; if it is the only run, each of its clusters becomes
            // its own run again.
            if (last.All(c => IsViewOrSelect(c.name)))
            {
                folded.RemoveAt(folded.Count - 1);
                if (folded.Count > 0)
                    folded[folded.Count - 1].AddRange(last);
                else
                    folded.AddRange(last.Select(c => new List<Cluster> { c })); // nothing to fold into: each stays
            }
            // named by the operation the run folded into (a lone view/select cluster keeps its name)
            AddLevel("Folded", folded.Select(g => Merge(g, (g.LastOrDefault(c => !IsViewOrSelect(c.name)) ?? g[0]).name)).ToList());

            // Kind is the text before the first dot: mesh.extrude and mesh.bevel both give mesh,
            // so those neighbours merge. The merged cluster keeps the full name when all its parts
            // share it, and otherwise takes the kind.
            var kinds = GroupRuns(ClusteringLayerLevels[2].GetClusters(), (a, b) => Kind(a.name) == Kind(b.name));
            AddLevel("Kinds", kinds.Select(g => Merge(g, g.All(c => c.name == g[0].name) ? g[0].name : Kind(g[0].name))).ToList());

            // Links each level to its neighbours so Up and Down can step one level without
            // indices.
            for (int i = 0; i < ClusteringLayerLevels.Count; i++)
            {
                if (i > 0) ClusteringLayerLevels[i].Below = ClusteringLayerLevels[i - 1];
                if (i + 1 < ClusteringLayerLevels.Count) ClusteringLayerLevels[i].Above = ClusteringLayerLevels[i + 1];
            }

            // The new level is set before FireReevaluated, so listeners read the rebuilt coarsest
            // level when they run.
            CurrentLevel.Set(ClusteringLayerLevels[ClusteringLayerLevels.Count - 1]);
            Layers.FireReevaluated();
        }

        private void AddLevel(string name, List<Cluster> clusters)
        {
            // Level numbers equal list positions, which CurrentClusteringLayerLevel_Set relies on
            // when it indexes ClusteringLayerLevels.
            ClusteringLayerLevels.Add(new Clustering(ClusteringLayerLevels.Count, clusters));
            ClusteringLayerNames.Add(name);
        }

        private static Cluster NewCluster(int start, int end, string name)
        {
            return new Cluster(start, end, name, Composition.GetPreset(CompositionPresets.Current));
        }

        private static Cluster Merge(List<Cluster> parts, string name)
        {
            // Spans from the first part's start to the last part's end; parts must be non-empty
            // and in order.
            return NewCluster(parts[0].start, parts[parts.Count - 1].end, name);
        }

        // Splits the list into runs: b joins a's run when joins(a, b), a being b's predecessor.
        private static List<List<Cluster>> GroupRuns(List<Cluster> clusters, Func<Cluster, Cluster, bool> joins)
        {
            var groups = new List<List<Cluster>>();
            for (int i = 0; i < clusters.Count; i++)
            {
                // The first cluster always opens a run; an empty list gives no runs.
                if (i > 0 && joins(clusters[i - 1], clusters[i]))
                    groups[groups.Count - 1].Add(clusters[i]);
                else
                    groups.Add(new List<Cluster> { clusters[i] });
            }
            return groups;
        }

        private static bool IsViewOrSelect(string name)
        {
            return name.StartsWith("view.") || name.StartsWith("select.");
        }

        private static string Kind(string name)
        {
            int dot = name.IndexOf('.');
            return dot < 0 ? name : name.Substring(0, dot);
        }

        public int CurrentClusteringLayerLevel_Get()
        {
            return CurrentLevel.Val.Level;
        }

        public void CurrentClusteringLayerLevel_Set(int i)
        {
            CurrentLevel.Set(ClusteringLayerLevels[i]);
        }

        /// <summary>To the coarser level, if there is one.</summary>
        public void CurrentClusteringLayerLevel_Up()
        {
            if (CurrentLevel.Val.Above != null)
                CurrentLevel.Set(CurrentLevel.Val.Above);
        }

        /// <summary>To the finer level, if there is one.</summary>
        public void CurrentClusteringLayerLevel_Down()
        {
            if (CurrentLevel.Val.Below != null)
                CurrentLevel.Set(CurrentLevel.Val.Below);
        }

        /// <summary>
        /// Prints, for n = 1..3, how often each run of n consecutive cluster names occurs, most
        /// frequent first.
        /// </summary>
        public void PrintTuplesInfo(List<Cluster> clusters)
        {
            for (int n = 1; n <= 3; n++)
            {
                var counts = new Dictionary<string, int>();
                // Example: names a, b, a with n = 2 give the keys a | b and b | a, each counted
                // once; a list shorter than n gives no keys.
                for (int i = 0; i + n <= clusters.Count; i++)
                {
                    var key = string.Join(" | ", clusters.Skip(i).Take(n).Select(c => c.name).ToArray());
                    int count;
                    counts.TryGetValue(key, out count);
                    counts[key] = count + 1;
                }
                Console.WriteLine("{0}-grams:", n);
                // Ties in count are ordered by key with ordinal comparison, so the output order
                // does not depend on culture.
                foreach (var kv in counts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal))
                    Console.WriteLine("  {0}: {1}", kv.Key, kv.Value);
            }
        }

        public void PrintSnapshotInfo(int i)
        {
            var s = Snapshots[i];
            Console.WriteLine("Snapshot {0}: {1}", i, s.Operation);
            Console.WriteLine("  Camera: {0} {1} {2} {3}", s.CameraTarget.ToStringFormatted(), s.CameraRotation.ToStringWXYZ(), s.CameraDistance, s.CameraOrtho ? "ortho" : "perspective");
            Console.WriteLine("  Vertices: {0}, Edges: {1}, Faces: {2}", s.UIDs.Count, s.Edges.Count, s.Faces.Count);
            Console.WriteLine("  Selected: {0}, Hidden: {1}", s.Selected.Count(b => b), s.Hidden.Count(b => b));
        }

        /// <summary>
        /// Prints, for every level, how many of its clusters carry each name.
        /// </summary>
        public void StatisticsDump()
        {
            for (int l = 0; l < ClusteringLayerLevels.Count; l++)
            {
                var clusters = ClusteringLayerLevels[l].GetClusters();
                Console.WriteLine("Level {0} {1}: {2} clusters", l, ClusteringLayerNames[l], clusters.Count);
                foreach (var g in clusters.GroupBy(c => c.name).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal))
                    Console.WriteLine("  {0}: {1}", g.Key, g.Count());
            }
        }
    }
}
