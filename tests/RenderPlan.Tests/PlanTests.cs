/*
 * Tests how RenderPlan loads and runs plans on the game thread. It covers projecting world points,
 * skipping bad elements and bad reload files, refusing plans that lack a required section, sizing
 * render buffers, multiple render targets, cameras limited to one RPRenderToBuffer, full-screen
 * quads, and the time scale. Most tests load XML through TestGame.LoadPlan, draw frames with
 * TestGame.Frame and read results back with TestGame.Pixels.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RPlanLib;
using Xunit;

namespace RenderPlan.Tests
{
    [Collection("Game")]
    public class PlanTests
    {
        readonly TestGame game;

        public PlanTests(GameFixture fixture)
        {
            game = fixture.Game;
        }

        [Fact]
        public void ProjectMapsAWorldPointToTheBackBufferPixelThatTheDeviceDrawsItAt()
        {
            game.OnGame(g =>
            {
                RPlanLib.RenderPlan plan = g.LoadPlan(Plans.Sparks);
                PresentationParameters pp = g.GraphicsDevice.PresentationParameters;
                Vector3 point = new Vector3(1, 2, 1.5f);
                // The expected result: a viewport the size of the back buffer, projecting with the
                // plan's own Projection and View and an identity world.
                Vector3 expected = new Viewport(0, 0, pp.BackBufferWidth, pp.BackBufferHeight)
                    .Project(point, plan.Projection, plan.View, Matrix.Identity);
                Vector2 pixel = plan.Project(point);
                // Compared after rounding to one decimal place.
                Assert.Equal(expected.X, pixel.X, 1);
                Assert.Equal(expected.Y, pixel.Y, 1);
            });
        }

        [Fact]
        public void PlanLoadingSkipsUnknownAndFailingElementsAndALaterObjectReplacesAnEarlier()
        {
            game.OnGame(g =>
            {
                // Object X is declared twice, first as a camera and then as a particle mesh whose
                // sim does not exist. The file also holds an unknown object, a material with no
                // name, an unknown material, an unknown step and a step with no object.
                RPlanLib.RenderPlan plan = g.LoadPlan(@"<RenderPlan>
  <Objects><RPCameraObject name='X' /><NoSuchObject name='Y' /><RPParticleMesh name='X' sim='Nothing' /></Objects>
  <Materials><RPStandardMaterial /><NoSuchMaterial name='N' /><RPStandardMaterial name='M' /></Materials>
  <RenderSteps><NoSuchStep /><RPUpdateObjectStep /><RPUpdateObjectStep object='X' /></RenderSteps>
</RenderPlan>");
                // Only the later X is kept, even though its sim names nothing; nothing else in
                // each section loads, yet the plan as a whole still loads.
                Assert.IsType<RPlanLib.ParticleSystem.RPParticleMesh>(Assert.Single(plan.Objects).Value);
                Assert.Equal("M", Assert.Single(plan.Materials).Key);
                Assert.IsType<RPUpdateObjectStep>(Assert.Single(plan.Steps));
            });
        }

        [Fact]
        public void AReloadOfAMalformedForeignOrMissingFileKeepsThePlan()
        {
            game.OnGame(g =>
            {
                RPlanLib.RenderPlan plan = g.LoadPlan(Plans.Sparks);
                // Three bad reloads: XML cut off in the middle of an element, a well-formed file
                // with the wrong root, and a path that does not exist.
                foreach (string file in new[] { Plans.Write("<RenderPlan><Objects>"), Plans.Write("<Other />"), "/nowhere/plan.xml" })
                {
                    plan.ReloadRequest = file;
                    plan.ReloadRequested = true;
                    // The reload is handled during Draw. Each time, the flag must be cleared and
                    // the old objects kept.
                    TestGame.Frame(plan, 0.1);
                    Assert.False(plan.ReloadRequested);
                    Assert.True(plan.Objects.ContainsKey("Sparks"));
                }
            });
        }

        [Theory]
        [InlineData("Objects")]
        [InlineData("Materials")]
        [InlineData("RenderSteps")]
        public void PlanWithoutARequiredSectionIsRefusedAndLogged(string section)
        {
            game.OnGame(g =>
            {
                RPlanLib.RenderPlan plan = new RPlanLib.RenderPlan();
                plan.Initialize(g.GraphicsDevice);
                // Removes only the section named by this theory row from an otherwise empty plan.
                string xml = "<RenderPlan><Objects /><Materials /><RenderSteps /></RenderPlan>".Replace("<" + section + " />", "");
                Assert.False(plan.LoadPlanFromFile(Plans.Write(xml), g.Content, g.GraphicsDevice));
                // The log is expected to name the missing section in double quotes.
                Assert.Contains("\"" + section + "\"", plan.ErrorLog.ToString());
            });
        }

        [Fact]
        public void BuffersAreSizedNamedOnceAndMadeForTheStepsThatWriteThem()
        {
            game.OnGame(g =>
            {
                // 'Undeclared' is named only by a step, and M0 and M1 only by the MRT step. The
                // empty name and the second 'Small' are refused.
                RPlanLib.RenderPlan plan = g.LoadPlan(@"<RenderPlan><Objects /><Materials /><RenderSteps>
  <RPRenderToBuffer target='Undeclared' />
  <RPRenderMRT target0='M0' target1='M1' />
</RenderSteps><Buffers>
  <Buffer name='' /><Buffer name='Small' width='16' height='8' /><Buffer name='Small' width='4' /><Buffer name='Full' />
</Buffers></RenderPlan>");
                PresentationParameters pp = g.GraphicsDevice.PresentationParameters;
                RPBufferManager buffers = plan.BufferMgr;
                Assert.Equal(new[] { "Full", "M0", "M1", "Small", "Undeclared" }, buffers.RenderTarget.Keys.OrderBy(k => k));
                // The first 'Small' (16x8) wins over the duplicate.
                Assert.Equal(new Point(16, 8), buffers.RenderTarget["Small"].Bounds.Size);
                Assert.Equal(new Point(pp.BackBufferWidth, pp.BackBufferHeight), buffers.RenderTarget["Full"].Bounds.Size);
                // Buffers with no size, whether declared or only used by a step, take the
                // back-buffer size.
                Assert.Equal(new Point(pp.BackBufferWidth, pp.BackBufferHeight), buffers.RenderTarget["Undeclared"].Bounds.Size);
                // The two messages are joined with no separator between them.
                Assert.Equal("Buffer specified with invalid nameBuffer specified with duplicate name", plan.ErrorLog.ToString());
                // Only the MRT targets are textures before any step has run.
                Assert.Equal(new[] { "M0", "M1" }, buffers.Texture.Keys.OrderBy(k => k));
            });
        }

        [Fact]
        public void RenderMRTDrawsItsStepsIntoItsTargets()
        {
            game.OnGame(g =>
            {
                RPlanLib.RenderPlan plan = g.LoadPlan(ParticleRenderTests.StillPlan("")
                    .Replace("<RPRenderToBuffer target='Out'></RPRenderToBuffer>",
                        "<RPRenderMRT target0='Out' target1='Second'><RPDrawDynamicMesh mesh='StillMesh' material='Plain' /></RPRenderMRT>"));
                TestGame.Frame(plan, 0.5);
                TestGame.Frame(plan, 0.5);
                Assert.Contains(Color.White, TestGame.Pixels(plan, "Out"));
                // The texture entry for the second MRT target is the render target object itself.
                Assert.Same(plan.BufferMgr.RenderTarget["Second"], plan.BufferMgr.Texture["Second"]);
            });
        }

        [Fact]
        public void CameraAppliesOnlyInsideItsRenderToBuffer()
        {
            game.OnGame(g =>
            {
                string draw = "<RPDrawDynamicMesh mesh='StillMesh' material='Plain' />";
                // Adds a buffer 'Bare' with no camera, drawn before 'Out'; gives 'Out' the
                // orthographic camera 'Fixed'; and updates 'Follow', a camera with no settings.
                RPlanLib.RenderPlan plan = g.LoadPlan(ParticleRenderTests.StillPlan(draw)
                    .Replace("<RPRenderToBuffer target='Out'>", "<RPUpdateObjectStep object='Follow' /><RPRenderToBuffer target='Bare'>" + draw
                        + "</RPRenderToBuffer><RPRenderToBuffer target='Out' camera='Fixed'>")
                    .Replace("</Objects>", "<RPCameraObject name='Fixed' ortho='true' allowOrbit='false' /><RPCameraObject name='Follow' /></Objects>")
                    .Replace("</Buffers>", "<Buffer name='Bare' width='64' height='64' /></Buffers>"));
                // The plan's own camera is turned away from the particles at the origin.
                Matrix away = Matrix.CreateLookAt(new Vector3(10, 0, 0), new Vector3(20, 0, 0), Vector3.UnitZ);
                plan.View = away;
                TestGame.Frame(plan, 0.5);
                TestGame.Frame(plan, 0.5);
                Assert.Contains(Color.White, TestGame.Pixels(plan, "Out"));
                Assert.DoesNotContain(Color.White, TestGame.Pixels(plan, "Bare"));
                // After the frames the plan's View is back to 'away', so 'Fixed' applied only
                // inside 'Out'; 'Follow' took on the plan's View.
                Assert.Equal(away, plan.View);
                Assert.Equal(away, ((RPCameraObject)plan.Objects["Follow"]).View);
                // An orthographic projection matrix has M44 = 1, where a perspective one has 0.
                Assert.Equal(1f, ((RPCameraObject)plan.Objects["Fixed"]).Projection.M44);
            });
        }

        [Fact]
        public void FullScreenQuadStretchesAnImageOrABufferOverTheTarget()
        {
            game.OnGame(g =>
            {
                // Dst is listed before Src, so in each frame Dst reads Src before Src is drawn.
                RPlanLib.RenderPlan plan = g.LoadPlan(@"<RenderPlan><Objects /><Materials /><RenderSteps>
  <RPRenderToBuffer target='Dst'><RPFullScreenQuadStep buffer='Src' /></RPRenderToBuffer>
  <RPRenderToBuffer target='Src'><RPFullScreenQuadStep image='White' /></RPRenderToBuffer>
</RenderSteps><Buffers><Buffer name='Src' width='16' height='16' /><Buffer name='Dst' width='8' height='8' /></Buffers></RenderPlan>");
                // Src is not a texture before its step has run, so Dst stays empty the first frame.
                TestGame.Frame(plan, 0.1);
                Assert.All(TestGame.Pixels(plan, "Src"), c => Assert.Equal(Color.White, c));
                Assert.All(TestGame.Pixels(plan, "Dst"), c => Assert.Equal(Color.Transparent, c));
                // The second frame copies the white Src drawn in the first frame over all of the
                // 8x8 Dst.
                TestGame.Frame(plan, 0.1);
                Assert.All(TestGame.Pixels(plan, "Dst"), c => Assert.Equal(Color.White, c));
            });
        }

        [Fact]
        public void TimeScaleScalesThePlanClock()
        {
            game.OnGame(g =>
            {
                RPlanLib.RenderPlan plan = g.LoadPlan(Plans.Sparks);
                // At half speed, an elapsed time of 0.016 s becomes 8 ms. The total is 0 after the
                // first frame and 8 ms after the second, so the total is the sum of the scaled
                // times of earlier frames.
                plan.TimeScale = 0.5;
                TestGame.Frame(plan, 0.016);
                Assert.Equal(TimeSpan.FromMilliseconds(8), plan.Time.ElapsedGameTime);
                Assert.Equal(TimeSpan.Zero, plan.Time.TotalGameTime);
                TestGame.Frame(plan, 0.016);
                Assert.Equal(TimeSpan.FromMilliseconds(8), plan.Time.TotalGameTime);
            });
        }
    }
}
