using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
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
                Vector3 expected = new Viewport(0, 0, pp.BackBufferWidth, pp.BackBufferHeight)
                    .Project(point, plan.Projection, plan.View, Matrix.Identity);
                Vector2 pixel = plan.Project(point);
                Assert.Equal(expected.X, pixel.X, 1);
                Assert.Equal(expected.Y, pixel.Y, 1);
            });
        }
    }
}
