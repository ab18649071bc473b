/*
 * Checks the eight cameras ModelingHistory.GetCameras returns for a level-0 cluster: the recorded
 * Artist camera, a BestView framing what the cluster changed, and Gaussian, Bilateral and Binary
 * smoothings of each. Made and Moving build small text histories and switch to level 0 so that
 * cluster i is snapshot i. Cams fixes the smoothing parameters so expected targets can be worked
 * out by hand. The last test drives a ModelViewerControl and disposes it in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Libs.VMath;
using Xunit;

namespace ModelingViewer.Tests
{
    public class CameraTests
    {
        /// <summary>
        /// The tolerance of 1e-3 allows for float exponentials in the averaged cameras;
        /// CompositionTests reuses this helper for vertex positions.
        /// </summary>
        internal static void Near(Vec3f expected, Vec3f actual)
        {
            Assert.True((expected - actual).Length < 1e-3f, actual.ToStringFormatted());
        }

        // one snapshot (one level-0 cluster) per camera target x, all with the same rotation
        static ModelingHistory Made(params string[] cameras)
        {
            var lines = new List<string>();
            foreach (var c in cameras)
                lines.AddRange(new[] { "snapshot view.rotate", "camera " + c, "v 0 0 0 0", "v 1 1 0 0", "v 2 0 1 0", "f 0 1 2" });
            var h = TestSupport.LoadText(lines.ToArray());
            h.CurrentClusteringLayerLevel_Set(0);
            return h;
        }

        /// <summary>
        /// Target (x, 0, 0), identity rotation and distance 10, so only the target's x differs
        /// between snapshots.
        /// </summary>
        static string At(string x) { return x + " 0 0 1 0 0 0 10 0"; }

        // sigmaT 1, sigmaX 1, Binary weighs only the target (wTar 1)
        static CameraProperties[] Cams(ModelingHistory h, int i, float eps = 1, bool fromt0 = false)
        {
            // eps defaults to 1, the jump the Binary tests compare target moves against.
            return h.GetCameras(h.Layers.GetClusters()[i], 1, 1, eps, fromt0, 1, 0, 0);
        }

        // v1 moves and v3 appears at snapshot 1; snapshot 2 changes nothing
        static ModelingHistory Moving()
        {
            var s0 = new[] { "v 0 0 0 0", "v 1 2 0 0", "v 2 0 4 0" };
            var s1 = new[] { "v 0 0 0 0", "v 1 4 0 0", "v 2 0 4 0", "v 3 4 2 0" };
            var lines = new[] { "snapshot topo.add", "camera 0 0 0 1 0 0 0 10 0" }.Concat(s0)
                .Concat(new[] { "snapshot transform.translate" }).Concat(s1)
                .Concat(new[] { "snapshot topo.noop" }).Concat(s1);
            var h = TestSupport.LoadText(lines.ToArray());
            h.CurrentClusteringLayerLevel_Set(0);
            return h;
        }

        [Fact]
        public void GetCamerasGivesEightNamedCamerasWithTheArtistAtTheClusterEnd()
        {
            var h = Made("1 2 3 1 0 0 0 7 1", "4 5 6 1 0 0 0 9 0");
            // Cluster 1 is the second snapshot, so Artist is its camera: target 4 5 6, distance 9,
            // last flag 0 read as not ortho.
            var cams = Cams(h, 1);
            Assert.Equal(new[] { "Artist", "BestView", "Artist Gaussian", "Artist Bilateral", "Artist Binary",
                "BestView Gaussian", "BestView Bilateral", "BestView Binary" }, cams.Select(c => c.Name));
            Near(new Vec3f(4, 5, 6), cams[0].GetTarget());
            Assert.Equal(9f, cams[0].GetDistance());
            Assert.False(cams[0].GetOrtho());
        }

        [Fact]
        public void GaussianAveragesTwoCamerasAndTheirRotationsAcrossTheSign()
        {
            // the second camera is turned 90 degrees about Z, written as -q (the same rotation)
            var h = Made("0 0 0 1 0 0 0 10 0", "2 0 0 -0.7071068 0 0 -0.7071068 20 0");
            var g = Cams(h, 0)[2];
            // The clusters are one step apart and sigmaT is 1, so the second camera weighs e^-0.5
            // ≈ 0.607 against 1: x ≈ 0.755 and distance ≈ 13.78.
            float w = (float)Math.Exp(-0.5);
            Near(new Vec3f(2 * w / (1 + w), 0, 0), g.GetTarget());
            Assert.Equal((10 + 20 * w) / (1 + w), g.GetDistance(), 3);
            // the averaged rotation lies between the two, not turned the other way
            var x = g.GetRotation().Rotate(Vec3f.X);
            var turned = new Quatf(0.7071068f, 0, 0, 0.7071068f).Rotate(Vec3f.X);
            // % is the dot product; a positive dot with both +X and the turned axis puts the
            // result between them.
            Assert.True(x % Vec3f.X > 0.1f && x % turned > 0.1f);
        }

        [Fact]
        public void BilateralDropsAFarCameraButKeepsANearOne()
        {
            var h = Made(At("0"), At("1"), At("100"));
            // By time alone the weights are 1, e^-0.5 and e^-2, giving x ≈ (0.607 + 13.53) / 1.742
            // ≈ 8.1; in Bilateral the target at 100 gets e^-5000, effectively 0.
            var cams = Cams(h, 0);
            Assert.True(cams[2].GetTarget().x > 5); // Gaussian is pulled toward the far camera
            float w = (float)Math.Exp(-1); // time weight e^-0.5 times target weight e^-0.5
            Assert.Equal(w / (1 + w), cams[3].GetTarget().x, 3);
        }

        [Fact]
        public void BinaryHoldsBelowEpsilonAndSwitchesAbove()
        {
            var h = Made(At("0"), At("0.5"), At("5"));
            // With eps 1, cluster 1's target is 0.5 from the held 0 and stays; cluster 2's is 5
            // away, so Binary switches.
            Assert.Equal(0f, Cams(h, 1)[4].GetTarget().x, 4);
            Assert.Equal(5f, Cams(h, 2)[4].GetTarget().x, 4);
        }

        [Fact]
        public void BinaryFromT0MeasuresFromTheHeldCameraElseFromThePrevious()
        {
            var h = Made(At("0"), At("0.6"), At("1.2"));
            Assert.Equal(0f, Cams(h, 2, fromt0: false)[4].GetTarget().x, 4); // steps of 0.6
            Assert.Equal(1.2f, Cams(h, 2, fromt0: true)[4].GetTarget().x, 4); // 1.2 from the held one
        }

        [Fact]
        public void BestViewLooksAtTheChangedVerticesOrAllWhenNoneChanged()
        {
            var h = Moving();
            var changed = new[] { new Vec3f(4, 0, 0), new Vec3f(4, 2, 0) };
            var best = Cams(h, 1)[1];
            // Targets are bounding-box centres, not means: for cluster 2 all four vertices give
            // (2,2,0), where the mean would be (2,1.5,0).
            Near(new Vec3f(4, 1, 0), best.GetTarget());
            Near(new Vec3f(2, 2, 0), Cams(h, 2)[1].GetTarget());
            Near(new Vec3f(1, 2, 0), Cams(h, 0)[1].GetTarget()); // first cluster: everything is new
            Assert.Equal(1f, best.GetRotation().w, 4);
            // Resize gives the camera a viewport for ProjectNDC, and both changed vertices must
            // land inside the [-1,1] square.
            best.Resize(100, 100);
            foreach (var p in changed)
            {
                var ndc = best.ProjectNDC(p);
                Assert.InRange(ndc.x, -1, 1);
                Assert.InRange(ndc.y, -1, 1);
            }
        }

        [Fact]
        public void ViewerMovesItsUserCameraToTheBestViewAndItsSmoothedOne()
        {
            var h = Moving();
            var cluster = h.Layers.GetClusters()[0];
            ModelViewerControl v = null;
            try
            {
                v = new ModelViewerControl(h, true);
                System.Threading.Thread.Sleep(500); // the ease the constructor starts has ended
                // Easing off makes each selection change move ViewUser at once, so the next lines
                // can read it.
                v.ViewEasing.Set(false);
                var cams = h.GetCameras(cluster, v.SigmaT, v.SigmaX, v.BinEpsilon, v.BinFromt0, v.BinWTar, v.BinWRot, v.BinWDis);
                // Raw and smoothed best views must differ, or the final check could not tell them
                // apart.
                Assert.True((cams[1].GetTarget() - cams[5].GetTarget()).Length > 0.1f);
                v.ViewSelection.Set(ViewSelections.BestView);
                Near(cams[1].GetTarget(), v.ViewUser.GetTarget());
                v.SmoothedCamera.Set(true);
                Near(cams[5].GetTarget(), v.ViewUser.GetTarget());
            }
            finally
            {
                v?.Dispose();
                TestSupport.EndThreads();
            }
        }
    }
}
