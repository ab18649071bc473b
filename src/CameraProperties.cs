using System;

using OpenTK;

using Common.Libs.MiscFunctions;
using Common.Libs.VMath;

namespace ModelingViewer
{
    /// <summary>
    /// A camera looking at a target from a distance, turned by a rotation (forward = Rotate(-Z),
    /// up = Rotate(Y), right = Rotate(X)). All values live in Properties, so any change raises
    /// Properties.PropertyChanged. The matrices and Unproject need no GL context.
    /// </summary>
    public class CameraProperties
    {
        /// <summary>Vertical field of view of the perspective projection, in degrees.</summary>
        public const float FieldOfView = 45.0f;

        public string Name = "";

        public Property<Vec3f> Target = new Property<Vec3f>("Target", new Vec3f());
        public Property<Quatf> Rotation = new Property<Quatf>("Rotation", new Quatf(1, 0, 0, 0));
        public Property<float> Distance = new Property<float>("Distance", 10.0f);
        public PropertyBool Ortho = new PropertyBool("Ortho", false);
        // Viewport size in pixels; 0 until the first Resize.
        public Property<int> ViewWidth = new Property<int>("View Width", 0);
        public Property<int> ViewHeight = new Property<int>("View Height", 0);

        public PropertyBag Properties;

        private CameraProperties synced;

        public CameraProperties()
        {
            Properties = new PropertyBag(Target, Rotation, Distance, Ortho, ViewWidth, ViewHeight);
        }

        public Vec3f GetTarget() { return Target.Val; }
        public Quatf GetRotation() { return Rotation.Val; }
        public float GetDistance() { return Distance.Val; }
        public bool GetOrtho() { return Ortho.Val; }
        public Vec3f GetForward() { return Rotation.Val.Rotate(-Vec3f.Z); }
        public Vec3f GetUp() { return Rotation.Val.Rotate(Vec3f.Y); }
        public Vec3f GetRight() { return Rotation.Val.Rotate(Vec3f.X); }
        public Vec3f GetPosition() { return Target.Val - GetForward() * Distance.Val; }

        public float Aspect
        {
            get { return ViewWidth.Val > 0 && ViewHeight.Val > 0 ? (float)ViewWidth.Val / ViewHeight.Val : 1.0f; }
        }

        /// <summary>Half height of the view at the target; also the ortho view's half height.</summary>
        public float HalfHeight
        {
            get { return Distance.Val * (float)Math.Tan(FieldOfView / 2 * Math.PI / 180); }
        }

        /// <summary>
        /// Ortho zoom. The highlight brush's world radius in ortho is BrushSize * 8 / Scale, so
        /// BrushSize 0.5 gives a tenth of the half height.
        /// </summary>
        public double Scale
        {
            get { return 40.0 / HalfHeight; }
        }

        /// <summary>Copies the view (target, rotation, distance, ortho) of camera.</summary>
        public void Set(CameraProperties camera)
        {
            Set(camera.GetTarget(), camera.GetRotation(), camera.GetDistance(), camera.GetOrtho());
        }

        public void Set(Vec3f target, Quatf rotation, float distance)
        {
            Edit(() =>
            {
                Target.Set(target);
                Rotation.Set(rotation);
                Distance.Set(distance);
            });
        }

        public void Set(Vec3f target, Quatf rotation, float distance, bool ortho)
        {
            Edit(() =>
            {
                Set(target, rotation, distance);
                Ortho.Set(ortho);
            });
        }

        /// <summary>
        /// From now on copies other's view, and its viewport size once it has one, whenever
        /// other's Properties change.
        /// </summary>
        public void Sync(CameraProperties other)
        {
            if (synced != null)
                synced.Properties.PropertyChanged -= SyncedChanged;
            synced = other;
            other.Properties.PropertyChanged += SyncedChanged;
        }

        private void SyncedChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var other = synced;
            Edit(() =>
            {
                Set(other);
                if (other.ViewWidth.Val > 0 && other.ViewHeight.Val > 0)
                    Resize(other.ViewWidth.Val, other.ViewHeight.Val);
            });
        }

        /// <summary>Sets the viewport size in pixels (the aspect, and the pixels of Unproject).</summary>
        public void Resize(int w, int h)
        {
            Edit(() =>
            {
                ViewWidth.Set(Math.Max(w, 1));
                ViewHeight.Set(Math.Max(h, 1));
            });
        }

        /// <summary>Turns the camera about its own position horizontally (about world Z, up).</summary>
        public void Pan(double deg)
        {
            TurnAboutPosition(Quatf.FromAxisAngle(Vec3f.Z, Radians(-deg)));
        }

        /// <summary>Turns the camera about its own position up or down (about its right axis).</summary>
        public void Tilt(double deg)
        {
            TurnAboutPosition(Quatf.FromAxisAngle(GetRight(), Radians(-deg)));
        }

        /// <summary>Turns the camera about the world Z axis (up) through the target.</summary>
        public void OrbitTarget(double deg)
        {
            Rotation.Set(Turned(Quatf.FromAxisAngle(Vec3f.Z, Radians(-deg))));
        }

        /// <summary>
        /// Turns the camera about its right axis through the target. With stopAtPole the forward
        /// direction stays within 89 degrees of the horizon, so the camera never goes over the pole.
        /// </summary>
        public void OrbitTargetUpDown(double deg, bool stopAtPole)
        {
            float angle = Radians(-deg);
            if (stopAtPole)
            {
                // Pitch measured in the plane of forward and up: turning about right by a adds a.
                float pitch = (float)Math.Atan2(GetForward() % Vec3f.Z, GetUp() % Vec3f.Z);
                float limit = Radians(89);
                angle = Math.Max(-limit, Math.Min(limit, pitch + angle)) - pitch;
            }
            Rotation.Set(Turned(Quatf.FromAxisAngle(GetRight(), angle)));
        }

        /// <summary>
        /// Moves toward the target multiplicatively: distance *= 0.99^d (positive d comes closer).
        /// </summary>
        public void DollyIntoTarget(double d)
        {
            Distance.Set(Distance.Val * (float)Math.Pow(0.99, d));
        }

        /// <summary>
        /// Moves target and camera along right and up; dx, dy are in half heights of the view at
        /// the target, so the speed follows the distance.
        /// </summary>
        public void Truck(double dx, double dy)
        {
            Target.Set(Target.Val + (GetRight() * (float)dx + GetUp() * (float)dy) * HalfHeight);
        }

        /// <summary>As Truck, along the world X and Y axes.</summary>
        public void TruckXYAxis(double dx, double dy)
        {
            Target.Set(Target.Val + (Vec3f.X * (float)dx + Vec3f.Y * (float)dy) * HalfHeight);
        }

        /// <summary>As Truck, along right and forward.</summary>
        public void TruckRightForward(double dx, double dy)
        {
            Target.Set(Target.Val + (GetRight() * (float)dx + GetForward() * (float)dy) * HalfHeight);
        }

        /// <summary>
        /// The near and far world points of the pick ray through pixel (x, y), origin top-left,
        /// of the viewport given to Resize.
        /// </summary>
        public Vec3f[] Unproject(int x, int y)
        {
            float w = Math.Max(ViewWidth.Val, 1), h = Math.Max(ViewHeight.Val, 1);
            float nx = 2.0f * x / w - 1, ny = 1 - 2.0f * y / h;
            return new[] { UnprojectNDC(new Vec3f(nx, ny, -1)), UnprojectNDC(new Vec3f(nx, ny, 1)) };
        }

        /// <summary>World point to normalised device coordinates (x, y, z in -1..1 when visible).</summary>
        public Vec3f ProjectNDC(Vec3f v)
        {
            Vector4 p = Vector4.Transform(new Vector4(v.x, v.y, v.z, 1), GetViewMatrix() * GetProjectionMatrix());
            return new Vec3f(p.X / p.W, p.Y / p.W, p.Z / p.W);
        }

        /// <summary>Normalised device coordinates to a world point.</summary>
        public Vec3f UnprojectNDC(Vec3f ndc)
        {
            Matrix4 inv = Matrix4.Invert(GetViewMatrix() * GetProjectionMatrix());
            Vector4 p = Vector4.Transform(new Vector4(ndc.x, ndc.y, ndc.z, 1), inv);
            return new Vec3f(p.X / p.W, p.Y / p.W, p.Z / p.W);
        }

        public Matrix4 GetViewMatrix()
        {
            Vec3f eye = GetPosition(), tar = Target.Val, up = GetUp();
            return Matrix4.LookAt(new Vector3(eye.x, eye.y, eye.z), new Vector3(tar.x, tar.y, tar.z), new Vector3(up.x, up.y, up.z));
        }

        public Matrix4 GetProjectionMatrix()
        {
            float d = Math.Max(Distance.Val, 1e-4f);
            if (Ortho.Val)
            {
                // Symmetric depth range, so geometry behind the camera position is not clipped.
                float hh = HalfHeight;
                return Matrix4.CreateOrthographic(2 * hh * Aspect, 2 * hh, -100 * d, 100 * d);
            }
            // The near plane is close (d / 500): the viewer draws its perspective brush circle
            // just beyond it with a radius of BrushSize / 600, about a tenth of the half height.
            return Matrix4.CreatePerspectiveFieldOfView(Radians(FieldOfView), Aspect, d * 0.002f, d * 100);
        }

        private void TurnAboutPosition(Quatf turn)
        {
            Vec3f position = GetPosition();
            Edit(() =>
            {
                Rotation.Set(Turned(turn));
                Target.Set(position + GetForward() * Distance.Val);
            });
        }

        /// <summary>
        /// The rotation after turning the camera by turn, a rotation in world space (Rotate maps
        /// by the inverse, so the turn's inverse is applied on the right).
        /// </summary>
        private Quatf Turned(Quatf turn)
        {
            return Quatf.Normalize(Rotation.Val * turn.Conjugate());
        }

        /// <summary>
        /// Runs edits so that Properties raises one event at the end (or none yet, if the caller
        /// already defers).
        /// </summary>
        private void Edit(Action edits)
        {
            bool deferred = Properties.DeferPropertyChanged;
            Properties.DeferPropertyChanged = true;
            edits();
            Properties.DeferPropertyChanged = deferred;
        }

        private static float Radians(double deg)
        {
            return (float)(deg * Math.PI / 180);
        }
    }
}
