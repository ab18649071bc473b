/*
 * Reads a recorded history text file, line by line, into a list of snapshots. A "snapshot" line
 * opens each snapshot, and the camera, vertex, edge and face lines after it fill it in. Any parse
 * failure is rethrown as a FormatException that names the file and line. After parsing, it sizes
 * the per-UID arrays (highlights, tags, final positions) to one more than the largest vertex UID,
 * so a UID indexes them directly. It fills the final positions from the snapshots, then calls
 * BuildLayers. The two events let other code react when highlights or tags change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Common.Libs.MiscFunctions;
using Common.Libs.VMath;

namespace ModelingViewer
{
    /// <summary>
    /// The whole mesh after one recorded operation, with the artist's camera at that moment.
    /// Vertex data are parallel lists; edges and faces name vertices by UID.
    /// </summary>
    public class Snapshot
    {
        /// <summary>
        /// The rest of the "snapshot" line after its keyword, trimmed, or empty when nothing
        /// follows it.
        /// </summary>
        public string Operation;
        public Vec3f CameraTarget;
        public Quatf CameraRotation;
        public float CameraDistance;
        public bool CameraOrtho;

        /// <summary>
        /// The vertex lists are parallel: index i in UIDs, Positions, Selected and Hidden describes
        /// the same vertex.
        /// </summary>
        public List<int> UIDs = new List<int>();
        public List<Vec3f> Positions = new List<Vec3f>();
        public List<bool> Selected = new List<bool>();
        public List<bool> Hidden = new List<bool>();
        public List<int[]> Edges = new List<int[]>();
        public List<int[]> Faces = new List<int[]>();
        // UID -> index into the vertex lists
        public Dictionary<int, int> IndexOf = new Dictionary<int, int>();
    }

    /// <summary>
    /// A recorded modelling history (see README for the file format), its levels of detail,
    /// filters, highlights and tags.
    /// </summary>
    public partial class ModelingHistory
    {
        /// <summary>
        /// Set by Program.Main once loading succeeds.
        /// </summary>
        public static ModelingHistory history = null;
        /// <summary>
        /// True when "--debug" follows the file argument on the command line.
        /// </summary>
        public static bool DEBUGMODE = false;
        public static bool ENDING = false;
        public static bool OSX = false;

        public event Action HighlightedChanged;
        public event Action TagsChanged;

        public List<Snapshot> Snapshots = new List<Snapshot>();
        public int SnapshotCount { get { return Snapshots.Count; } }
        /// <summary>
        /// One more than the largest UID on any "v" line, so UIDs 0, 3 and 7 give 8, and slots 1,
        /// 2, 4, 5 and 6 stay unused.
        /// </summary>
        public int UniqueVertCount { get; private set; }

        public FilteringSet Filters = new FilteringSet();

        // per UID: its highlight, its tags, and the last place it had in the history
        protected HighlightColors[] highlights;
        protected List<string>[] vtags;
        protected Vec3f[] finalpositions;
        // time tags: first snapshot, last snapshot, tag
        internal List<Tuple<int, int, string>> ttags = new List<Tuple<int, int, string>>();

        /// <summary>
        /// Throws FormatException for malformed content or a file with no snapshots; I/O errors
        /// from reading pass through.
        /// </summary>
        public ModelingHistory(string filename)
        {
            Snapshot snap = null;
            int lineno = 0;
            foreach (var rawline in File.ReadLines(filename))
            {
                // Counted before the blank and comment check, so reported line numbers match the
                // file even across skipped lines.
                lineno++;
                var line = rawline.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                var parts = line.SplitOnce(' ');
                // Tokens split on spaces and tabs with empties dropped; parts is used only for the
                // snapshot line, so an operation name keeps its inner spaces.
                var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts[0] == "snapshot")
                {
                    snap = new Snapshot { Operation = parts.Length > 1 ? parts[1].Trim() : "" };
                    // The camera carries over from the previous snapshot, so a snapshot without a
                    // camera line keeps the last view.
                    if (Snapshots.Count > 0)
                    {
                        var prev = Snapshots[Snapshots.Count - 1];
                        snap.CameraTarget = prev.CameraTarget;
                        snap.CameraRotation = prev.CameraRotation;
                        snap.CameraDistance = prev.CameraDistance;
                        snap.CameraOrtho = prev.CameraOrtho;
                    }
                    else
                    {
                        // The first snapshot's defaults: rotation (1, 0, 0, 0), distance 10, a
                        // default-valued target and perspective (not ortho).
                        snap.CameraRotation = new Quatf(1, 0, 0, 0);
                        snap.CameraDistance = 10;
                    }
                    Snapshots.Add(snap);
                    continue;
                }
                // Any camera, vertex, edge or face line before the first "snapshot" line is
                // rejected.
                if (snap == null)
                    throw new FormatException(filename + ":" + lineno + ": data before the first snapshot line");
                try
                {
                    switch (words[0])
                    {
                        case "camera":
                            snap.CameraTarget = new Vec3f(ParseFloat(words[1]), ParseFloat(words[2]), ParseFloat(words[3]));
                            snap.CameraRotation = new Quatf(ParseFloat(words[4]), ParseFloat(words[5]), ParseFloat(words[6]), ParseFloat(words[7]));
                            snap.CameraDistance = ParseFloat(words[8]);
                            // Ortho only when the tenth token is exactly "1"; any other value
                            // means perspective.
                            snap.CameraOrtho = words[9] == "1";
                            break;
                        case "v":
                            // Format: "v uid x y z [flags]". For example, "v 4 0 1 2 s h" adds
                            // vertex 4 at (0, 1, 2) as both selected and hidden.
                            int uid = int.Parse(words[1], CultureInfo.InvariantCulture);
                            // If a UID repeats within one snapshot, IndexOf points to the later
                            // entry, while both stay in the lists.
                            snap.IndexOf[uid] = snap.UIDs.Count;
                            snap.UIDs.Add(uid);
                            snap.Positions.Add(new Vec3f(ParseFloat(words[2]), ParseFloat(words[3]), ParseFloat(words[4])));
                            snap.Selected.Add(words.Skip(5).Contains("s"));
                            snap.Hidden.Add(words.Skip(5).Contains("h"));
                            UniqueVertCount = Math.Max(UniqueVertCount, uid + 1);
                            break;
                        case "e":
                        case "f":
                            // Every UID must already appear on an earlier "v" line of the same
                            // snapshot, since the check uses IndexOf as it stands now.
                            var uids = words.Skip(1).Select(w => int.Parse(w, CultureInfo.InvariantCulture)).ToArray();
                            if (uids.Any(u => !snap.IndexOf.ContainsKey(u)))
                                throw new FormatException("a vertex UID that this snapshot does not hold");
                            // An edge needs exactly 2 UIDs, and a face needs 3 or 4.
                            if (words[0] == "e" && uids.Length == 2) snap.Edges.Add(uids);
                            else if (words[0] == "f" && (uids.Length == 3 || uids.Length == 4)) snap.Faces.Add(uids);
                            else throw new FormatException("wrong number of vertices");
                            break;
                        default:
                            throw new FormatException("unknown line kind '" + words[0] + "'");
                    }
                }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is OverflowException)
                {
                    // A missing token (IndexOutOfRange), a bad number (Format) or an out-of-range
                    // integer (Overflow) is rethrown with a "file:line:" prefix, keeping the cause
                    // as inner exception.
                    throw new FormatException(filename + ":" + lineno + ": " + e.Message, e);
                }
            }
            if (Snapshots.Count == 0)
                throw new FormatException(filename + ": no snapshots");

            // Every highlight starts as None.
            highlights = new HighlightColors[UniqueVertCount];
            vtags = Enumerable.Range(0, UniqueVertCount).Select(i => new List<string>()).ToArray();
            finalpositions = new Vec3f[UniqueVertCount];
            // Later snapshots overwrite earlier ones, so each UID keeps the position from the last
            // snapshot that holds it. For example, a vertex at (0,0,0) in snapshot 0 and at
            // (1,0,0) in snapshot 2, and absent afterwards, ends at (1,0,0).
            foreach (var s in Snapshots)
                for (int i = 0; i < s.UIDs.Count; i++)
                    finalpositions[s.UIDs[i]] = s.Positions[i];

            // Runs last, once every snapshot and per-UID array exists.
            BuildLayers();
        }

        static float ParseFloat(string s)
        {
            // The invariant culture makes "1.5" parse the same on any system locale.
            return float.Parse(s, CultureInfo.InvariantCulture);
        }

        protected void FireHighlightedChanged()
        {
            // Does nothing when no handler is attached.
            if (HighlightedChanged != null) HighlightedChanged();
        }

        protected void FireTagsChanged()
        {
            if (TagsChanged != null) TagsChanged();
        }
    }
}
