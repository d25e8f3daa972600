/*
 * Tests the particle system in Feature: its physics step, spatial hash, mouse handler and
 * rendering. TestFeature runs the start-up without the loop and reaches the protected Render and
 * private fields through reflection. The rendering tests show the form and read its pixels back
 * with Screen.Capture, so they need a desktop and run one at a time. The physics tests build a
 * Feature without showing it. Physics empties the particle list so that a test steps only the
 * particles it places.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.DirectX.Direct3D;
using Welnerel.Physics;
using Xunit;

public class FeatureTests
{
    class TestFeature : Feature
    {
        // The start of Main, without its loop.
        public TestFeature()
        {
            InitializeGraphics();
            Screen.Show(this);
            // A fixed seed makes InitPhysics lay out the same particles on every run.
            rand = new Random(1);
            InitPhysics();
            Width = 640;
            Height = 480;
        }

        public new void Render()
        {
            base.Render();
        }

        public object Field(string name)
        {
            // The lookup goes through typeof(Feature) because GetField on the derived type does
            // not return the base class's private fields.
            return typeof(Feature).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
        }
    }

    [Fact]
    public void RenderStepsThePhysicsAndDrawsTheParticles()
    {
        using (TestFeature feature = new TestFeature())
        {
            Feature.Wasser first = (Feature.Wasser)feature.tropfen[0];
            // This is the expected x after one 0.01 step at the velocity read before Render.
            double x = first.x + first.vx * 0.01;
            feature.Render();
            Assert.Equal(x, first.x, 6);

            using (Bitmap shot = Screen.Capture(feature))
            {
                // The corner shows the clear colour, and any blue pixel is taken as a drawn
                // particle.
                Assert.Equal(Color.Black.ToArgb(), shot.GetPixel(2, 2).ToArgb());
                bool blue = false;
                for (int i = 0; i < shot.Width && !blue; i++)
                    for (int j = 0; j < shot.Height && !blue; j++)
                        blue = shot.GetPixel(i, j).ToArgb() == Color.Blue.ToArgb();
                Assert.True(blue);
            }
        }
    }

    [Fact]
    public void RenderRecoversALostDevice()
    {
        using (TestFeature feature = new TestFeature())
        {
            feature.Render();
            // The old mesh is kept so that the test can later show that recovery built a new one.
            object mesh = feature.Field("mesh");
            ((Device)feature.Field("device")).LoseDevice();

            // Present throws on the lost device, and Feature records this in deviceLost.
            feature.Render();
            Assert.True((bool)feature.Field("deviceLost"));

            Feature.Wasser first = (Feature.Wasser)feature.tropfen[0];
            double x = first.x;
            // The next frame resets the device, which clears the flag and replaces the mesh, and
            // it steps the physics again.
            feature.Render();
            Assert.False((bool)feature.Field("deviceLost"));
            Assert.NotSame(mesh, feature.Field("mesh"));
            Assert.NotEqual(x, first.x);
        }
    }

    [Fact]
    public void EachMouseButtonFlipsItsFlagAndPrintsTheState()
    {
        Feature feature = new Feature();
        MethodInfo click = typeof(Feature).GetMethod("MyMouseDown", BindingFlags.NonPublic | BindingFlags.Instance);
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        // The final flags true, true, false mean they started false, false, true. Left flips
        // gravitation, Right point damping and Middle spring damping, and each click prints the
        // state after its flip.
        foreach (MouseButtons button in new[] { MouseButtons.Left, MouseButtons.Right, MouseButtons.Middle })
            click.Invoke(feature, new object[] { null, new MouseEventArgs(button, 1, 0, 0, 0) });
        // Restores the real console even though the clicks wrote to the StringWriter.
        Console.SetOut(console);

        Assert.Equal(new[] { true, true, false }, new[] { feature.gravitation, feature.pointdamping, feature.springdamping });
        Assert.Equal(new[] {
            "graviation: True point damping:False spring damping:True",
            "graviation: True point damping:True spring damping:True",
            "graviation: True point damping:True spring damping:False", "" },
            output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None));
    }

    [Fact]
    public void SpatialHashFloorsToOneCellWithinRange()
    {
        // Cells are one unit wide: (1.9, 2.5, 3.1) floors to (1, 2, 3).
        Assert.Equal(Feature.SpatialHash(1, 2, 3), Feature.SpatialHash(1.9, 2.5, 3.1));
        Assert.NotEqual(Feature.SpatialHash(1, 2, 3), Feature.SpatialHash(2, 2, 3));
        // The value -0.5 must floor to -1 rather than truncate to 0, which would share a cell with
        // 0.5.
        Assert.NotEqual(Feature.SpatialHash(-0.5, 0, 0), Feature.SpatialHash(0.5, 0, 0));
        // Even at ±1e6, each coordinate's hash stays within 0 to 11212 inclusive.
        foreach (double v in new[] { -1e6, -7.5, 0, 3.3, 1e6 })
            Assert.InRange(Feature.SpatialHash(v, -v, v * 3), 0, 11212);
    }

    [Fact]
    public void InitPhysicsBucketsTheBlockOf810()
    {
        Feature feature = new Feature();
        feature.rand = new Random(1);
        feature.InitPhysics();
        Assert.Equal(810, feature.tropfen.Count);
        foreach (Feature.Wasser w in feature.tropfen)
            Assert.Contains(w, feature.spatial[Feature.SpatialHash(w.x, w.y, w.z)].ToArray());
    }

    // A lone particle, away from any other, after one step.
    [Theory]
    [InlineData(0, 0, 0, 0, true, false, 0, -1)]          // gravity
    [InlineData(0, 0, 50, -50, false, false, 20, -20)]   // clamp
    [InlineData(0, 0, 1, 2, false, true, 0.97, 1.94)]    // point damping
    [InlineData(6.5, -3, 1, -1, false, false, -1, 1)]    // wall and floor
    public void DoPhysicsMovesALoneParticle(double x, double y, double vx, double vy,
        bool gravitation, bool pointdamping, double expectedVx, double expectedVy)
    {
        Feature.Wasser w = new Feature.Wasser(x, y, 0) { vx = vx, vy = vy };
        Feature feature = Physics(w);
        feature.gravitation = gravitation;
        feature.pointdamping = pointdamping;
        // The cases trace one step: gravity lowers vy by 1, a speed of 50 is clamped to 20, point
        // damping scales by 0.97, and at (6.5, -3) both components reverse.
        feature.DoPhysics();
        Assert.Equal(expectedVx, w.vx, 6);
        Assert.Equal(expectedVy, w.vy, 6);
    }

    [Fact]
    public void DoPhysicsRebucketsAndPushesCloseNeighboursApart()
    {
        Feature.Wasser left = new Feature.Wasser(0.2, 0.2, 0.2), right = new Feature.Wasser(0.7, 0.2, 0.2);
        Feature.Wasser mover = new Feature.Wasser(5.9, 5, 5) { vx = 20 };
        Feature feature = Physics(left, right, mover);
        feature.DoPhysics();
        // In one 0.01 step at vx = 20, the mover goes from 5.9 to 6.1 and changes cell.
        Assert.Contains(mover, feature.spatial[Feature.SpatialHash(6.1, 5, 5)].ToArray());
        Assert.DoesNotContain(mover, feature.spatial[Feature.SpatialHash(5.9, 5, 5)].ToArray());

        // Each neighbour counts once: 1/r^4 - 1/r^2 at r = 0.5 is 12, a hundredth of it per step.
        feature.DoPhysics();
        Assert.Equal(-0.12, left.vx, 6);
        Assert.True(right.vx > 0);
    }

    // A feature whose particles are only those given, with every bucket empty.
    static Feature Physics(params Feature.Wasser[] particles)
    {
        Feature feature = new Feature();
        feature.rand = new Random(1);
        feature.InitPhysics();
        feature.tropfen.Clear();
        // Stepping once over the emptied list clears the buckets that InitPhysics filled. The
        // given particles are added after this, so they enter buckets only on the test's own
        // DoPhysics.
        feature.DoPhysics();
        feature.tropfen.AddRange(particles);
        return feature;
    }
}
