using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ModelingViewer
{
    public partial class ModelingHistory
    {
        /// <summary>
        /// Sets the vertex's highlight; None removes it. Called by the brush for many vertices
        /// per mouse move, so it does nothing (and raises nothing) when the colour is unchanged.
        /// </summary>
        public void HighlightUID(int uid, HighlightColors colour)
        {
            if (highlights[uid] == colour)
                return;
            highlights[uid] = colour;
            FireHighlightedChanged();
        }

        public bool IsHighlighted(int uid)
        {
            return highlights[uid] != HighlightColors.None;
        }

        public void HighlightsClearAll()
        {
            bool changed = false;
            for (int uid = 0; uid < highlights.Length; uid++)
            {
                if (highlights[uid] == HighlightColors.None)
                    continue;
                highlights[uid] = HighlightColors.None;
                changed = true;
            }
            if (changed)
                FireHighlightedChanged();
        }

        /// <summary>
        /// Highlights, in red, every vertex that shares an edge or face with a vertex that was
        /// highlighted before the call (one step of growth).
        /// </summary>
        public void HighlightConnected(IndexedViewableAlpha[] viewables)
        {
            // judged against the highlights as they were, so growth stops after one step
            var before = highlights.Select(h => h != HighlightColors.None).ToArray();
            bool changed = false;
            foreach (var viewable in viewables)
            {
                for (var v = viewable; v != null; v = v.attached)
                {
                    for (int g = 0; g < v.Indices.Length; g++)
                    {
                        int size = v.GroupSizes[g];
                        if (size < 2)
                            continue;
                        var inds = v.Indices[g];
                        for (int e = 0; e + size <= inds.Length; e += size)
                        {
                            bool touches = false;
                            for (int k = e; k < e + size && !touches; k++)
                            {
                                int uid = v.VertUIDs[inds[k]];
                                touches = uid >= 0 && before[uid];
                            }
                            if (!touches)
                                continue;
                            for (int k = e; k < e + size; k++)
                            {
                                int uid = v.VertUIDs[inds[k]];
                                if (uid >= 0 && highlights[uid] == HighlightColors.None)
                                {
                                    highlights[uid] = HighlightColors.Red;
                                    changed = true;
                                }
                            }
                        }
                    }
                }
            }
            if (changed)
                FireHighlightedChanged();
        }

        public void HighlightByVTag(string tag, HighlightColors colour)
        {
            bool changed = false;
            for (int uid = 0; uid < vtags.Length; uid++)
            {
                if (highlights[uid] == colour || !vtags[uid].Contains(tag))
                    continue;
                highlights[uid] = colour;
                changed = true;
            }
            if (changed)
                FireHighlightedChanged();
        }

        public List<string> GetVTags(int uid)
        {
            return vtags[uid];
        }

        /// <summary>
        /// Adds the tag to the vertices the criterion picks (Highlighted: every highlighted
        /// vertex); cluster is not used by that criterion.
        /// </summary>
        public void AddVTag(Cluster cluster, string tag, AddVTagCriterion criterion)
        {
            bool changed = false;
            for (int uid = 0; uid < vtags.Length; uid++)
            {
                if (!IsHighlighted(uid) || vtags[uid].Contains(tag))
                    continue;
                vtags[uid].Add(tag);
                changed = true;
            }
            if (changed)
                FireTagsChanged();
        }

        /// <summary>Writes one "uid TAB tag" line per vertex tag.</summary>
        public void SaveVTags(string file)
        {
            using (var w = new StreamWriter(file))
            {
                for (int uid = 0; uid < vtags.Length; uid++)
                    foreach (var tag in vtags[uid])
                        w.WriteLine(uid.ToString(CultureInfo.InvariantCulture) + "\t" + tag);
            }
        }

        /// <summary>
        /// Replaces the vertex tags with those in the file (as SaveVTags writes it); UIDs this
        /// history does not have are skipped.
        /// </summary>
        public void LoadVTags(string file)
        {
            if (!File.Exists(file))
            {
                Console.WriteLine("vtags: no file " + file);
                return;
            }
            foreach (var tags in vtags)
                tags.Clear();
            foreach (var line in File.ReadLines(file))
            {
                int tab = line.IndexOf('\t');
                int uid;
                if (tab < 0 || !int.TryParse(line.Substring(0, tab), NumberStyles.Integer, CultureInfo.InvariantCulture, out uid))
                    continue;
                if (uid < 0 || uid >= vtags.Length)
                    continue;
                var tag = line.Substring(tab + 1);
                if (!vtags[uid].Contains(tag))
                    vtags[uid].Add(tag);
            }
            FireTagsChanged();
        }

        public void AddTTag(Cluster cluster, string tag)
        {
            AddTTag(cluster.start, cluster.end, tag);
        }

        /// <summary>Tags the snapshots start..end (inclusive).</summary>
        public void AddTTag(int start, int end, string tag)
        {
            ttags.Add(Tuple.Create(start, end, tag));
            FireTagsChanged();
        }

        public bool[] GetSelectedVerts_Snapshot(int i)
        {
            var snap = Snapshots[i];
            var selected = new bool[UniqueVertCount];
            for (int k = 0; k < snap.UIDs.Count; k++)
                if (snap.Selected[k])
                    selected[snap.UIDs[k]] = true;
            return selected;
        }
    }
}
