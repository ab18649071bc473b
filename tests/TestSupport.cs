using System;
using System.IO;
using System.Threading;
using Xunit;

// The program keeps its history, timeline and window in statics, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModelingViewer.Tests
{
    public static class TestSupport
    {
        /// <summary>The example history of examples/, found above the test assembly.</summary>
        public static string ExamplePath
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "examples", "box.history")))
                    dir = dir.Parent;
                return Path.Combine(dir.FullName, "examples", "box.history");
            }
        }

        /// <summary>Loads a history as Program does: it becomes ModelingHistory.history.</summary>
        public static ModelingHistory Load(string path)
        {
            ModelingHistory.ENDING = false;
            ModelingHistory.history = new ModelingHistory(path);
            return ModelingHistory.history;
        }

        public static ModelingHistory LoadExample()
        {
            return Load(ExamplePath);
        }

        /// <summary>Loads a history written from the given lines to a temporary file.</summary>
        public static ModelingHistory LoadText(params string[] lines)
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            try { return Load(path); }
            finally { File.Delete(path); }
        }

        /// <summary>
        /// Ends the threads that viewers and the window start (they poll ModelingHistory.ENDING),
        /// so none outlives its test.
        /// </summary>
        public static void EndThreads()
        {
            ModelingHistory.ENDING = true;
            Thread.Sleep(100);
        }
    }
}
