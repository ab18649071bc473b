using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;

using Common.Libs.MiscFunctions;
using Common.Libs.VMath;

using Color = System.Drawing.Color;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;

namespace ModelingViewer
{
    /// <summary>
    /// OpenGL control that paints Camera's view: clears to RenderOptBackColor, sets the camera
    /// matrices and calls RenderData. Subclasses draw with the immediate-mode helpers below, each of
    /// which sets the matrices it needs, and handle the mouse in HandleMouse.
    /// </summary>
    public class ViewerControl : GLControl
    {
        protected CameraProperties Camera = new CameraProperties();

        public Property<Color> RenderOptBackColor = new Property<Color>("Background Color", Color.DimGray);

        protected ToolStrip toolstrip;

        protected Point lastMouseLocation;
        protected bool bMouseInside = false;
        protected bool bShiftPressed = false;
        protected bool bControlPressed = false;
        protected bool bHideCuror = false;

        private volatile bool rendering = false;
        private static Cursor blankCursor;

        public ViewerControl() : base(new GraphicsMode(new ColorFormat(32), 24))
        {
            RenderOptBackColor.PropertyChanged += (o, e) => RefreshControl();
            Camera.Properties.PropertyChanged += (o, e) => RefreshControl();
            // Subclasses need the GL context right away (buffers, textures), so the handle is
            // created here rather than when the control is first shown.
            CreateControl();
        }

        /// <summary>True while the control paints.</summary>
        public bool IsRendering { get { return rendering; } }

        public CameraProperties GetCamera()
        {
            return Camera;
        }

        /// <summary>Asks for a repaint; may be called from any thread.</summary>
        public void RefreshControl()
        {
            if (IsDisposed || Disposing || !IsHandleCreated)
                return;
            try
            {
                if (InvokeRequired)
                    BeginInvoke(new Action(Invalidate));
                else
                    Invalidate();
            }
            catch (InvalidOperationException)
            {
                // The handle went away between the check and the call (window closing).
            }
        }

        public void SetToolStrip(ToolStrip ts)
        {
            toolstrip = ts;
            InitToolStrip();
        }

        protected virtual void InitToolStrip()
        {
        }

        /// <summary>Draws the scene; called while painting with Camera's matrices set.</summary>
        public virtual void RenderData()
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!IsHandleCreated || IsDisposed)
                return;
            MakeCurrent();
            rendering = true;
            try
            {
                GL.Enable(EnableCap.DepthTest);
                // Annotations are drawn over the mesh at the same depth, after it.
                GL.DepthFunc(DepthFunction.Lequal);
                GL.Enable(EnableCap.Blend);
                GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
                Color c = RenderOptBackColor.Val;
                GL.ClearColor(c.R / 255.0f, c.G / 255.0f, c.B / 255.0f, 1.0f);
                GL.Viewport(0, 0, Width, Height);
                GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
                SetCameraMatrices();
                RenderData();
                SwapBuffers();
            }
            finally
            {
                rendering = false;
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (IsHandleCreated && Width > 0 && Height > 0)
            {
                MakeCurrent();
                GL.Viewport(0, 0, Width, Height);
            }
            Camera.Resize(Width, Height);
        }

        #region Mouse

        /// <summary>
        /// Called for every mouse event before lastMouseLocation is updated, so lastMouseLocation
        /// is still the previous position.
        /// </summary>
        protected virtual void HandleMouse(MouseEventArgs e, ViewerControlMouseStates state)
        {
        }

        protected virtual void HandleMouseEnter()
        {
        }

        protected virtual void HandleMouseLeave()
        {
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Focus brings the wheel and the keys to this viewer.
            Focus();
            DispatchMouse(e, ViewerControlMouseStates.MouseDown);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            DispatchMouse(e, ViewerControlMouseStates.MouseMove);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            DispatchMouse(e, ViewerControlMouseStates.MouseUp);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            DispatchMouse(e, ViewerControlMouseStates.MouseWheel);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            bMouseInside = true;
            HandleMouseEnter();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            bMouseInside = false;
            HandleMouseLeave();
        }

        private void DispatchMouse(MouseEventArgs e, ViewerControlMouseStates state)
        {
            bShiftPressed = (Control.ModifierKeys & Keys.Shift) != 0;
            bControlPressed = (Control.ModifierKeys & Keys.Control) != 0;
            HandleMouse(e, state);
            lastMouseLocation = e.Location;
        }

        /// <summary>Hides the system cursor over the control while bHideCuror, else shows the default.</summary>
        protected void SetMouseCursor()
        {
            if (bHideCuror)
            {
                if (blankCursor == null)
                    blankCursor = CreateBlankCursor();
                Cursor = blankCursor;
            }
            else
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>A fully transparent 32x32 cursor, built as a .cur file in memory.</summary>
        private static Cursor CreateBlankCursor()
        {
            try
            {
                var ms = new MemoryStream();
                var w = new BinaryWriter(ms);
                // ICONDIR, one ICONDIRENTRY (hotspot 0,0), then a 1 bpp DIB: header, palette,
                // XOR mask all 0 and AND mask all 1 (transparent).
                w.Write((short)0); w.Write((short)2); w.Write((short)1);
                w.Write((byte)32); w.Write((byte)32); w.Write((byte)2); w.Write((byte)0);
                w.Write((short)0); w.Write((short)0);
                int size = 40 + 8 + 128 + 128;
                w.Write(size); w.Write(22);
                w.Write(40); w.Write(32); w.Write(64); w.Write((short)1); w.Write((short)1);
                w.Write(0); w.Write(256); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
                w.Write(0); w.Write(0x00FFFFFF);
                w.Write(new byte[128]);
                for (int i = 0; i < 128; i++)
                    w.Write((byte)0xFF);
                w.Flush();
                ms.Position = 0;
                return new Cursor(ms);
            }
            catch (Exception)
            {
                return Cursors.Cross;
            }
        }

        #endregion

        #region Drawing helpers

        /// <summary>Loads Camera's projection and view matrices and the state for plain geometry.</summary>
        protected void SetCameraMatrices()
        {
            Matrix4 proj = Camera.GetProjectionMatrix();
            Matrix4 view = Camera.GetViewMatrix();
            GL.MatrixMode(MatrixMode.Projection);
            GL.LoadMatrix(ref proj);
            GL.MatrixMode(MatrixMode.Modelview);
            GL.LoadMatrix(ref view);
            // Text drawing in between switches texturing on and depth test off.
            GL.Disable(EnableCap.Texture2D);
            GL.Enable(EnableCap.DepthTest);
            GL.Enable(EnableCap.Blend);
        }

        /// <summary>Draws points (GroupSize 1), lines (2) or triangles (3) with per-vertex colours.</summary>
        public void RenderViewable(FlattenedViewable viewable)
        {
            SetCameraMatrices();
            GL.Begin(Primitive(viewable.GroupSize));
            for (int i = 0; i < viewable.nVerts; i++)
            {
                Vec3f c = viewable.Colors[i], v = viewable.Verts[i];
                GL.Color3(c.x, c.y, c.z);
                GL.Vertex3(v.x, v.y, v.z);
            }
            GL.End();
        }

        /// <summary>
        /// Draws every group of the viewable and of its attached chain: points, lines, and
        /// triangles and quads flat-shaded by how squarely they face the camera (outlines only when
        /// wireframe).
        /// </summary>
        public void RenderViewable(IndexedViewableAlpha viewable, bool wireframe)
        {
            SetCameraMatrices();
            GL.PointSize(4.0f);
            GL.LineWidth(1.0f);
            Vec3f forward = Camera.GetForward();
            for (var v = viewable; v != null; v = v.attached)
            {
                for (int g = 0; g < v.Indices.Length; g++)
                {
                    int size = v.GroupSizes[g];
                    int[] ind = v.Indices[g];
                    if (size <= 2)
                    {
                        GL.Begin(Primitive(size));
                        foreach (int i in ind)
                            Vertex(v, i, 1.0f);
                        GL.End();
                        continue;
                    }

                    // Faces are pushed back a little so edges and points on them stay visible.
                    GL.Enable(EnableCap.PolygonOffsetFill);
                    GL.PolygonOffset(1.0f, 1.0f);
                    if (!wireframe)
                        GL.Begin(Primitive(size));
                    for (int e = 0; e + size <= ind.Length; e += size)
                    {
                        if (wireframe)
                        {
                            GL.Begin(PrimitiveType.LineLoop);
                            for (int k = 0; k < size; k++)
                                Vertex(v, ind[e + k], 1.0f);
                            GL.End();
                            continue;
                        }
                        Vec3f a = v.Verts[ind[e]], b = v.Verts[ind[e + 1]], c = v.Verts[ind[e + 2]];
                        Vec3f n = Vec3f.Normalize(Vec3f.Cross(b - a, c - a));
                        // Two-sided: a face seen edge-on is dark, one seen square-on is lit fully.
                        float shade = 0.35f + 0.65f * Math.Abs(n % forward);
                        for (int k = 0; k < size; k++)
                            Vertex(v, ind[e + k], shade);
                    }
                    if (!wireframe)
                        GL.End();
                    GL.Disable(EnableCap.PolygonOffsetFill);
                }
            }
        }

        /// <summary>A small cross at Camera's target; size is relative to the camera distance.</summary>
        public void RenderCameraTarget(float size, Vec3f color)
        {
            SetCameraMatrices();
            Vec3f t = Camera.GetTarget();
            float s = size * Camera.GetDistance() * 2;
            GL.Color3(color.x, color.y, color.z);
            GL.Begin(PrimitiveType.Lines);
            GL.Vertex3(t.x - s, t.y, t.z); GL.Vertex3(t.x + s, t.y, t.z);
            GL.Vertex3(t.x, t.y - s, t.z); GL.Vertex3(t.x, t.y + s, t.z);
            GL.Vertex3(t.x, t.y, t.z - s); GL.Vertex3(t.x, t.y, t.z + s);
            GL.End();
        }

        public void RenderGridXZ(float alpha)
        {
            RenderGrid(Vec3f.X, Vec3f.Z, alpha);
        }

        public void RenderGridYZ(float alpha)
        {
            RenderGrid(Vec3f.Y, Vec3f.Z, alpha);
        }

        public void RenderGridXY(float alpha)
        {
            RenderGrid(Vec3f.X, Vec3f.Y, alpha);
        }

        /// <summary>
        /// The world axes (X red, Y green, Z blue) turned by the camera rotation, filling the
        /// current viewport.
        /// </summary>
        public void RenderRotationGizmo()
        {
            int[] vp = new int[4];
            GL.GetInteger(GetPName.Viewport, vp);
            float aspect = vp[3] > 0 ? (float)vp[2] / vp[3] : 1.0f;
            // Only the rotation of the view: the inverse camera rotation as a matrix.
            Quatf q = Camera.GetRotation();
            Vec3f r = q.Rotate(Vec3f.X), u = q.Rotate(Vec3f.Y), b = q.Rotate(Vec3f.Z);
            Matrix4 view = new Matrix4(r.x, u.x, b.x, 0, r.y, u.y, b.y, 0, r.z, u.z, b.z, 0, 0, 0, 0, 1);
            Matrix4 proj = Matrix4.CreateOrthographic(2.4f * aspect, 2.4f, -2, 2);
            GL.MatrixMode(MatrixMode.Projection);
            GL.LoadMatrix(ref proj);
            GL.MatrixMode(MatrixMode.Modelview);
            GL.LoadMatrix(ref view);
            GL.Disable(EnableCap.Texture2D);
            GL.Disable(EnableCap.DepthTest);
            GL.LineWidth(2.0f);
            GL.Begin(PrimitiveType.Lines);
            GL.Color3(1.0f, 0.2f, 0.2f); GL.Vertex3(0, 0, 0); GL.Vertex3(1, 0, 0);
            GL.Color3(0.2f, 1.0f, 0.2f); GL.Vertex3(0, 0, 0); GL.Vertex3(0, 1, 0);
            GL.Color3(0.3f, 0.5f, 1.0f); GL.Vertex3(0, 0, 0); GL.Vertex3(0, 0, 1);
            GL.End();
            GL.LineWidth(1.0f);
            GL.Enable(EnableCap.DepthTest);
        }

        /// <summary>A line loop: centre + axisX cos t + axisY sin t.</summary>
        public void RenderCircle(Vec3f centre, Vec3f axisX, Vec3f axisY, Vec3f color)
        {
            SetCameraMatrices();
            const int segments = 48;
            GL.Color3(color.x, color.y, color.z);
            GL.Begin(PrimitiveType.LineLoop);
            for (int i = 0; i < segments; i++)
            {
                double t = 2 * Math.PI * i / segments;
                Vec3f p = centre + axisX * (float)Math.Cos(t) + axisY * (float)Math.Sin(t);
                GL.Vertex3(p.x, p.y, p.z);
            }
            GL.End();
        }

        /// <summary>
        /// For each element of group g, draws label(offset of the element's first index in
        /// Indices[g]) centred on the element's projected centre. Empty labels and elements outside
        /// the view are skipped. Leaves the text projection of the current viewport set.
        /// </summary>
        public void RenderLabeledGroups(IndexedViewableAlpha viewable, int g, GLText gltext, Func<int, string> label)
        {
            int[] vp = new int[4];
            GL.GetInteger(GetPName.Viewport, vp);
            gltext.InitTexturing(vp[2], vp[3]);
            int size = viewable.GroupSizes[g];
            int[] ind = viewable.Indices[g];
            for (int e = 0; e + size <= ind.Length; e += size)
            {
                string text = label(e);
                if (string.IsNullOrEmpty(text))
                    continue;
                Vec3f centre = Vec3f.Zero;
                for (int k = 0; k < size; k++)
                    centre += viewable.Verts[ind[e + k]];
                Vec3f ndc = Project3DTo2D(centre * (1.0f / size));
                if (ndc.z < -1 || ndc.z > 1 || Math.Abs(ndc.x) > 1 || Math.Abs(ndc.y) > 1)
                    continue;
                double left = (ndc.x + 1) / 2 * vp[2] - text.Length * gltext.CharWidth / 2.0;
                double top = (1 - ndc.y) / 2 * vp[3] - gltext.LineHeight / 2.0;
                gltext.WriteString(left, ref top, text, GLTextPosition.LeftTop);
            }
        }

        /// <summary>World point to normalised device coordinates through Camera's matrices.</summary>
        public Vec3f Project3DTo2D(Vec3f v)
        {
            return Camera.ProjectNDC(v);
        }

        /// <summary>Normalised device coordinates to the world point, through Camera's matrices.</summary>
        public Vec3f Unproject2DTo3D(Vec3f ndc)
        {
            return Camera.UnprojectNDC(ndc);
        }

        private void RenderGrid(Vec3f axisA, Vec3f axisB, float alpha)
        {
            if (alpha <= 0.001f)
                return;
            SetCameraMatrices();
            const int half = 10;
            Color c = RenderOptBackColor.Val;
            // Contrasting grey: light on dark backgrounds, dark on light ones.
            float grey = c.GetBrightness() > 0.5f ? 0.0f : 1.0f;
            GL.Color4(grey, grey, grey, alpha);
            GL.Begin(PrimitiveType.Lines);
            for (int i = -half; i <= half; i++)
            {
                Vec3f p0 = axisA * i - axisB * half, p1 = axisA * i + axisB * half;
                Vec3f q0 = axisB * i - axisA * half, q1 = axisB * i + axisA * half;
                GL.Vertex3(p0.x, p0.y, p0.z); GL.Vertex3(p1.x, p1.y, p1.z);
                GL.Vertex3(q0.x, q0.y, q0.z); GL.Vertex3(q1.x, q1.y, q1.z);
            }
            GL.End();
        }

        private static void Vertex(IndexedViewableAlpha v, int i, float shade)
        {
            Vec4f c = v.Colors[i];
            Vec3f p = v.Verts[i];
            GL.Color4(c.x * shade, c.y * shade, c.z * shade, c.w);
            GL.Vertex3(p.x, p.y, p.z);
        }

        private static PrimitiveType Primitive(int groupSize)
        {
            switch (groupSize)
            {
                case 1: return PrimitiveType.Points;
                case 2: return PrimitiveType.Lines;
                case 3: return PrimitiveType.Triangles;
                default: return PrimitiveType.Quads;
            }
        }

        #endregion
    }
}
