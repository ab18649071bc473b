/*
 * Pins the behaviour of the Common.Libs helpers: Property change events and their deferral,
 * PropertyBag forwarding, clamping in constrained properties, Vec3f and Quatf maths, and the
 * SplitOnce and AddReturn extensions. Record subscribes a list to PropertyChanged and returns it,
 * so each test reads the names raised, in order.
 */
using System;
using System.Collections.Generic;
using Common.Libs.MiscFunctions;
using Common.Libs.VMath;
using Xunit;

namespace ModelingViewer.Tests
{
    public class PropertyTests
    {
        private static List<string> Record(Property p)
        {
            var names = new List<string>();
            // Only the property name is kept, so a bag's event shows which member changed.
            p.PropertyChanged += (s, e) => names.Add(e.PropertyName);
            return names;
        }

        [Fact]
        public void SetRaisesEveryTimeAlsoForEqualValue()
        {
            var p = new Property<int>("P", 1);
            var names = Record(p);
            p.Set(1);
            p.Val = 1;
            // Two writes of the value already held give two events: neither Set nor the Val setter
            // compares with the old value.
            Assert.Equal(new[] { "P", "P" }, names);
        }

        [Fact]
        public void SetWithoutEventRaisesNone()
        {
            var p = new Property<int>("P", 1);
            var names = Record(p);
            p.SetWithoutEvent(2);
            Assert.Empty(names);
        }

        [Fact]
        public void DeferHoldsThenRaisesOnce()
        {
            var p = new Property<int>("P", 1);
            var names = Record(p);
            p.DeferPropertyChanged = true;
            p.Set(2);
            p.Set(3);
            Assert.Empty(names);
            p.DeferPropertyChanged = false;
            // Two sets made while deferred collapse into a single event when deferral ends.
            Assert.Single(names);
        }

        [Fact]
        public void DeferWithoutSetRaisesNone()
        {
            var p = new Property<int>("P", 1);
            var names = Record(p);
            p.DeferPropertyChanged = true;
            p.DeferPropertyChanged = false;
            // Ending a deferral raises only if a set happened during it.
            Assert.Empty(names);
        }

        [Fact]
        public void BagRaisesWithMemberName()
        {
            var a = new PropertyBool("A", false);
            var bag = new PropertyBag(a, new Property<float>("B", 0));
            var names = Record(bag);
            a.Toggle();
            // The bag re-raises a member's event under the member's name, "A".
            Assert.Equal(new[] { "A" }, names);
        }

        [Fact]
        public void BagDefersAsWholeWhileMembersStillRaise()
        {
            var a = new Property<int>("A", 0);
            var b = new Property<int>("B", 0);
            var bag = new PropertyBag();
            bag.AddProperty(a);
            bag.AddProperty(b);
            var bagNames = Record(bag);
            var aNames = Record(a);
            bag.DeferPropertyChanged = true;
            a.Set(1);
            b.Set(1);
            // Member a still raises for its own listeners while the bag defers; the bag later
            // raises once, named after the last member set, "B".
            Assert.Single(aNames);
            Assert.Empty(bagNames);
            bag.DeferPropertyChanged = false;
            Assert.Equal(new[] { "B" }, bagNames);
        }

        [Fact]
        public void ConstrainedSetClamps()
        {
            var p = new PropertyConstrainedDouble("P", 0.5, 0.1, 1.0);
            p.Set(2.0);
            // Values clamp to the nearer bound in both directions: 2.0 becomes 1.0 and -1.0
            // becomes 0.1.
            Assert.Equal(1.0, p.Val);
            p.Set(-1.0);
            Assert.Equal(0.1, p.Val);
        }

        [Fact]
        public void ConstrainedClampsThroughBaseReferenceAfterNewBounds()
        {
            Property<int> p = new PropertyConstrainedInt("P", 5, 0, 10);
            ((PropertyConstrained<int>)p).Maximum = 7;
            ((PropertyConstrained<int>)p).Minimum = 3;
            // Through a Property<int> reference, Set and Val still clamp, using bounds changed
            // after construction: 9 becomes 7, and 1 becomes 3.
            p.Set(9);
            Assert.Equal(7, p.Val);
            p.Val = 1;
            Assert.Equal(3, (int)p);
        }
    }

    public class VMathTests
    {
        private static void Near(Vec3f expected, Vec3f actual)
        {
            Assert.True((expected - actual).Length < 1e-5f, expected.ToStringFormatted() + " != " + actual.ToStringFormatted());
        }

        [Fact]
        public void RotateTakesViewDirectionsIntoTheWorld()
        {
            // the viewer's front view: it looks along +Y with +Z up
            var q = new Quatf(0.707107f, -0.707107f, 0, 0);
            // Quatf's arguments are w, x, y, z, as the identity (1, 0, 0, 0) in the slerp tests
            // shows.
            Near(Vec3f.Y, q.Rotate(-Vec3f.Z));
            Near(Vec3f.Z, q.Rotate(Vec3f.Y));
        }

        [Fact]
        public void SlerpMidpointIsHalfRotation()
        {
            var a = new Quatf(1, 0, 0, 0);
            var b = Quatf.FromAxisAngle(Vec3f.Y, (float)Math.PI / 2);
            var mid = Quatf.Slerp(a, b, 0.5f);
            // Rotated X is compared instead of components, so q and -q count as equal.
            Near(Quatf.FromAxisAngle(Vec3f.Y, (float)Math.PI / 4).Rotate(Vec3f.X), mid.Rotate(Vec3f.X));
        }

        [Fact]
        public void SlerpTakesShorterArcWithNegatedQuaternion()
        {
            var a = new Quatf(1, 0, 0, 0);
            var b = Quatf.FromAxisAngle(Vec3f.Y, (float)Math.PI / 2);
            var negB = new Quatf(-b.w, -b.x, -b.y, -b.z);
            // -b is the same rotation as b; a slerp along the longer arc would not land at 45
            // degrees, and the result must stay unit length.
            var mid = Quatf.Slerp(a, negB, 0.5f);
            Near(Quatf.FromAxisAngle(Vec3f.Y, (float)Math.PI / 4).Rotate(Vec3f.X), mid.Rotate(Vec3f.X));
            Assert.Equal(1, Quatf.Dot(mid, mid), 4);
        }

        [Fact]
        public void DotMinMaxNormalize()
        {
            var a = new Vec3f(1, 5, -2);
            var b = new Vec3f(3, 2, 4);
            // 1*3 + 5*2 + (-2)*4 = 5. Min and Max work per component, (3,0,4) has length 5, and
            // normalizing the zero vector gives zero.
            Assert.Equal(5f, a % b);
            Near(new Vec3f(1, 2, -2), Vec3f.Min(a, b));
            Near(new Vec3f(3, 5, 4), Vec3f.Max(a, b));
            Near(new Vec3f(0.6f, 0, 0.8f), Vec3f.Normalize(new Vec3f(3, 0, 4)));
            Near(Vec3f.Zero, Vec3f.Normalize(Vec3f.Zero));
        }
    }

    public class MiscExtensionTests
    {
        [Fact]
        public void SplitOnceSplitsAtFirstOccurrenceOnly()
        {
            // Only the first space splits, so the rest keeps its spaces; with no separator the
            // result has a single element.
            Assert.Equal(new[] { "v", "1 2 3" }, "v 1 2 3".SplitOnce(' '));
            Assert.Equal(new[] { "snapshot" }, "snapshot".SplitOnce(' '));
        }

        [Fact]
        public void AddReturnAppendsToNewArray()
        {
            var arr = new[] { 1, 2 };
            // A new array comes back, while the source keeps its two elements.
            Assert.Equal(new[] { 1, 2, 3 }, arr.AddReturn(3));
            Assert.Equal(2, arr.Length);
        }
    }
}
