using System;
using System.Collections.Generic;
using System.Linq;
using Common.Libs.VMath;

namespace ModelingViewer
{
    /// <summary>
    /// One level of detail: consecutive clusters that together cover every snapshot once.
    /// Above is the coarser level, Below the finer one.
    /// </summary>
    public class Clustering
    {
        public int Level;
        public Clustering Above;
        public Clustering Below;

        protected List<Cluster> clusters;
        // cluster index of every snapshot
        protected int[] clusterofsnapshot;

        public Clustering(int level, List<Cluster> clusters)
        {
            Level = level;
            this.clusters = clusters;
            clusterofsnapshot = new int[clusters.Count == 0 ? 0 : clusters[clusters.Count - 1].end + 1];
            for (int i = 0; i < clusters.Count; i++)
                for (int s = clusters[i].start; s <= clusters[i].end; s++)
                    clusterofsnapshot[s] = i;
        }

        public List<Cluster> GetClusters()
        {
            return clusters;
        }

        public int GetClusterIndex(int snapshot)
        {
            return clusterofsnapshot[snapshot];
        }

        public int GetClusterIndex(Cluster cluster)
        {
            return clusters.IndexOf(cluster);
        }

        public Cluster GetCluster(int snapshot)
        {
            return clusters[GetClusterIndex(snapshot)];
        }

        public void CacheViewables(int most)
        {
            CacheViewables(most, 0, clusters.Count);
        }

        /// <summary>
        /// Fills cluster.viewable for the cluster indices start..end-1 with the viewer's default
        /// flags, at most `most` of them (0 = no limit).
        /// </summary>
        public void CacheViewables(int most, int start, int end)
        {
            if (most > 0)
                end = Math.Min(end, start + most);
            for (int i = start; i < end; i++)
                ModelingHistory.history.GetViewables(clusters[i], false, false, false, false);
        }
    }

    public class Cluster
    {
        public int start;
        public int end;
        public string name;
        public int[] snapshots;
        public int[] intervals;
        public Composition composition;
        public IndexedViewableAlpha[] viewable;
        // the GetViewables flags that viewable was made with
        public int viewableflags = -1;

        public Cluster(int start, int end, string name, Composition composition) : this(start, end, name, composition, null) { }

        public Cluster(int start, int end, string name, Composition composition, int[] intervals)
        {
            this.start = start;
            this.end = end;
            this.name = name;
            this.composition = composition;
            this.intervals = intervals;
            snapshots = Enumerable.Range(start, end - start + 1).ToArray();
        }

        public string GetOTag()
        {
            return name;
        }

        /// <summary>
        /// The time tags whose snapshot span overlaps this cluster.
        /// </summary>
        public List<string> GetTTags()
        {
            return ModelingHistory.history.ttags.Where(t => t.Item1 <= end && t.Item2 >= start).Select(t => t.Item3).ToList();
        }
    }

    public enum ComparisonModes { CurrentOnly, BeforeAfter, BeforeCurrentAfter }

    public enum CompositionPresets { Current, CompareBeforeAfter, Intervals }

    /// <summary>
    /// How GetViewables lays out a cluster. A Show_ flag is true only where GetViewables draws it:
    /// After the state after the cluster, Diff_AfterBefore its new faces tinted, Diff_BeforeAfter
    /// the removed geometry (with showRemoved), Provenance the lines from moved vertices' old to
    /// new places.
    /// </summary>
    public class Composition
    {
        public ComparisonModes Mode = ComparisonModes.CurrentOnly;
        public bool SeparateViewports_Use;
        public bool Intervals_Use;
        public int Intervals_Count;
        public Vec3f Compare_Offset = Vec3f.Zero;
        public bool Show_After = true;
        public bool Show_Diff_AfterBefore;
        public bool Show_Diff_BeforeAfter;
        public bool Show_End;
        public bool Show_Intersect_BeforeAfter;
        public bool Show_Provenance;

        public static Composition GetPreset(CompositionPresets preset)
        {
            switch (preset)
            {
                case CompositionPresets.Current:
                    return new Composition { Show_Diff_AfterBefore = true, Show_Diff_BeforeAfter = true, Show_Provenance = true };
                case CompositionPresets.CompareBeforeAfter:
                    return new Composition { Mode = ComparisonModes.BeforeAfter, SeparateViewports_Use = true, Show_Diff_AfterBefore = true, Show_Provenance = true };
                case CompositionPresets.Intervals:
                    return new Composition { SeparateViewports_Use = true, Intervals_Use = true, Intervals_Count = 5 };
                default:
                    throw new Exception("Unimplemented CompositionPreset " + preset);
            }
        }
    }
}
