/*
 * Draws particle plans into a buffer on the game thread and inspects the pixels. StillPlan builds
 * a plan whose emitter has speed 0 and lifetime 10, so particles stay where they are born. It
 * wraps any given render step in an RPRenderToBuffer for 'Out', and other test classes reuse it.
 * The tests cover the debug render step against the camera, where debug sprites land on screen,
 * and a plan using every kind of emit, sim, clean and mesh step.
 */
using Microsoft.Xna.Framework;
using RPlanLib.ParticleSystem;
using Xunit;

namespace RenderPlan.Tests
{
    [Collection("Game")]
    public class ParticleRenderTests
    {
        readonly TestGame game;

        public ParticleRenderTests(GameFixture fixture)
        {
            game = fixture.Game;
        }

        /// <summary>Particles that stay at the origin, and a render step into the buffer Out.</summary>
        public static string StillPlan(string step) => @"<RenderPlan>
  <Objects>
    <RPParticleSystem name='Still'>
      <EmitSteps><RPBasicEmitStep EmitRate='10' EmitLifetime='10' EmitSpeed='0' EmitRadius='0.5' /></EmitSteps>
      <SimSteps><RPBasicSimStep /></SimSteps>
      <CleanSteps><RPBasicCleanStep /></CleanSteps>
    </RPParticleSystem>
    <RPParticleMesh name='StillMesh' sim='Still' />
  </Objects>
  <Materials><RPStandardMaterial name='Plain' /></Materials>
  <RenderSteps>
    <RPUpdateObjectStep object='Still' />
    <RPUpdateObjectStep object='StillMesh' />
    <RPRenderToBuffer target='Out'>" + step + @"</RPRenderToBuffer>
  </RenderSteps>
  <Buffers><Buffer name='Out' width='64' height='64' /></Buffers>
</RenderPlan>";

        [Fact]
        public void DebugMeshFollowsTheCurrentCamera()
        {
            game.OnGame(g =>
            {
                // The debug render step, reading straight from the mesh object.
                RPlanLib.RenderPlan plan = g.LoadPlan(StillPlan("<RPBasicParticleRenderStep object='StillMesh' />"));
                TestGame.Frame(plan, 0.5);
                TestGame.Frame(plan, 0.5);
                // Any pixel with alpha above zero means something was drawn.
                Assert.Contains(TestGame.Pixels(plan, "Out"), c => c.A > 0);

                // Turned away from the origin, the camera sees no particle.
                plan.View = Matrix.CreateLookAt(new Vector3(10, 0, 0), new Vector3(20, 0, 0), Vector3.UnitZ);
                // One more frame after View changes; the buffer is expected to be fully
                // transparent, so the step must read the plan's current View.
                TestGame.Frame(plan, 0.5);
                Assert.DoesNotContain(TestGame.Pixels(plan, "Out"), c => c.A > 0);
            });
        }

        [Fact]
        public void DebugSpritesAreRedAtTheParticlesProjectedPositions()
        {
            game.OnGame(g =>
            {
                // EmitPos moves the birth point to (0,1,1). Removing the buffer's size gives 'Out'
                // the back-buffer size, so its pixels line up with what Project returns.
                RPlanLib.RenderPlan plan = g.LoadPlan(StillPlan("<RPBasicParticleRenderStep object='Still' />")
                    .Replace("EmitSpeed='0'", "EmitSpeed='0' EmitPos='0,1,1'").Replace("width='64' height='64'", ""));
                TestGame.Frame(plan, 0.5);
                TestGame.Frame(plan, 0.5);
                Vector2 at = plan.Project(new Vector3(0, 1, 1));
                // The row stride of 'Out', which equals the back-buffer width once its size is
                // unset.
                int width = g.GraphicsDevice.PresentationParameters.BackBufferWidth;
                Color[] pixels = TestGame.Pixels(plan, "Out");
                // Each sprite is the 8 pixel White image, tinted red, with its corner at the point.
                Assert.Equal(Color.Red, pixels[((int)at.Y + 4) * width + (int)at.X + 4]);
                // A point 4 pixels up and left of the sprite's corner lies outside the sprite, so
                // it stays transparent. The +4 point checked just above lies inside the 8-pixel
                // sprite.
                Assert.Equal(Color.Transparent, pixels[((int)at.Y - 4) * width + (int)at.X - 4]);
            });
        }

        [Fact]
        public void ParticlePlanRunsEveryKindOfStep()
        {
            game.OnGame(g =>
            {
                // Fire has two emitters, five sim steps and one cleaner. Smoke copies Fire through
                // the clone steps and has no cleaner. The trail mesh over Smoke is the only thing
                // drawn.
                RPlanLib.RenderPlan plan = g.LoadPlan(@"<RenderPlan>
  <Objects>
    <RPParticleSystem name='Fire'>
      <EmitSteps>
        <RPBasicEmitStep EmitRate='30' EmitLifetime='2' EmitSpeed='1' />
        <RPCircleEmitStep EmitRate='30' EmitLifetime='2' EmitSpeed='1' CircleRadius='1' />
      </EmitSteps>
      <SimSteps>
        <RPGravSimStep Type='planar' Strength='1' /><RPBasicSimStep /><RPScaleSimStep GrowTime='0.5' />
        <RPAtlasSimStep AtlasWidth='2' AtlasHeight='2' Rate='0.1' /><RPKeyColorStep><Key time='0' color='1,0,0,1' /></RPKeyColorStep>
      </SimSteps>
      <CleanSteps><RPBasicCleanStep /></CleanSteps>
    </RPParticleSystem>
    <RPParticleSystem name='Smoke'>
      <EmitSteps><RPCloneEmitStep Source='Fire' /></EmitSteps>
      <SimSteps><RPCloneSimStep Source='Fire' /></SimSteps>
      <CleanSteps />
    </RPParticleSystem>
    <RPParticleMesh name='FireMesh' sim='Fire' /><RPTrailMesh name='Trail' sim='Smoke' />
  </Objects>
  <Materials><RPStandardMaterial name='Plain' /></Materials>
  <RenderSteps>
    <RPUpdateObjectStep object='Fire' /><RPUpdateObjectStep object='Smoke' /><RPUpdateObjectStep object='Trail' />
    <RPRenderToBuffer target='Out'><RPDrawDynamicMesh mesh='Trail' material='Plain' /></RPRenderToBuffer>
  </RenderSteps>
  <Buffers><Buffer name='Out' width='64' height='64' /></Buffers>
</RenderPlan>");
                RPParticleSystem fire = (RPParticleSystem)plan.Objects["Fire"];
                RPParticleSystem smoke = (RPParticleSystem)plan.Objects["Smoke"];
                // These counts match the XML, so every step element was recognised and loaded.
                Assert.Equal(2, fire.Emitters.Count);
                Assert.Equal(5, fire.Simulators.Count);
                Assert.Single(fire.Cleaners);
                // Thirty frames of 1/30 s add up to one second of plan time.
                for (int i = 0; i < 30; i++)
                    TestGame.Frame(plan, 1 / 30.0);
                // Two emitters at 30 per second make about 60 particles in one second, and with a
                // 2 s lifetime none has expired; the range allows fewer.
                Assert.InRange(fire.Particles.Count, 30, 60);
                // Smoke matches Fire one for one, and its particles carry the single red key
                // colour from Fire's sim steps.
                Assert.Equal(fire.Particles.Count, smoke.Particles.Count);
                Assert.All(smoke.Particles, p => Assert.Equal(new Vector4(1, 0, 0, 1), p.Color));
                // A strongly red pixel with no green shows the trail was drawn in the particles'
                // red.
                Assert.Contains(TestGame.Pixels(plan, "Out"), c => c.R > 200 && c.G == 0);
            });
        }
    }
}
