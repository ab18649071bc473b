/*
 * Holds small single-precision 3D vector and quaternion value types, with the double-precision
 * Math calls cast back to float. Vec3f provides component arithmetic, with % as the dot product.
 * Quatf builds rotations from an axis and angle, composes them with the Hamilton product, turns
 * vectors and interpolates between rotations. FromAxisAngle relies on Vec3f.Normalize, and Slerp
 * relies on Dot and Normalize. Rotate puts the conjugate on the left, so for a unit quaternion it
 * applies the inverse rotation.
 */
using System;
using System.Globalization;

namespace Common.Libs.VMath
{
    public struct Vec3f
    {
        /// <summary>
        /// The fields are public and mutable, and the type is a struct, so assigning a Vec3f copies
        /// all three components.
        /// </summary>
        public float x, y, z;

        public Vec3f(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>
        /// Each of these properties builds a fresh value, so changing a returned copy cannot change
        /// later results.
        /// </summary>
        public static Vec3f Zero { get { return new Vec3f(0, 0, 0); } }
        public static Vec3f One { get { return new Vec3f(1, 1, 1); } }
        public static Vec3f X { get { return new Vec3f(1, 0, 0); } }
        public static Vec3f Y { get { return new Vec3f(0, 1, 0); } }
        public static Vec3f Z { get { return new Vec3f(0, 0, 1); } }

        public float LengthSqr { get { return x * x + y * y + z * z; } }
        /// <summary>
        /// Example: (3, 4, 0) has LengthSqr 25 and Length 5.
        /// </summary>
        public float Length { get { return (float)Math.Sqrt(LengthSqr); } }

        public static Vec3f Min(Vec3f a, Vec3f b)
        {
            return new Vec3f(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        }

        public static Vec3f Max(Vec3f a, Vec3f b)
        {
            return new Vec3f(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        }

        /// <summary>Unit vector in the direction of v; the zero vector stays zero.</summary>
        public static Vec3f Normalize(Vec3f v)
        {
            float len = v.Length;
            // Only an exactly zero length is special-cased: (3, 4, 0) becomes (0.6, 0.8, 0), and
            // any nonzero length, however tiny, is divided through.
            return len == 0 ? Zero : v / len;
        }

        public static Vec3f Cross(Vec3f a, Vec3f b)
        {
            // Right-handed: X × Y = (0·0 − 0·1, 0·0 − 1·0, 1·1 − 0·0) = (0, 0, 1), which is Z.
            return new Vec3f(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static Vec3f operator +(Vec3f a, Vec3f b) { return new Vec3f(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vec3f operator -(Vec3f a, Vec3f b) { return new Vec3f(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vec3f operator -(Vec3f a) { return new Vec3f(-a.x, -a.y, -a.z); }
        public static Vec3f operator *(Vec3f a, float s) { return new Vec3f(a.x * s, a.y * s, a.z * s); }
        public static Vec3f operator *(float s, Vec3f a) { return new Vec3f(a.x * s, a.y * s, a.z * s); }
        public static Vec3f operator /(Vec3f a, float s) { return new Vec3f(a.x / s, a.y / s, a.z / s); }

        /// <summary>Dot product.</summary>
        public static float operator %(Vec3f a, Vec3f b) { return a.x * b.x + a.y * b.y + a.z * b.z; }

        public string ToStringFormatted()
        {
            // Always three decimals with a period: (1, 0.5, -2) gives "(1.000, 0.500, -2.000)".
            return string.Format(CultureInfo.InvariantCulture, "({0:0.000}, {1:0.000}, {2:0.000})", x, y, z);
        }
    }

    public struct Vec4f
    {
        public float x, y, z, w;

        public Vec4f(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }
    }

    /// <summary>Quaternion, scalar part w first.</summary>
    public struct Quatf
    {
        public float w, x, y, z;

        public Quatf(float w, float x, float y, float z)
        {
            this.w = w;
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>
        /// After Rotate's product with a unit quaternion, the scalar part is zero and this holds
        /// the turned vector.
        /// </summary>
        public Vec3f Vector { get { return new Vec3f(x, y, z); } }
        public float Scalar { get { return w; } }

        public Quatf Conjugate()
        {
            // The conjugate equals the inverse only when the quaternion has unit length.
            return new Quatf(w, -x, -y, -z);
        }

        /// <summary>
        /// Turns v by the inverse of this (unit) quaternion, q* v q: a camera's rotation maps the
        /// world into the view, so this takes view directions (forward -Z, up Y) into the world.
        /// </summary>
        public Vec3f Rotate(Vec3f v)
        {
            // Example: q = FromAxisAngle(Z, 90°) = (cos 45°, 0, 0, sin 45°); the product q* X q
            // gives (0, -1, 0), so X is turned by -90° about Z.
            return (Conjugate() * new Quatf(0, v.x, v.y, v.z) * this).Vector;
        }

        /// <summary>Hamilton product.</summary>
        public static Quatf operator *(Quatf a, Quatf b)
        {
            // The product is not commutative: a * b applies b's rotation first under the usual q v
            // q* convention.
            return new Quatf(
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z,
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w);
        }

        public static float Dot(Quatf a, Quatf b)
        {
            return a.w * b.w + a.x * b.x + a.y * b.y + a.z * b.z;
        }

        public static Quatf Normalize(Quatf q)
        {
            // A zero quaternion has length 0, so every component becomes NaN (0/0).
            float len = (float)Math.Sqrt(Dot(q, q));
            return new Quatf(q.w / len, q.x / len, q.y / len, q.z / len);
        }

        public static Quatf FromAxisAngle(Vec3f axis, float radians)
        {
            // The half angle is used: 180° about Z gives (0, 0, 0, 1). A zero axis normalizes to
            // zero, leaving only (cos(θ/2), 0, 0, 0).
            Vec3f a = Vec3f.Normalize(axis) * (float)Math.Sin(radians / 2);
            return new Quatf((float)Math.Cos(radians / 2), a.x, a.y, a.z);
        }

        /// <summary>
        /// Spherical interpolation from a (t = 0) to b (t = 1) along the shorter arc; the result is
        /// normalized.
        /// </summary>
        public static Quatf Slerp(Quatf a, Quatf b, float t)
        {
            // For unit inputs, dot is the cosine of half the angle between the two rotations.
            float dot = Dot(a, b);
            // q and -q are the same rotation: flipping b keeps the path on the shorter arc.
            if (dot < 0)
            {
                b = new Quatf(-b.w, -b.x, -b.y, -b.z);
                dot = -dot;
            }

            float wa, wb;
            // acos(0.9995) is about 0.0316 rad, so only rotations closer than that take the lerp
            // path.
            if (dot > 0.9995f)
            {
                // Nearly parallel: sin(theta) is close to zero, so lerp and normalize instead.
                wa = 1 - t;
                wb = t;
            }
            else
            {
                // After the flip and threshold, dot lies in [0, 0.9995], so theta is between about
                // 0.0316 and π/2 and sin never reaches zero.
                double theta = Math.Acos(dot);
                double sin = Math.Sin(theta);
                // Example: dot 0 gives theta = π/2 and sin = 1; at t = 0.5, wa = wb = sin(π/4) ≈
                // 0.707.
                wa = (float)(Math.Sin((1 - t) * theta) / sin);
                wb = (float)(Math.Sin(t * theta) / sin);
            }
            // Normalizing corrects the shortened result of the lerp branch and float drift in the
            // slerp branch.
            return Normalize(new Quatf(
                wa * a.w + wb * b.w, wa * a.x + wb * b.x, wa * a.y + wb * b.y, wa * a.z + wb * b.z));
        }

        public string ToStringWXYZ()
        {
            // The four values are space-separated in w x y z order, using the invariant culture's
            // default float formatting.
            return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3}", w, x, y, z);
        }
    }

    public static class FMath
    {
        public static float Pow(float x, float y)
        {
            // The power is computed in double and then cast, so results beyond float range become
            // infinity.
            return (float)Math.Pow(x, y);
        }
    }
}
