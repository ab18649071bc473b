using System;
using System.Drawing;
using System.Drawing.Imaging;

using OpenTK.Graphics.OpenGL;

using Common.Libs.MiscFunctions;

namespace ModelingViewer
{
    /// <summary>
    /// Draws text in pixel coordinates from a glyph atlas: printable ASCII 32..126 in a grid of 16
    /// columns by 6 rows of equal cells, drawn one texel per pixel.
    /// </summary>
    public class GLText
    {
        private const int Columns = 16;
        private const int Rows = 6;
        private const int Margin = 4;

        private Bitmap atlas;
        private int texture = 0;
        private int cellw, cellh;

        public GLText(string textureName)
        {
            atlas = MiscFileIO.LoadBitmapResource(textureName);
            cellw = atlas.Width / Columns;
            cellh = atlas.Height / Rows;
        }

        public int LineHeight { get { return cellh; } }
        public int CharWidth { get { return cellw; } }

        public double GetLeft() { return Margin; }
        public double GetTop() { return Margin; }

        /// <summary>
        /// Sets a pixel projection for a w x h viewport (origin top-left), without depth test, and
        /// binds the atlas with blending. Creates the texture on first use, so a GL context must be
        /// current.
        /// </summary>
        public void InitTexturing(int w, int h)
        {
            if (texture == 0)
                CreateTexture();

            GL.MatrixMode(MatrixMode.Projection);
            GL.LoadIdentity();
            GL.Ortho(0, w, h, 0, -1, 1);
            GL.MatrixMode(MatrixMode.Modelview);
            GL.LoadIdentity();

            GL.Disable(EnableCap.DepthTest);
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
            GL.Enable(EnableCap.Texture2D);
            GL.BindTexture(TextureTarget.Texture2D, texture);
            GL.Color4(1.0f, 1.0f, 1.0f, 1.0f);
        }

        /// <summary>
        /// Draws text with its top-left corner at (left, top) and moves top down by one line.
        /// Characters outside printable ASCII are drawn as '?'.
        /// </summary>
        public void WriteString(double left, ref double top, string text, GLTextPosition pos)
        {
            float tw = 1.0f / Columns, th = 1.0f / Rows;
            float x = (float)left, y = (float)top;
            GL.Begin(PrimitiveType.Quads);
            foreach (char ch in text)
            {
                int i = (ch >= 32 && ch <= 126 ? ch : '?') - 32;
                float u = (i % Columns) * tw, v = (i / Columns) * th;
                GL.TexCoord2(u, v); GL.Vertex2(x, y);
                GL.TexCoord2(u + tw, v); GL.Vertex2(x + cellw, y);
                GL.TexCoord2(u + tw, v + th); GL.Vertex2(x + cellw, y + cellh);
                GL.TexCoord2(u, v + th); GL.Vertex2(x, y + cellh);
                x += cellw;
            }
            GL.End();
            top += cellh;
        }

        private void CreateTexture()
        {
            texture = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture2D, texture);
            // Nearest filtering keeps the glyphs sharp at one texel per pixel.
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
            // Bitmap row 0 (the top) becomes texture row 0, so v grows downward like the pixel y.
            BitmapData data = atlas.LockBits(new Rectangle(0, 0, atlas.Width, atlas.Height), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            GL.PixelStore(PixelStoreParameter.UnpackAlignment, 4);
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, atlas.Width, atlas.Height, 0,
                OpenTK.Graphics.OpenGL.PixelFormat.Bgra, PixelType.UnsignedByte, data.Scan0);
            atlas.UnlockBits(data);
        }
    }
}
