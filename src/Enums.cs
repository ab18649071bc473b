/*
 * Enumerations for the viewer's view choices, camera smoothing, themes, mouse tools and mouse
 * events, tag criteria and text placement, plus a struct that records a mouse position.
 */
using System.Windows.Forms;

namespace ModelingViewer
{
    public enum ViewSelections { Artist, BestView, User }

    public enum CameraSmoothing { Gaussian, Bilateral, Binary }

    public enum RenderingThemes { White, Black, DarkGray }

    /// <summary>
    /// The tools of ModelViewerControl.HandleMouse; the button overrides pick some of them.
    /// </summary>
    public enum ViewerMouseStates
    {
        Nothing,
        PanAndTiltCamera,
        Zoom,
        ResizeBrush,
        OrbitOnlyCamera,
        OrbitAndDollyCamera,
        TruckCamera,
        TruckCameraRightForward,
        HighlightLine,
        HighlightSphere
    }

    public enum ViewerControlMouseStates { MouseDown, MouseMove, MouseUp, MouseWheel }

    public enum AddVTagCriterion { Highlighted }

    public enum GLTextPosition { LeftTop }

    /// <summary>
    /// Pairs an x, y position with MouseButtons flags, which can combine several pressed buttons.
    /// </summary>
    public struct MouseStatus
    {
        public int x;
        public int y;
        public MouseButtons buttons;
    }
}
