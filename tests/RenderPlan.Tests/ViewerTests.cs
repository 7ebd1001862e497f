using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RPlanLib.ParticleSystem;
using Xunit;

namespace RenderPlan.Tests
{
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
            game.Frames(30);
            game.OnGame(g =>
            {
                RPParticleSystem sparks = (RPParticleSystem)g.Plan.Objects["Sparks"];
                Assert.NotEmpty(sparks.Particles);
                PresentationParameters pp = g.GraphicsDevice.PresentationParameters;
                Color[] frame = new Color[pp.BackBufferWidth * pp.BackBufferHeight];
                g.GraphicsDevice.GetBackBufferData(frame);
                Assert.Contains(frame, c => c.R > 200 && c.G > 200 && c.B > 200);
            });
        }
    }
}
