/*
 * Drives the running test game with X input tools and checks its state from the game side. Each
 * test sends keys or mouse events through the fixture, then reads the result through callbacks
 * passed to OnGame or Until. All tests share one game, so the tests that swap PATH, the loaded
 * plan or the plan file put them back in finally blocks.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RPlanLib.ParticleSystem;
using Xunit;

namespace RenderPlan.Tests
{
    /// <summary>
    /// The "Game" collection makes xUnit run these tests one at a time against the same fixture.
    /// </summary>
    [Collection("Game")]
    public class ViewerTests
    {
        readonly GameFixture fixture;
        readonly TestGame game;

        public ViewerTests(GameFixture fixture)
        {
            this.fixture = fixture;
            game = fixture.Game;
        }

        [Fact]
        public void StartLoadsThePlanAndDrawsItsParticles()
        {
            // Running 30 frames first gives the plan time to emit particles before the back buffer
            // is read.
            game.Frames(30);
            game.OnGame(g =>
            {
                RPParticleSystem sparks = (RPParticleSystem)g.Plan.Objects["Sparks"];
                Assert.NotEmpty(sparks.Particles);
                PresentationParameters pp = g.GraphicsDevice.PresentationParameters;
                Color[] frame = new Color[pp.BackBufferWidth * pp.BackBufferHeight];
                g.GraphicsDevice.GetBackBufferData(frame);
                // At least one near-white pixel, above 200 on every channel, must appear in the
                // drawn frame.
                Assert.Contains(frame, c => c.R > 200 && c.G > 200 && c.B > 200);
            });
        }

        [Fact]
        public void LeftDragTurnsTheCameraAboutTheOrigin()
        {
            // Xvfb reports pointer motion to the game only for relative moves, as a real mouse's are.
            fixture.XDo("mousemove --window %1 300 200 mousemove_relative 1 0");
            Vector3 before = game.OnGame(g => g.CameraPos);
            fixture.XDo("mousedown 1");
            fixture.XDo("mousemove_relative 30 15");
            fixture.XDo("mouseup 1");
            // 300 pixels of drag make a full turn: down tilts about the horizontal axis, across spins about Z.
            float turn = MathHelper.TwoPi / MainGame.OrbitMouseDistance;
            // With the 300-pixel turn, 15 pixels down tilt by 15·2π/300 = π/10 and 30 across spin
            // by π/5. The tilt axis Z × before is horizontal and perpendicular to the camera. The
            // tilt is applied before the spin about Z.
            Vector3 tilted = Vector3.Transform(before, Matrix.CreateFromAxisAngle(Vector3.Normalize(Vector3.Cross(Vector3.UnitZ, before)), 15 * turn));
            Vector3 expected = Vector3.Transform(tilted, Matrix.CreateRotationZ(30 * turn));
            game.OnGame(g =>
            {
                Assert.Equal(0f, Vector3.Distance(expected, g.CameraPos), 3);
                // The view must be rebuilt as a look-at toward the origin with Z up.
                Assert.Equal(Matrix.CreateLookAt(g.CameraPos, Vector3.Zero, Vector3.UnitZ), g.Plan.View);
            });
        }

        [Fact]
        public void PageDownPageUpAndHomeSetThePlaybackSpeed()
        {
            // "Next" and "Prior" are the X key names for Page Down and Page Up.
            fixture.Press("Next");
            fixture.Press("Next");
            Assert.Equal(0.25, game.OnGame(g => g.Plan.TimeScale));
            fixture.Press("Prior");
            Assert.Equal(0.5, game.OnGame(g => g.Plan.TimeScale));
            fixture.Press("Home");
            Assert.Equal(1.0, game.OnGame(g => g.Plan.TimeScale));
        }

        [Fact]
        public void OOpensTheChosenPlanAndCancelReloadsTheCurrentOne()
        {
            // Renaming the object to 'Other' lets the test tell from the object names which plan
            // is loaded.
            string other = Plans.Write(Plans.Sparks.Replace("'Sparks'", "'Other'"));
            string bin = Directory.CreateTempSubdirectory("zenity").FullName;
            string zenity = Path.Combine(bin, "zenity");
            string path = Environment.GetEnvironmentVariable("PATH");
            // Putting the temp directory first on PATH makes the game run the fake zenity instead
            // of any installed one.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            void Answer(string script)
            {
                // The fake script saves its arguments to args, then runs the given script. An
                // echoed path is the chosen file, and exit 1 acts as a cancelled dialog.
                File.WriteAllText(zenity, "#!/bin/sh\necho \"$@\" > " + bin + "/args\n" + script + "\n");
                File.SetUnixFileMode(zenity, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            try
            {
                Answer("echo " + other);
                fixture.Press("o");
                Assert.Contains("--file-selection --file-filter=Plan Files (.xml;.plan) | *.xml *.plan", File.ReadAllText(bin + "/args"));
                object loaded = game.OnGame(g => { Assert.Equal(other, g.PlanFilename); return g.Plan.Objects["Other"]; });

                Answer("exit 1");
                fixture.Press("o");
                game.OnGame(g =>
                {
                    Assert.Equal(other, g.PlanFilename);
                    // After the cancel the filename is unchanged, but a new object instance shows
                    // the current plan was loaded again.
                    Assert.NotSame(loaded, g.Plan.Objects["Other"]);
                });
            }
            finally
            {
                // Choosing the fixture's starting plan puts the shared game back for later tests.
                Answer("echo " + fixture.StartPlan);
                fixture.Press("o");
                Environment.SetEnvironmentVariable("PATH", path);
            }
            Assert.Equal(fixture.StartPlan, game.OnGame(g => g.PlanFilename));
        }

        [Fact]
        public void HoldingWDrawsWireframe()
        {
            // A keydown with no keyup keeps W held while the fill mode is checked.
            fixture.XDo("keydown w");
            game.OnGame(g =>
            {
                Assert.Equal(FillMode.WireFrame, g.GraphicsDevice.RasterizerState.FillMode);
                // With culling off, the edges of back-facing triangles are drawn too.
                Assert.Equal(CullMode.None, g.GraphicsDevice.RasterizerState.CullMode);
            });
            fixture.XDo("keyup w");
            Assert.Equal(FillMode.Solid, game.OnGame(g => g.GraphicsDevice.RasterizerState.FillMode));
        }

        [Fact]
        public void WritingThePlanFileReloadsIt()
        {
            string plan = game.OnGame(g => g.PlanFilename);
            string original = File.ReadAllText(plan);
            try
            {
                // Renaming 'SparkMesh' lets the test see from the object names that the new
                // contents were parsed.
                File.WriteAllText(plan, original.Replace("'SparkMesh'", "'Rewritten'"));
                Assert.True(game.Until(g => g.Plan.Objects.ContainsKey("Rewritten")));
            }
            finally
            {
                File.WriteAllText(plan, original);
            }
            // Waiting for SparkMesh to return makes sure the restored file has been reloaded
            // before the next test runs.
            Assert.True(game.Until(g => g.Plan.Objects.ContainsKey("SparkMesh")));
        }
    }
}
