/*
 * Entry point. It loads the history named by the first argument, exiting with 2 when no argument
 * is given and with 1 after printing the error when loading fails. On success it publishes the
 * history and flags in static fields, creates the timeline and runs the viewer window until it
 * closes, then returns 0.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ModelingViewer
{
    public static class Program
    {
        /// <summary>
        /// ModelingViewer.exe &lt;history file&gt; [--debug]
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: ModelingViewer.exe <history file> [--debug]");
                return 2;
            }

            ModelingHistory history;
            try
            {
                // FileNotFoundException and DirectoryNotFoundException derive from IOException, so
                // the filter below catches them too.
                history = new ModelingHistory(args[0]);
            }
            catch (Exception e) when (e is System.IO.IOException || e is FormatException || e is UnauthorizedAccessException)
            {
                Console.Error.WriteLine("cannot load " + args[0] + ": " + e.Message);
                return 1;
            }
            ModelingHistory.history = history;
            // Index 0 is the file, so "--debug" counts only after it; given first, it would be
            // taken as the file name.
            ModelingHistory.DEBUGMODE = Array.IndexOf(args, "--debug") > 0;
            ModelingHistory.OSX = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
            Timeline.timeline = new Timeline(history);

            Application.EnableVisualStyles();
            Application.Run(new ViewerWindow(history));
            return 0;
        }
    }
}
