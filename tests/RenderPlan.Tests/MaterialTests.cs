/*
 * Tests the plan's materials: a standard material texturing particle quads, a shader material
 * passing typed parameters into an Effect, shader parameters computed from the back-buffer size,
 * and a model mesh drawn with a material. Assets that cannot be built on these machines are made
 * in code on the game thread and stored in MadeContent. MadeContent returns a made asset by name
 * and otherwise falls back to the normal ContentManager. Each test runs its body inside OnGame, so
 * every graphics call is made on the game thread.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using RPlanLib;
using RPlanLib.Materials;
using Xunit;

namespace RenderPlan.Tests
{
    /// <summary>
    /// Content that these machines cannot build (models, effects), made in code and served under
    /// asset names beside the real content.
    /// </summary>
    public class MadeContent : ContentManager
    {
        /// <summary>
        /// Keyed by asset name; an entry here hides any real asset with the same name.
        /// </summary>
        public readonly Dictionary<string, object> Made = new Dictionary<string, object>();

        public MadeContent(IServiceProvider services) : base(services, "Content") { }

        /// <summary>
        /// The cast throws InvalidCastException if a made entry is asked for as a different type.
        /// </summary>
        public override T Load<T>(string assetName) =>
            Made.TryGetValue(assetName, out object made) ? (T)made : base.Load<T>(assetName);
    }

    [Collection("Game")]
    public class MaterialTests
    {
        readonly TestGame game;

        public MaterialTests(GameFixture fixture)
        {
            game = fixture.Game;
        }

        [Fact]
        public void StandardMaterialDrawsWithItsImage()
        {
            game.OnGame(g =>
            {
                MadeContent content = new MadeContent(g.Services);
                // A 1x1 red texture. Red has no green component, so green anywhere in the output
                // would mean something other than this image was drawn.
                Texture2D red = new Texture2D(g.GraphicsDevice, 1, 1);
                red.SetData(new[] { Color.Red });
                content.Made["Red"] = red;
                // The shared still-particle plan, with the material given image 'Red'; the made
                // content is passed in so that name resolves.
                RPlanLib.RenderPlan plan = g.LoadPlan(ParticleRenderTests.StillPlan("<RPDrawDynamicMesh mesh='StillMesh' material='Plain' />")
                    .Replace("name='Plain'", "name='Plain' image='Red'"), content);
                // Two 0.5 s frames give the rate-10 emitter time to produce particles before the
                // pixels are read.
                TestGame.Frame(plan, 0.5);
                TestGame.Frame(plan, 0.5);
                Color[] pixels = TestGame.Pixels(plan, "Out");
                // At least one red pixel shows the image was sampled. Every pixel having G = 0,
                // cleared ones included, shows nothing else was drawn.
                Assert.Contains(Color.Red, pixels);
                Assert.All(pixels, c => Assert.Equal(0, c.G));
            });
        }

        [Fact]
        public void ShaderMaterialSetsItsParametersAndTheWorldMatrix()
        {
            game.OnGame(g =>
            {
                MadeContent content = new MadeContent(g.Services);
                // Builds an Effect from the OpenGL BasicEffect bytecode embedded in the MonoGame
                // assembly, and registers it as asset 'Basic'.
                using (Stream code = typeof(Game).Assembly.GetManifestResourceStream("Microsoft.Xna.Framework.Platform.Graphics.Effect.Resources.BasicEffect.ogl.mgfxo"))
                using (MemoryStream bytes = new MemoryStream())
                {
                    code.CopyTo(bytes);
                    content.Made["Basic"] = new Effect(g.GraphicsDevice, bytes.ToArray());
                }
                // One parameter each of the types Float, Vector3, Vector4 and Texture. The texture
                // names the real asset 'White', which MadeContent passes through to the base
                // loader.
                RPlanLib.RenderPlan plan = g.LoadPlan(@"<RenderPlan><Objects /><Materials>
  <RPShaderMaterial name='Lit' shader='Basic'>
    <ShaderParam name='SpecularPower' type='Float' value='8' />
    <ShaderParam name='EmissiveColor' type='Vector3' value='0.5,0.25,0' />
    <ShaderParam name='DiffuseColor' type='Vector4' value='1,0,0,1' />
    <ShaderParam name='Texture' type='Texture' value='White' />
  </RPShaderMaterial></Materials><RenderSteps /></RenderPlan>", content);
                RPBaseMaterial material = plan.Materials["Lit"];
                EffectParameterCollection parameters = material.Shader.Parameters;
                // World is first set to a translation, so the final check can show that Apply
                // wrote the matrix: the translation no longer appears.
                parameters["World"].SetValue(Matrix.CreateTranslation(1, 2, 3));
                material.Apply(plan);
                // Each value was parsed from its attribute text; for example '0.5,0.25,0' must
                // arrive as a Vector3.
                Assert.Equal(8f, parameters["SpecularPower"].GetValueSingle());
                Assert.Equal(new Vector3(0.5f, 0.25f, 0), parameters["EmissiveColor"].GetValueVector3());
                Assert.Equal(new Vector4(1, 0, 0, 1), parameters["DiffuseColor"].GetValueVector4());
                // Assert.Same holds because ContentManager caches loaded assets, so loading
                // 'White' again returns the object the material already set.
                Assert.Same(content.Load<Texture2D>("White"), parameters["Texture"].GetValueTexture2D());
                // BasicEffect keeps World as 4x3, so it reads back as three rows of four.
                Assert.Equal(new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0 }, parameters["World"].GetValueSingleArray());
            });
        }

        [Fact]
        public void ComputedShaderParamsFollowTheBackBufferSize()
        {
            game.OnGame(g =>
            {
                // Sparks is loaded only to have a plan to pass to ShaderParam.LoadContent.
                RPlanLib.RenderPlan plan = g.LoadPlan(Plans.Sparks);
                PresentationParameters pp = g.GraphicsDevice.PresentationParameters;
                // One pixel as a fraction of the back buffer, the unit the computed offsets are
                // checked in; an 800-pixel-wide buffer gives X = 0.00125.
                Vector2 pixel = new Vector2(1f / pp.BackBufferWidth, 1f / pp.BackBufferHeight);
                // Loads a ShaderParam named 'P' from one XML element with the given type and extra
                // attributes, and asserts the load succeeds.
                RPShaderMaterial.ShaderParam Param(string type, string extra)
                {
                    RPShaderMaterial.ShaderParam param = new RPShaderMaterial.ShaderParam();
                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    doc.LoadXml("<ShaderParam name='P' type='" + type + "' " + extra + " />");
                    Assert.True(param.LoadContent(plan, doc.DocumentElement));
                    return param;
                }

                // A count of 3 is expected to give the weights 0.25, 0.5 and 0.25, which sum to 1.
                RPShaderMaterial.ShaderParam weights = Param("ComputedBlurWeights", "count='3'");
                Assert.Equal("FloatArray", weights.TypeValue);
                Assert.Equal(new[] { 0.25f, 0.5f, 0.25f }, weights.FloatArrayValue);

                // With sampleOffset '2,0' and 3 samples, the offsets are -2, 0 and +2 pixels along
                // X around a zero centre.
                RPShaderMaterial.ShaderParam offsets = Param("ComputedBlurOffsets", "count='3' sampleOffset='2,0'");
                Assert.Equal("Vector2Array", offsets.TypeValue);
                Assert.Equal(new[] { new Vector2(-2 * pixel.X, 0), Vector2.Zero, new Vector2(2 * pixel.X, 0) }, offsets.Vec2ArrayValue);

                // With 4 samples, the Z values are expected to be 0, 0.25, 0.5 and 0.75 in some
                // order.
                RPShaderMaterial.ShaderParam radial = Param("ComputedRadialBlur", "count='4' sampleOffset='2'");
                Assert.Equal("Vector3Array", radial.TypeValue);
                Assert.Equal(new[] { 0f, 0.25f, 0.5f, 0.75f }, radial.Vec3ArrayValue.Select(v => v.Z).OrderBy(z => z));
                for (int i = 0; i < 4; i++)
                {
                    // Sample i points at angle i quarter turns, 2 pixels times its strength 1 - Z away.
                    Vector3 v = radial.Vec3ArrayValue[i];
                    Vector2 inPixels = new Vector2(v.X / pixel.X, v.Y / pixel.Y);
                    Vector2 direction = new Vector2(MathF.Cos(i * MathHelper.PiOver2), MathF.Sin(i * MathHelper.PiOver2));
                    // Compared to 4 decimal places, which absorbs rounding in the pixel fractions
                    // and in the sine and cosine of right angles.
                    Assert.Equal(0f, Vector2.Distance(direction * 2 * (1 - v.Z), inPixels), 4);
                }

                // PixelSize reports its type as Vector2 but is held in the four-component Value,
                // with zeros in Z and W.
                RPShaderMaterial.ShaderParam size = Param("PixelSize", "");
                Assert.Equal("Vector2", size.TypeValue);
                Assert.Equal(new Vector4(pixel, 0, 0), size.Value);
            });
        }

        [Fact]
        public void MeshObjectIsDrawnWithAMaterial()
        {
            game.OnGame(g =>
            {
                GraphicsDevice device = g.GraphicsDevice;
                // The four corners of a 2x2 white square in the X = 0 plane, spanning Y and Z from
                // -1 to 1.
                VertexBuffer vertices = new VertexBuffer(device, VertexPositionColorTexture.VertexDeclaration, 4, BufferUsage.None);
                vertices.SetData(new[]
                {
                    new VertexPositionColorTexture(new Vector3(0, -1, -1), Color.White, Vector2.Zero),
                    new VertexPositionColorTexture(new Vector3(0, 1, -1), Color.White, Vector2.UnitX),
                    new VertexPositionColorTexture(new Vector3(0, 1, 1), Color.White, Vector2.One),
                    new VertexPositionColorTexture(new Vector3(0, -1, 1), Color.White, Vector2.UnitY),
                });
                IndexBuffer indices = new IndexBuffer(device, IndexElementSize.SixteenBits, 12, BufferUsage.None);
                // Both windings, so the square shows from either side.
                indices.SetData(new short[] { 0, 1, 2, 0, 2, 3, 0, 2, 1, 0, 3, 2 });
                // A PrimitiveCount of 4 draws all twelve indices as four triangles.
                ModelMeshPart part = new ModelMeshPart { VertexBuffer = vertices, IndexBuffer = indices, NumVertices = 4, PrimitiveCount = 4 };
                ModelMesh mesh = new ModelMesh(device, new List<ModelMeshPart> { part });
                ModelBone bone = new ModelBone();
                bone.AddMesh(mesh);
                MadeContent content = new MadeContent(g.Services);
                // A model with one bone holding the one mesh, served as asset 'Square'.
                content.Made["Square"] = new Model(device, new List<ModelBone> { bone }, new List<ModelMesh> { mesh });

                RPlanLib.RenderPlan plan = g.LoadPlan(@"<RenderPlan>
  <Objects><RPMeshObject name='Square' model='Square' /></Objects>
  <Materials><RPStandardMaterial name='Plain' /></Materials>
  <RenderSteps><RPRenderToBuffer target='Out'><RPDrawMesh mesh='Square' material='Plain' /></RPRenderToBuffer></RenderSteps>
  <Buffers><Buffer name='Out' width='64' height='64' /></Buffers>
</RenderPlan>", content);
                TestGame.Frame(plan, 0.1);
                Color[] pixels = TestGame.Pixels(plan, "Out");
                // The centre pixel at row 32, column 32 is expected to fall on the square, and
                // corner pixel 0 to stay cleared.
                Assert.Equal(Color.White, pixels[32 * 64 + 32]);
                Assert.Equal(Color.Transparent, pixels[0]);
            });
        }
    }
}
