using System;
using System.Collections.Generic;
using Common.Libs.VMath;

namespace ModelingViewer
{
    public partial class ModelingHistory
    {
        // A camera as plain values; the cache holds these rather than CameraProperties, which
        // callers may change or Sync.
        struct RawCamera
        {
            public Vec3f Target;
            public Quatf Rotation;
            public float Distance;
            public bool Ortho;
        }

        static readonly string[] CameraNames =
        {
            "Artist", "BestView",
            "Artist Gaussian", "Artist Bilateral", "Artist Binary",
            "BestView Gaussian", "BestView Bilateral", "BestView Binary"
        };

        // best view: the bounding sphere fills the 45 degree vertical field of view, with a margin
        const float BestViewFov = 45.0f;
        const float BestViewMargin = 1.1f;
        const float BestViewMinRadius = 0.5f;

        // per cluster: { artist, best view }. Several threads ask for cameras, hence the lock.
        readonly Dictionary<Cluster, RawCamera[]> rawcameras = new Dictionary<Cluster, RawCamera[]>();
        readonly object rawcameraslock = new object();

        /// <summary>
        /// The 8 cameras of a cluster, in the order ModelViewerControl.GetViewIndex expects:
        /// Artist, BestView, Artist Gaussian/Bilateral/Binary, BestView Gaussian/Bilateral/Binary.
        /// Smoothing runs over the current level's clusters around this one.
        /// </summary>
        public CameraProperties[] GetCameras(Cluster cluster, float sigmaT, float sigmaX, float binEpsilon, bool binFromt0, float binWTar, float binWRot, float binWDis)
        {
            var raw = GetRawCameras(cluster);
            var result = new RawCamera[8];
            result[0] = raw[0];
            result[1] = raw[1];

            var layer = CurrentLevel.Val;
            int i = layer == null ? -1 : layer.GetClusterIndex(cluster);
            for (int s = 0; s < 2; s++)
            {
                int first = 2 + 3 * s;
                if (i == -1)
                {
                    result[first] = result[first + 1] = result[first + 2] = raw[s];
                    continue;
                }

                // Binary walks from cluster 0, the Gaussian window reaches i + 3 sigmaT.
                var clusters = layer.GetClusters();
                int radius = GaussianRadius(sigmaT);
                int count = Math.Min(clusters.Count, i + radius + 1);
                var targets = new Vec3f[count];
                var rotations = new Quatf[count];
                var distances = new float[count];
                for (int k = 0; k < count; k++)
                {
                    var cam = GetRawCameras(clusters[k])[s];
                    targets[k] = cam.Target;
                    rotations[k] = cam.Rotation;
                    distances[k] = cam.Distance;
                }

                result[first] = WeightedAverage(targets, rotations, distances, i, GaussianWeights(count, i, sigmaT));
                result[first + 1] = WeightedAverage(targets, rotations, distances, i, BilateralWeights(targets, i, sigmaT, sigmaX));
                int held = BinaryHeld(targets, rotations, distances, i, binEpsilon, binFromt0, binWTar, binWRot, binWDis);
                result[first + 2] = new RawCamera { Target = targets[held], Rotation = rotations[held], Distance = distances[held] };
                for (int m = first; m < first + 3; m++)
                    result[m].Ortho = raw[s].Ortho;
            }

            var cameras = new CameraProperties[8];
            for (int m = 0; m < 8; m++)
            {
                cameras[m] = new CameraProperties();
                cameras[m].Name = CameraNames[m];
                cameras[m].Set(result[m].Target, result[m].Rotation, result[m].Distance, result[m].Ortho);
            }
            return cameras;
        }

        /// <summary>{ artist, best view } of a cluster, from the cache or computed once.</summary>
        RawCamera[] GetRawCameras(Cluster cluster)
        {
            RawCamera[] raw;
            lock (rawcameraslock)
            {
                if (rawcameras.TryGetValue(cluster, out raw))
                    return raw;
            }
            // computed outside the lock; two threads computing the same cluster get the same values
            var end = Snapshots[cluster.end];
            var before = cluster.start > 0 ? Snapshots[cluster.start - 1] : null;
            var artist = new RawCamera { Target = end.CameraTarget, Rotation = end.CameraRotation, Distance = end.CameraDistance, Ortho = end.CameraOrtho };
            raw = new[] { artist, BestView(before, end, artist) };
            lock (rawcameraslock)
            {
                rawcameras[cluster] = raw;
            }
            return raw;
        }

        /// <summary>
        /// Looks from the artist's rotation at the box of the vertices changed between before
        /// (null: nothing) and end, or of every vertex at end when none changed.
        /// </summary>
        static RawCamera BestView(Snapshot before, Snapshot end, RawCamera artist)
        {
            var changed = new List<Vec3f>();
            for (int j = 0; j < end.UIDs.Count; j++)
            {
                int b;
                if (before == null || !before.IndexOf.TryGetValue(end.UIDs[j], out b) || (before.Positions[b] - end.Positions[j]).LengthSqr > 0)
                    changed.Add(end.Positions[j]);
            }
            var points = changed.Count > 0 ? changed : end.Positions;
            if (points.Count == 0)
                return artist;

            var min = points[0];
            var max = points[0];
            foreach (var p in points)
            {
                min = Vec3f.Min(min, p);
                max = Vec3f.Max(max, p);
            }
            float radius = Math.Max((max - min).Length * 0.5f, BestViewMinRadius);
            float halffov = BestViewFov * 0.5f * (float)Math.PI / 180.0f;
            return new RawCamera
            {
                Target = (min + max) * 0.5f,
                Rotation = artist.Rotation,
                Distance = BestViewMargin * radius / (float)Math.Sin(halffov),
                Ortho = artist.Ortho
            };
        }

        static int GaussianRadius(float sigmaT)
        {
            return Math.Max(0, (int)Math.Ceiling(3 * sigmaT));
        }

        // exp(-d2 / (2 sigma^2)), with 1 at d2 = 0 also for sigma = 0
        static float Gauss(float d2, float sigma)
        {
            return d2 == 0 ? 1 : (float)Math.Exp(-d2 / (2 * sigma * sigma));
        }

        /// <summary>Weights by cluster distance from i, zero outside 3 sigmaT.</summary>
        static float[] GaussianWeights(int count, int i, float sigmaT)
        {
            var weights = new float[count];
            int radius = GaussianRadius(sigmaT);
            for (int k = Math.Max(0, i - radius); k <= Math.Min(count - 1, i + radius); k++)
                weights[k] = Gauss((k - i) * (k - i), sigmaT);
            return weights;
        }

        /// <summary>Gaussian weights times a Gaussian of the target's distance from cluster i's.</summary>
        static float[] BilateralWeights(Vec3f[] targets, int i, float sigmaT, float sigmaX)
        {
            var weights = GaussianWeights(targets.Length, i, sigmaT);
            for (int k = 0; k < weights.Length; k++)
                if (weights[k] > 0)
                    weights[k] *= Gauss((targets[k] - targets[i]).LengthSqr, sigmaX);
            return weights;
        }

        /// <summary>
        /// Weighted average of targets, distances and rotations; each rotation is flipped into the
        /// hemisphere of cluster i's (q and -q are the same rotation) before summing.
        /// </summary>
        static RawCamera WeightedAverage(Vec3f[] targets, Quatf[] rotations, float[] distances, int i, float[] weights)
        {
            var target = Vec3f.Zero;
            var rotation = new Quatf(0, 0, 0, 0);
            float distance = 0, total = 0;
            for (int k = 0; k < weights.Length; k++)
            {
                float w = weights[k];
                if (w == 0)
                    continue;
                float sw = Quatf.Dot(rotations[k], rotations[i]) < 0 ? -w : w;
                target = target + targets[k] * w;
                distance += distances[k] * w;
                rotation = new Quatf(rotation.w + sw * rotations[k].w, rotation.x + sw * rotations[k].x,
                    rotation.y + sw * rotations[k].y, rotation.z + sw * rotations[k].z);
                total += w;
            }
            return new RawCamera { Target = target / total, Rotation = Quatf.Normalize(rotation), Distance = distance / total };
        }

        /// <summary>
        /// Walks clusters 0..i holding a camera (cluster 0's at first); the held camera becomes
        /// cluster k's when k's change from the reference exceeds epsilon. The reference is the
        /// held camera with fromt0, else cluster k-1's. Returns the index of the camera held at i.
        /// </summary>
        static int BinaryHeld(Vec3f[] targets, Quatf[] rotations, float[] distances, int i, float epsilon, bool fromt0, float wtar, float wrot, float wdis)
        {
            int held = 0;
            for (int k = 1; k <= i; k++)
            {
                int r = fromt0 ? held : k - 1;
                float change = wtar * (targets[k] - targets[r]).Length
                    + wrot * (1 - Math.Abs(Quatf.Dot(rotations[k], rotations[r])))
                    + wdis * Math.Abs(distances[k] - distances[r]);
                if (change > epsilon)
                    held = k;
            }
            return held;
        }
    }
}
