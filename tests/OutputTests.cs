/*
 * Checks the text that the history and viewer print to the console, and the images the viewer
 * saves. Capture redirects Console.Out into a string for one action, and Sections parses printed
 * counts into nested dictionaries for exact comparison. Made builds three snapshots (x.a, x.a,
 * x.b), the last with one selected and one hidden vertex. The window and image tests load the
 * example and end viewer threads in finally.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ModelingViewer.Tests
{
    public class OutputTests
    {
        static string Capture(Action action)
        {
            var old = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            // Console.Out is restored in finally, so a throwing action leaves later output
            // uncaptured.
            try { action(); } finally { Console.SetOut(old); }
            return writer.ToString();
        }

        // "header:" or "header: ..." lines, then "  name: count" lines under them
        static Dictionary<string, Dictionary<string, int>> Sections(string text)
        {
            var sections = new Dictionary<string, Dictionary<string, int>>();
            Dictionary<string, int> current = null;
            // Blank lines are dropped and '\r' is trimmed, so CRLF output parses.
            foreach (var line in text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0))
            {
                // The last ": " splits a line such as "  x.a | x.b: 1" at its count; it is
                // computed for every line but used only for indented ones.
                int colon = line.LastIndexOf(": ");
                if (!line.StartsWith(" "))
                    sections[line.Substring(0, line.IndexOf(':'))] = current = new Dictionary<string, int>();
                else
                    current[line.Substring(0, colon).Trim()] = int.Parse(line.Substring(colon + 2));
            }
            return sections;
        }

        static ModelingHistory Made()
        {
            // The trailing s and h mark vertex 0 selected and vertex 1 hidden, as the Selected and
            // Hidden counts confirm.
            return TestSupport.LoadText("snapshot x.a", "v 0 0 0 0", "snapshot x.a", "v 0 1 0 0",
                "snapshot x.b", "v 0 1 0 0 s", "v 1 2 0 0 h", "v 2 3 0 0", "e 0 1", "e 1 2", "f 0 1 2");
        }

        [Fact]
        public void PrintTuplesInfoCountsRunsOfOneToThreeNames()
        {
            var h = Made();
            var s = Sections(Capture(() => h.PrintTuplesInfo(h.ClusteringLayerLevels[0].GetClusters())));
            // Three clusters give three 1-grams, two consecutive pairs and one triple.
            Assert.Equal(new Dictionary<string, int> { { "x.a", 2 }, { "x.b", 1 } }, s["1-grams"]);
            Assert.Equal(new Dictionary<string, int> { { "x.a | x.a", 1 }, { "x.a | x.b", 1 } }, s["2-grams"]);
            Assert.Equal(new Dictionary<string, int> { { "x.a | x.a | x.b", 1 } }, s["3-grams"]);
        }

        [Fact]
        public void StatisticsDumpCountsOperationsPerLevel()
        {
            var h = Made();
            var s = Sections(Capture(h.StatisticsDump));
            Assert.Equal(h.ClusteringLayerLevels.Count, s.Count);
            Assert.Equal(new Dictionary<string, int> { { "x.a", 2 }, { "x.b", 1 } }, s.First(kv => kv.Key.StartsWith("Level 0")).Value);
            // At level 1 the two consecutive x.a snapshots count once, and at level 3 names count
            // by the part before the dot.
            Assert.Equal(new Dictionary<string, int> { { "x.a", 1 }, { "x.b", 1 } }, s.First(kv => kv.Key.StartsWith("Level 1")).Value);
            Assert.Equal(new Dictionary<string, int> { { "x", 1 } }, s.First(kv => kv.Key.StartsWith("Level 3")).Value);
        }

        [Fact]
        public void PrintSnapshotInfoPrintsTheSnapshotsCounts()
        {
            // Index 2 is the x.b snapshot.
            var text = Capture(() => Made().PrintSnapshotInfo(2));
            Assert.Contains("x.b", text);
            Assert.Contains("Vertices: 3, Edges: 2, Faces: 1", text);
            Assert.Contains("Selected: 1, Hidden: 1", text);
        }

        [Fact]
        public void PrintOTagsInViewWindowPrintsEveryClusterOfTheWindow()
        {
            try
            {
                var hist = TestSupport.LoadExample();
                var tl = Timeline.timeline = new Timeline(hist);
                using (var win = new ViewerWindow(hist))
                {
                    // The Info drop-down is a private field, read through reflection to reach its
                    // menu item.
                    var info = (ToolStripDropDownButton)typeof(ViewerWindow).GetField("tsbInfo",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(win);
                    var print = info.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "Print OTags in View Window");
                    var lines = Capture(print.PerformClick).Split('\n').Select(l => l.TrimEnd('\r')).ToList();
                    var level = hist.CurrentLevel.Val;
                    // The view window's start and end map to cluster indices at the current level;
                    // last > first makes it span at least two clusters.
                    int first = level.GetClusterIndex(tl.GetIndex0ViewWindowStart()), last = level.GetClusterIndex(tl.GetIndex0ViewWindowEnd());
                    Assert.True(last > first);
                    var expected = level.GetClusters().Skip(first).Take(last - first + 1).Select(c => c.GetOTag());
                    // Every line except the first and the last must be an OTag of those clusters,
                    // in order.
                    Assert.Equal(expected, lines.Skip(1).Take(lines.Count - 2));
                }
            }
            finally { TestSupport.EndThreads(); }
        }

        [Fact]
        public void SaveSnapshotWritesColourDepthAndMaskImagesAndCounts()
        {
            var h = TestSupport.LoadExample();
            // A fresh random directory keeps these files apart and is deleted in finally.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string prefix = Path.Combine(dir, "snap");
            ModelViewerControl v = null;
            try
            {
                v = new ModelViewerControl(h, true) { Size = new Size(64, 48) };
                v.ViewEasing.Set(false);
                var until = DateTime.Now.AddSeconds(10);
                // Repaints and pumps messages for up to 10 seconds until a frame is drawn, so the
                // saved images show one.
                while (!v.HasRendered && DateTime.Now < until)
                {
                    v.Refresh();
                    Application.DoEvents();
                }
                Assert.True(v.HasRendered);

                // Each save writes a four-digit numbered image plus d and m variants and advances
                // the number; resetting starts again at 0000.
                v.ResetSnapshotCount();
                Capture(() => { v.SaveSnapshot(prefix); v.SaveSnapshot(prefix); });
                foreach (var name in new[] { "0000", "0000d", "0000m", "0001", "0001d", "0001m" })
                    using (var image = new Bitmap(prefix + name + ".png"))
                        Assert.Equal(new Size(64, 48), image.Size);
                using (var depth = new Bitmap(prefix + "0000d.png")) // the cube is in view
                    Assert.Contains(Enumerable.Range(0, 64 * 48), i => depth.GetPixel(i % 64, i / 64).R > 0);

                foreach (var file in Directory.GetFiles(dir))
                    File.Delete(file);
                // After the files are deleted, a second reset must make the next save write 0000
                // again, not 0001.
                v.ResetSnapshotCount();
                Capture(() => v.SaveSnapshot(prefix));
                Assert.True(File.Exists(prefix + "0000.png"));
                Assert.False(File.Exists(prefix + "0001.png"));
            }
            finally
            {
                v?.Dispose();
                TestSupport.EndThreads();
                Directory.Delete(dir, true);
            }
        }
    }
}
