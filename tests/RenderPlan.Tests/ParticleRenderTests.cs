using Microsoft.Xna.Framework;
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
                RPlanLib.RenderPlan plan = g.LoadPlan(StillPlan("<RPBasicParticleRenderStep object='StillMesh' />"));
                TestGame.Frame(plan, 0.5);
                TestGame.Frame(plan, 0.5);
                Assert.Contains(TestGame.Pixels(plan, "Out"), c => c.A > 0);

                // Turned away from the origin, the camera sees no particle.
                plan.View = Matrix.CreateLookAt(new Vector3(10, 0, 0), new Vector3(20, 0, 0), Vector3.UnitZ);
                TestGame.Frame(plan, 0.5);
                Assert.DoesNotContain(TestGame.Pixels(plan, "Out"), c => c.A > 0);
            });
        }
    }
}
