namespace ModelingViewer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Common.Libs.MiscFunctions;
    using Common.Libs.VMath;

    /// <summary>
    /// This is the class with all point information to be shared between the
    /// Modeler Application code and the Viewer which will display it.
    /// </summary>
    public class Viewable
    {
        int[] polygonCacheIndex = null;

        Vec3f? min = null;
        Vec3f? max = null;
        Vec3f? center = null;

        bool renderPoints = true;
        bool renderEdges = true;
        bool renderPolygons = true;

        /// <summary>
        /// Starts as 0, which must be a named HighlightViewingOptions value or GetPointData throws.
        /// </summary>
        HighlightViewingOptions renderHighlights = 0;
        float exposure = 1.0f;
        Vec3f lightdir = new Vec3f(0, 0, 1);

        // This is to allow a controller to defer the firing of a ViewOptionsChanged event.
        protected bool deferViewOptionsChangedEvent = false;
        protected bool deferDataChangedEvent = false;

        public Viewable()
        {
        }

        public Viewable(ViewPoint[] points, ViewEdge[] edges, ViewPoly[] polygons)
        {
            // Copies the arrays, so later changes to them do not reach this object. Edges and
            // polygons may be null and become empty lists; a null points array makes the List
            // constructor throw.
            this.points = new List<ViewPoint>(points);
            if (edges != null) {
                this.edges = new List<ViewEdge>(edges);
            } else {
                this.edges = new List<ViewEdge>();
            }
            if (polygons != null) {
                this.polygons = new List<ViewPoly>(polygons);
            } else {
                this.polygons = new List<ViewPoly>();
            }

            fireDataChangedEvent();
        }

        public Viewable(List<ViewPoint> points, List<ViewEdge> edges, List<ViewPoly> polygons)
        {
            this.points = points;
            // Stores the caller's lists themselves rather than copies, so later changes to them
            // are seen here without raising DataChangedEvent or clearing the flattened caches.
            this.edges = edges;
            this.polygons = polygons;

            fireDataChangedEvent();
        }

        protected List<ViewPoint> points = new List<ViewPoint>();
        public FlattenedViewable vpointsCache = null;
        protected List<ViewEdge> edges = new List<ViewEdge>();
        public FlattenedViewable vedgesCache = null;
        protected List<ViewPoly> polygons = new List<ViewPoly>();
        public FlattenedViewable vpolygonsCache = null;

        public event EventHandler ViewOptionsChangedEvent;

        protected void fireViewOptionsChangedEvent()
        {
            // Only the bounds are cleared; they are recomputed lazily the next time Min, Max or
            // Center is read. The flattened caches are left in place.
            min = max = center = null;
            // The deferral check comes after the reset, so bounds are invalidated even while the
            // event is held back.
            if (deferViewOptionsChangedEvent) return;

            if (ViewOptionsChangedEvent != null)
                ViewOptionsChangedEvent(this, null);
        }

        public event EventHandler DataChangedEvent;

        protected void fireDataChangedEvent()
        {
            fireDataChangedEvent(true);
        }

        protected void fireDataChangedEvent(bool bClearCache)
        {
            if (bClearCache)
            {
                // Every flattened array bakes in masking, highlight mode and exposure, so they
                // must all be dropped together. Passing false keeps the caches and the bounds and
                // only raises the event.
                vpolygonsCache = vedgesCache = vpointsCache = null;
                min = max = center = null;
            }
            // When deferred, the caches and bounds are still cleared here, so a controller that
            // later raises the event gets rebuilt data.
            if (deferDataChangedEvent) return;

            if (DataChangedEvent != null)
                DataChangedEvent(this, null);
        }

        public bool HasPoints { get { return points.Count > 0; } }
        public bool HasEdges { get { return edges.Count > 0; } }
        public bool HasPolygons { get { return polygons.Count > 0; } }

        /// <summary>
        /// Setting Exposure raises a data change rather than a view-option change because exposure
        /// is multiplied into the cached colours. Clearing the caches is what makes the next
        /// flatten use the new value.
        /// </summary>
        public float Exposure { get { return exposure; } set { exposure = value; fireDataChangedEvent(); } }
        public Vec3f LightingDirection { get { return lightdir; } set { lightdir = value; fireDataChangedEvent(); } }

        // this is the raw point/edge/polygon count, not the Flattened ones
        public int PointCount { get { return points.Count; } }
        public int EdgeCount { get { return edges.Count; } }
        public int PolygonCount { get { return polygons.Count; } }

        /// <summary>
        /// With no points, UpdateMinMax leaves min null, and the getter returns Vec3f.Zero instead
        /// of throwing.
        /// </summary>
        public Vec3f Min { get { if (min == null) UpdateMinMax(); return min == null ? Vec3f.Zero : min.Value; } }
        public Vec3f Max { get { if (max == null) UpdateMinMax(); return max == null ? Vec3f.Zero : max.Value; } }
        public Vec3f Center { get { if (center == null) UpdateMinMax(); return center == null ? Vec3f.Zero : center.Value; } }

        public bool RenderPoints
        {
            get { return renderPoints; }
            set
            {
                // Setting the same value again returns early, so no event is raised.
                if (renderPoints == value) return;

                renderPoints = value;
                fireViewOptionsChangedEvent();
            }
        }

        public bool RenderEdges
        {
            get { return renderEdges; }
            set
            {
                if (renderEdges == value) return;

                renderEdges = value;
                fireViewOptionsChangedEvent();
            }
        }

        public bool RenderPolygons
        {
            get { return renderPolygons; }
            set
            {
                if (renderPolygons == value) return;

                renderPolygons = value;
                fireViewOptionsChangedEvent();
            }
        }

        public HighlightViewingOptions RenderHighlights
        {
            get { return renderHighlights; }
            set
            {
                if (renderHighlights == value) return;

                renderHighlights = value;
                // The flattened caches bake in the highlight mode, so they are dropped too.
                fireDataChangedEvent();
                fireViewOptionsChangedEvent();
            }
        }

        // Helper Point Cache Member Functions

        // this returns true if want point, false if rejecting, changes color and location as well
        protected bool GetPointData(ViewPoint vp, ref Vec3f coord, ref Vec3f color, ref bool IsHighlight)
        {
            if (vp.appearance.IsMasked) {
                return false;
            }
            coord = vp.coord;

            switch (renderHighlights)
            {

                case HighlightViewingOptions.NoHighlights:
                    color = vp.appearance.Color;
                    IsHighlight = false;
                    break;

                case HighlightViewingOptions.AllWithHighlights:
                    // A null colour means the point has no highlight. In this mode it is then
                    // drawn with its own colour.
                    Vec3f? c = Highlight.GetColor(vp.appearance.Highlight);
                    if (c == null)
                    {
                        color = vp.appearance.Color;
                        IsHighlight = false;
                    }
                    else
                    {
                        color = c.Value;
                        IsHighlight = true;
                    }
                    break;

                case HighlightViewingOptions.OnlyHighlights:
                    c = Highlight.GetColor(vp.appearance.Highlight);
                    if (c == null)
                    {
                        return false;
                    }
                    else
                    {
                        color = c.Value;
                        IsHighlight = true;
                    }
                    break;

                default:
                    // Adding a HighlightViewingOptions value requires a case here, or every
                    // flatten call throws.
                    throw new Exception("Unimplemented HighlightViewingOptions");
            }
            return true;
        }

        /// <summary>
        /// Returns a FlattenedViewable object with all of the points contained in
        /// this Viewable item.
        /// 
        /// These are the raw point cache.
        /// 
        /// Colors of points that are not highlighted are scaled by the scene's exposure;
        /// highlight colors are used as they are.
        /// 
        /// </summary>
        /// <returns>A new FlattenedViewable</returns>
        public FlattenedViewable GetFlattenedViewablePoints()
        {
            if (vpointsCache != null)
            {
                return vpointsCache;
            }

            int nVert = points.Count;
            var lstVert = new List<Vec3f>(nVert);
            var lstColors = new List<Vec3f>(nVert);
            var lstHighlights = new List<bool>(nVert);
            Vec3f coord = Vec3f.Zero, color = Vec3f.Zero;
            bool isHighlight = false;
            // coord, color and isHighlight are reused for every point. This is sound only because
            // values are read after GetPointData returns true, which means it has assigned all
            // three.
            points.Each((vp, index) =>
            {
                if (GetPointData(vp, ref coord, ref color, ref isHighlight) == true)
                {
                    if (!isHighlight)
                    {
                        // Only non-highlighted colours are scaled, so highlights stay at full
                        // strength at any exposure. For example, colour (0.5,0.4,0.2) at exposure
                        // 2 becomes (1.0,0.8,0.4).
                        color *= exposure;
                    }

                    lstVert.Add(coord);
                    lstColors.Add(color);
                    lstHighlights.Add(isHighlight);
                }
            });

            // The result holds only the accepted points, so its indices do not match the original
            // point order once any point is rejected.
            vpointsCache = new FlattenedViewable(lstVert.ToArray(), lstColors.ToArray(), 1);
            return vpointsCache;
        }

        /// <summary>
        /// Returns a FlattenedViewable object with all of the points contained in all
        /// of the edges of this Viewable item.  This means that some points will be
        /// duplicated as an endpoint may be associated with more than one edge.
        /// </summary>
        /// <returns>A new FlattenedViewable</returns>
        public FlattenedViewable GetFlattenedViewableEdges()
        {
            if (vedgesCache != null)
            {
                return vedgesCache;
            }

            int nVert = edges.Count * 2;
            var lstVert = new List<Vec3f>(nVert);
            var lstColors = new List<Vec3f>(nVert);
            var lstHighlights = new List<bool>(nVert);

            Vec3f coord0 = Vec3f.Zero, color0 = Vec3f.Zero, coord1 = Vec3f.Zero, color1 = Vec3f.Zero;
            bool ishighlight0 = false, ishighlight1 = false;

            edges.Each((ve, i) =>
            {
                // Edge indices refer to the original point order. An index outside the points list
                // throws ArgumentOutOfRangeException.
                var p0 = this.points[ve.i1];
                var p1 = this.points[ve.i2];

                // An edge is kept only if both endpoints pass. The && short-circuits, so a
                // rejected first endpoint skips the second call.
                if (GetPointData(p0, ref coord0, ref color0, ref ishighlight0) && GetPointData(p1, ref coord1, ref color1, ref ishighlight1))
                {
                    if (!ishighlight0)
                    {
                        color0 *= exposure;
                    }
                    if (!ishighlight1)
                    {
                        color1 *= exposure;
                    }

                    lstVert.Add(coord0);
                    lstVert.Add(coord1);
                    lstColors.Add(color0);
                    lstColors.Add(color1);
                    lstHighlights.Add(ishighlight0);
                    lstHighlights.Add(ishighlight1);
                }
            });

            // Vertices come in pairs, one per kept edge. For example, 4 edges with one dropped
            // give 6 vertices with GroupSize 2.
            vedgesCache = new FlattenedViewable(lstVert.ToArray(), lstColors.ToArray(), 2);
            return vedgesCache;
        }

        /// <summary>
        /// Returns a FlattenedViewable object with all of the points contained in all
        /// of the polygons contained in this Viewable item.  This means that some points will be
        /// duplicated as an endpoint may be associated with more than one polygon.
        /// </summary>
        /// <returns>A new FlattenedViewable</returns>
        public FlattenedViewable GetFlattenedViewablePolygons()
        {
            if (vpolygonsCache != null)
            {
                return vpolygonsCache;
            }

            // This is only an upper bound used for list capacity. Dropped triangles make the real
            // count smaller.
            int nVert = polygons.Count * 3;
            var lstVert = new List<Vec3f>(nVert);
            var lstColors = new List<Vec3f>(nVert);
            var lstHighlights = new List<bool>(nVert);


            // cache the polygon index
            polygonCacheIndex = new int[nVert];

            Vec3f coord0 = Vec3f.Zero, color0 = Vec3f.Zero, coord1 = Vec3f.Zero, color1 = Vec3f.Zero, coord2 = Vec3f.Zero, color2 = Vec3f.Zero;
            bool ishighlight0 = false, ishighlight1 = false, ishighlight2 = false;



            polygons.Each((vp, i) =>
            {
                var p0 = this.points[vp.i1];
                var p1 = this.points[vp.i2];
                var p2 = this.points[vp.i3];

                // A triangle is kept only if all three corners pass; otherwise it is left out
                // entirely.
                if (GetPointData(p0, ref coord0, ref color0, ref ishighlight0) && GetPointData(p1, ref coord1, ref color1, ref ishighlight1) && GetPointData(p2, ref coord2, ref color2, ref ishighlight2))
                {

                    if (!ishighlight0)
                    {
                        color0 *= exposure;
                    }
                    if (!ishighlight1)
                    {
                        color1 *= exposure;
                    }
                    if (!ishighlight2)
                    {
                        color2 *= exposure;
                    }
                    // Records where this polygon's three vertices start in the flattened array.
                    // For example, if polygon 0 is dropped, polygon 1 starts at 0 and polygon 2 at
                    // 3.
                    polygonCacheIndex[i] = lstVert.Count();
                    lstVert.Add(coord0);
                    lstVert.Add(coord1);
                    lstVert.Add(coord2);
                    lstColors.Add(color0);
                    lstColors.Add(color1);
                    lstColors.Add(color2);
                    lstHighlights.Add(ishighlight0);
                    lstHighlights.Add(ishighlight1);
                    lstHighlights.Add(ishighlight2);
                }
                else
                {
                    // -1 marks a polygon that has no vertices in the flattened output.
                    polygonCacheIndex[i] = -1;
                }
            });

            // Vertices come in threes, one group per kept triangle, so nVerts is always a multiple
            // of 3.
            vpolygonsCache = new FlattenedViewable(lstVert.ToArray(), lstColors.ToArray(), 3);
            return vpolygonsCache;
        }

        /// <summary>
        /// Returns the AppearanceData for the point in the provided index.  The points are
        /// indexed relative to their original ordering.
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        public AppearanceData GetPointAppearance(int i)
        {
            return this.points[i].appearance;
        }


        /// <summary>
        /// Returns the Vec3f for the point in the provided index.  The points are
        /// indexed relative to their original ordering.
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        public Vec3f GetPointCoord(int i)
        {
            return this.points[i].coord;
        }

        /// <summary>
        /// Returns a list with two ViewPoints obtained from indexing this.edges.  These points are
        /// indexed relative to their original ordering.
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        List<ViewPoint> GetEdgePoints(int i)
        {
            // Index i is into the edge list; the returned points are in the edge's i1, i2 order.
            return GetEdgePoints(edges[i]);
        }

        /// <summary>
        /// Returns a list with two ViewPoints obtained from a ViewEdge object.  This an internal method.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        List<ViewPoint> GetEdgePoints(ViewEdge e)
        {
            return new List<ViewPoint>(new ViewPoint[] { points[e.i1], points[e.i2] });
        }

        /// <summary>
        /// Returns a list with two AppearanceData associated with the two points in the 
        /// two points obtained from indexing this.edges.  These points are
        /// indexed relative to their original ordering.
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        public List<AppearanceData> GetEdgeAppearances(int i)
        {
            return GetEdgeAppearances(edges[i]);
        }

        /// <summary>
        /// Returns a list with two AppearanceData associated with the points in a ViewEdge object. 
        /// This an internal method.
        /// </summary>
        /// <param name="ve"></param>
        /// <returns></returns>
        List<AppearanceData> GetEdgeAppearances(ViewEdge ve)
        {
            return new List<AppearanceData>(new AppearanceData[] { GetPointAppearance(ve.i1), GetPointAppearance(ve.i2) });
        }

        /// <summary>
        /// Returns a list of the coordinates of the two points in the edge provided.
        /// 
        /// Returns a list with the coordinates of two ViewPoints obtained from indexing this.edges.  These points are
        /// indexed relative to their original ordering.
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        public List<Vec3f> GetEdgeCoords(int i)
        {
            return GetEdgeCoords(edges[i]);
        }

        /// <summary>
        /// Returns a list with the coordinates of two ViewPoints obtained from a ViewEdge object.  This an internal method.
        /// </summary>
        /// <param name="ve"></param>
        /// <returns></returns>
        List<Vec3f> GetEdgeCoords(ViewEdge ve)
        {
            return new List<Vec3f>(new Vec3f[] { GetPointCoord(ve.i1), GetPointCoord(ve.i2) });
        }

        /// <summary>
        /// Returns a list with three ViewPoints obtained from indexing this.polygons.  These points are
        /// indexed relative to their original ordering.
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        public List<ViewPoint> GetPolygonPoints(int i)
        {
            return GetPolygonPoints(polygons[i]);
        }

        /// <summary>
        /// Returns a list with three ViewPoints obtained from a ViewPoly object.  This an internal method.
        /// </summary>
        /// <param name="vp"></param>
        /// <returns></returns>
        List<ViewPoint> GetPolygonPoints(ViewPoly vp)
        {
            // Corners are returned in i1, i2, i3 order, which keeps the triangle's winding.
            return new List<ViewPoint>(new ViewPoint[] { points[vp.i1], points[vp.i2], points[vp.i3] });
        }

        /// <summary>
        /// Returns a list with three AppearanceData associated with the three points in the 
        /// three points obtained from indexing this.polygons.  These points are
        /// indexed relative to their original ordering.
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        public List<AppearanceData> GetPolygonAppearances(int i)
        {
            return GetPolygonAppearances(polygons[i]);
        }

        /// <summary>
        /// Returns a list with three AppearanceData associated with the points in a ViewPoly object. 
        /// This an internal method.
        /// </summary>
        /// <param name="vp"></param>
        /// <returns></returns>
        List<AppearanceData> GetPolygonAppearances(ViewPoly vp)
        {
            return new List<AppearanceData>(new AppearanceData[] { GetPointAppearance(vp.i1), GetPointAppearance(vp.i2), GetPointAppearance(vp.i3) });
        }

        /// <summary>
        /// Returns a list of the coordinates of the three points in the polygon provided.
        /// 
        /// Returns a list with the coordinates of three ViewPoints obtained from indexing this.polygons.  These points are
        /// indexed relative to their original ordering.
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        public List<Vec3f> GetPolygonCoords(int i)
        {
            return GetPolygonCoords(polygons[i]);
        }

        /// <summary>
        /// Returns a list with the coordinates of three ViewPoints obtained from a ViewPoly object.  This an internal method.
        /// </summary>
        /// <param name="vp"></param>
        /// <returns></returns>
        List<Vec3f> GetPolygonCoords(ViewPoly vp)
        {
            return new List<Vec3f>(new Vec3f[] { GetPointCoord(vp.i1), GetPointCoord(vp.i2), GetPointCoord(vp.i3) });
        }

        void UpdateMinMax()
        {
            min = null;
            max = null;
            foreach (ViewPoint vp in points)
            {
                if (min == null)
                {
                    // The center set here is a placeholder. It is replaced at the end of the loop
                    // once the full box is known.
                    max = center = min = vp.coord;
                }
                else
                {
                    min = Vec3f.Min(min.Value, vp.coord);
                    max = Vec3f.Max(max.Value, vp.coord);
                }
            }

            // With no points, min and max are null and the lifted operators give a null center.
            // Otherwise this is the box midpoint: min (0,0,0) and max (2,4,6) give (1,2,3).
            center = (min + max) * 0.5f;
        }

        /// <summary>
        /// Grows the current box by one point without rescanning the whole list. If no bounds exist
        /// yet, the point itself becomes min, max and center.
        /// </summary>
        void UpdateMinMax(ViewPoint np)
        {
            if (min == null)
            {
                max = center = min = np.coord;
            }
            else
            {
                min = Vec3f.Min(min.Value, np.coord);
                max = Vec3f.Max(max.Value, np.coord);
                center = (min + max) * 0.5f;
            }
        }
    }

    /// <summary>
    /// A flat vertex and colour array pair for drawing. Verts and Colors line up index for index,
    /// and every GroupSize consecutive vertices form one primitive: 1 for points, 2 for edges, 3
    /// for triangles.
    /// </summary>
    public class FlattenedViewable
    {
        public int nVerts;
        public Vec3f[] Verts = null;
        public Vec3f[] Colors = null;
        public int GroupSize;

        public FlattenedViewable(Vec3f[] lstVerts, Vec3f[] lstColors, int GroupSize)
        {
            // nVerts is taken from the vertex array. The colour array is assumed to have the same
            // length.
            nVerts = lstVerts.Length;
            Verts = lstVerts;
            Colors = lstColors;
            this.GroupSize = GroupSize;
        }

        /// <summary>
        /// Allocates zeroed arrays to be filled in by the caller.
        /// </summary>
        public FlattenedViewable(int nVerts, int GroupSize)
        {
            this.nVerts = nVerts;
            this.GroupSize = GroupSize;
            Verts = new Vec3f[nVerts];
            Colors = new Vec3f[nVerts];
        }
    }

    /// <summary>
    /// Same layout as FlattenedViewable, but with a four-component colour per vertex.
    /// </summary>
    public class FlattenedViewableAlpha
    {
        public int nVerts;
        public Vec3f[] Verts = null;
        public Vec4f[] Colors = null;
        public int GroupSize;

        public FlattenedViewableAlpha(Vec3f[] lstVerts, Vec4f[] lstColors, int GroupSize)
        {
            nVerts = lstVerts.Length;
            Verts = lstVerts;
            Colors = lstColors;
            this.GroupSize = GroupSize;
        }

        public FlattenedViewableAlpha(int nVerts, int GroupSize)
        {
            this.nVerts = nVerts;
            this.GroupSize = GroupSize;
            Verts = new Vec3f[nVerts];
            Colors = new Vec4f[nVerts];
        }
    }
}
