/*
 * Tests the particle steps with no GraphicsDevice. Each test uses a bare RenderPlan with an empty
 * Objects dictionary and sets its Time directly through Clock. System loads an RPParticleSystem
 * named 'S' from emit, sim and clean step XML. Add registers a particle with the system and
 * appends it to the list with a given position, age and lifetime. Tests then run either the whole
 * system's Update or one simulator's Update, and check the numbers that come out. xUnit makes a
 * new instance for each test, so the plan and its objects are not shared between tests.
 */
using System.Globalization;
using System.Xml;
using Microsoft.Xna.Framework;
using RPlanLib;
using RPlanLib.ParticleSystem;
using Xunit;

namespace RenderPlan.Tests
{
    /// <summary>The particle steps' rules, run on a plan clock that the test sets.</summary>
    public class ParticleTests
    {
        /// <summary>
        /// Only Objects is set, because the clone steps and meshes look up other systems in it by
        /// name.
        /// </summary>
        readonly RPlanLib.RenderPlan plan = new RPlanLib.RenderPlan { Objects = new Dictionary<string, RPBaseObject>() };

        static XmlNode Node(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        /// <summary>
        /// Emitters work from the total time, as Clock(0.6, 0) still emits; sim steps advance by
        /// the elapsed time, as an age of 0.5 becomes 0.6 under Clock(1, 0.1).
        /// </summary>
        void Clock(double total, double elapsed) =>
            plan.Time = new GameTime(TimeSpan.FromSeconds(total), TimeSpan.FromSeconds(elapsed));

        RPParticleSystem System(string emit, string sim = "", string clean = "")
        {
            RPParticleSystem system = new RPParticleSystem();
            Assert.True(system.LoadContent(plan, Node("<RPParticleSystem name='S'><EmitSteps>" + emit + "</EmitSteps><SimSteps>"
                + sim + "</SimSteps><CleanSteps>" + clean + "</CleanSteps></RPParticleSystem>")));
            return system;
        }

        /// <summary>
        /// The returned particle is the object stored in the list, so tests can change its fields
        /// afterwards; anything AddParticle assigns, such as its ID, is in that stored object.
        /// </summary>
        static RPParticle Add(RPParticleSystem system, Vector3 position, double age, float life = 10)
        {
            RPParticle p = new RPParticle { Position = position, AliveTime = age, LifeTime = life };
            system.AddParticle(ref p);
            system.Particles.Add(p);
            return p;
        }

        [Fact]
        public void EmitterCatchesUpWholeTicksVariesTheDirectionAndAdmissionStopsAtTheEstimate()
        {
            RPParticleSystem system = System("<RPBasicEmitStep EmitRate='4' EmitLifetime='1' EmitDirVar='0.5' />");
            // Rate 4 means one particle every 0.25 s. With total 0.6 and elapsed 0, particles are
            // born at 0.25 and 0.5, so they are 0.35 and 0.1 s old. LastEmit becomes 0.5, and the
            // part tick up to 0.6 waits for a later update.
            Clock(0.6, 0);
            system.Update(plan);
            Assert.Equal(new[] { 0.1, 0.35 }, system.Particles.Select(p => Math.Round(p.AliveTime, 6)).OrderBy(t => t));
            // EmitDirVar tilts each direction but keeps speed 1: every velocity has length 1, and
            // none is exactly +Z.
            Assert.All(system.Particles, p => Assert.Equal(1f, p.Velocity.Length(), 5));
            Assert.DoesNotContain(Vector3.UnitZ, system.Particles.Select(p => p.Velocity));
            Assert.Equal(0.5, ((RPBasicEmitStep)system.Emitters[0]).LastEmit, 6);

            // Rate 4 for a lifetime of 1 s estimates 4; the next 1.4 s emits 6 more, and 2 get in.
            Clock(2.0, 0);
            system.Update(plan);
            // All 6 new emissions took an ID, 2 + 6 = 8, even though only 2 of them were kept.
            Assert.Equal(8, system.NextID);
            Assert.Equal(4, system.Particles.Count);
        }

        [Fact]
        public void NumbersReadWithADecimalPointUnderACommaCulture()
        {
            // A copy of the invariant culture with ',' as the decimal separator and '.' for
            // grouping, so a culture-dependent parse would not read '2.5' as 2.5.
            CultureInfo saved = CultureInfo.CurrentCulture, comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            comma.NumberFormat.NumberGroupSeparator = ".";
            CultureInfo.CurrentCulture = comma;
            try
            {
                RPParticleSystem system = System("<RPBasicEmitStep EmitRate='2.5' EmitPos='0.5,0,0' />");
                // An estimate of 3 only follows from the rate being read as 2.5.
                Assert.Equal(3, system.LastEstimatedParticleCount);
                Clock(1, 0);
                system.Update(plan);
                Assert.All(system.Particles, p => Assert.Equal(new Vector3(0.5f, 0, 0), p.Position));
            }
            finally
            {
                // Restored in finally, so a failed assertion does not leave the comma culture on
                // this thread for later tests.
                CultureInfo.CurrentCulture = saved;
            }
        }

        [Theory]
        [InlineData("Type='planar' Direction='0,0,-1'", 0, 0, -1)]
        [InlineData("Origin='0,0,0'", -0.6f, 0, -0.8f)]
        [InlineData("Origin='0,0,0' Direction='0,0,1' RadialOnly='true'", -1, 0, 0)]
        public void GravityPullsAlongADirectionTowardAPointOrTowardAnAxis(string attributes, float x, float y, float z)
        {
            // With Strength 2 and elapsed 0.5, each expected velocity has length 1. p sits at
            // (3,0,4), 5 from the origin, so the pull toward the point is (-0.6,0,-0.8). Toward
            // the Z axis only the (3,0,0) part counts, which gives (-1,0,0).
            RPParticleSystem system = System("", "<RPGravSimStep Strength='2' " + attributes + " />");
            RPParticle p = Add(system, new Vector3(3, 0, 4), 1);
            // A particle exactly at the origin has no direction to the point; the test only asks
            // that it produce no NaN.
            RPParticle atOrigin = Add(system, Vector3.Zero, 1);
            Clock(1, 0.5);
            system.Simulators[0].Update(plan, system);
            Assert.Equal(new Vector3(x, y, z), p.Velocity);
            Assert.False(float.IsNaN(atOrigin.Velocity.Length()));
        }

        [Fact]
        public void ScaleGrowsThenFadesAndRisesWithRate()
        {
            // The expected scales are 1 + 0.5 * age (1.25, 2 and 2.875 at ages 0.5, 2 and 3.75),
            // each times a second factor. For the young particle that factor is age / GrowTime =
            // 0.5; for the old one it is remaining life / FadeTime = 0.25. The middle particle has
            // both factors at 1.
            RPParticleSystem system = System("", "<RPScaleSimStep GrowTime='1' FadeTime='1' Rate='0.5' />");
            RPParticle young = Add(system, Vector3.Zero, 0.5, 4);
            RPParticle middle = Add(system, Vector3.Zero, 2, 4);
            RPParticle old = Add(system, Vector3.Zero, 3.75, 4);
            Clock(4, 0.1);
            system.Simulators[0].Update(plan, system);
            Assert.Equal(1.25f * 0.5f, young.Scale, 5);
            Assert.Equal(2f, middle.Scale, 5);
            Assert.Equal(2.875f * 0.25f, old.Scale, 5);
        }

        [Fact]
        public void AtlasIndexStartsAtTheIdAdvancesWithAgeAndWraps()
        {
            RPParticleSystem system = System("", "<RPAtlasSimStep AtlasWidth='2' AtlasHeight='2' Rate='0.1' />");
            RPParticle first = Add(system, Vector3.Zero, 0.26);
            RPParticle second = Add(system, Vector3.Zero, 0.26);
            Clock(1, 0.1);
            system.Simulators[0].Update(plan, system);
            Assert.Equal(3, first.AtlasIndex);
            // In a 2x2 atlas of 4 cells, the second particle, one ID later, is one cell further on
            // and wraps from 4 to 0.
            Assert.Equal((1 + 3) % 4, second.AtlasIndex);
            Assert.Equal(2, second.AtlasWidth);
        }

        [Fact]
        public void KeyColourBlendsBetweenKeysAndHoldsTheLast()
        {
            // At age 0.25, between a black key at 0 and a white key at 1, the colour is a quarter
            // of the way (0.25 in RGB), with alpha 1 from both keys. At age 3, past the last key,
            // the colour stays white.
            RPParticleSystem system = System("", "<RPKeyColorStep><Key time='0' color='0,0,0,1' /><Key time='1' color='1,1,1,1' /></RPKeyColorStep>");
            RPParticle between = Add(system, Vector3.Zero, 0.25);
            RPParticle past = Add(system, Vector3.Zero, 3);
            system.Simulators[0].Update(plan, system);
            Assert.Equal(new Vector4(0.25f, 0.25f, 0.25f, 1), between.Color);
            Assert.Equal(Vector4.One, past.Color);
        }

        [Fact]
        public void CleanerRemovesParticlesThatOutliveTheirLifetimeWithinTheFrame()
        {
            // The 0.1 s step takes dying from 0.95 to 1.05, past its lifetime of 1, so it is
            // removed in the same update; living goes from 0.5 to 0.6.
            RPParticleSystem system = System("", "<RPBasicSimStep />", "<RPBasicCleanStep />");
            RPParticle dying = Add(system, Vector3.Zero, 0.95, 1);
            RPParticle living = Add(system, Vector3.Zero, 0.5, 1);
            Clock(1, 0.1);
            system.Update(plan);
            Assert.Equal(new[] { living }, system.Particles);
            Assert.Equal(0.6, living.AliveTime, 6);
        }

        [Fact]
        public void CloneStepsMirrorTheSourceSystem()
        {
            // The source has no steps; its three particles are added by hand at x = 0, 1 and 2,
            // each with scale 2.
            RPParticleSystem source = System("");
            for (int i = 0; i < 3; i++)
                Add(source, new Vector3(i, 0, 0), 1).Scale = 2;
            plan.Objects["Src"] = source;
            RPParticleSystem clone = System("<RPCloneEmitStep Source='Src' MaxParticles='5' />",
                "<RPCloneSimStep Source='Src' OffsetBase='0' ScaleBase='3' />");
            // MaxParticles sets the estimate to 5, though the source has only 3 particles.
            Assert.Equal(5, clone.LastEstimatedParticleCount);
            Clock(1, 0);
            clone.Update(plan);
            Assert.Equal(source.Particles.Select(p => p.Position).OrderBy(p => p.X), clone.Particles.Select(p => p.Position).OrderBy(p => p.X));
            // ScaleBase 3 times the source's scale 2 gives 6, and OffsetBase 0 leaves the
            // positions equal to the source's.
            Assert.All(clone.Particles, p => Assert.Equal(6f, p.Scale));
        }

        [Fact]
        public void CircleEmitterPlacesParticlesOnACircleAcrossTheEmitDirection()
        {
            RPParticleSystem system = System("<RPCircleEmitStep EmitRate='4' EmitDir='0,0,1' CircleRadius='2' />");
            Clock(1, 0.1);
            system.Update(plan);
            Assert.NotEmpty(system.Particles);
            foreach (RPParticle p in system.Particles)
            {
                // The circle has radius 2 in the plane across EmitDir +Z, so Z is 0, the distance
                // from the origin is 2, and the velocity is exactly +Z.
                Assert.Equal(2f, p.Position.Length(), 4);
                Assert.Equal(0f, p.Position.Z, 4);
                Assert.Equal(Vector3.UnitZ, p.Velocity);
            }
        }

        [Fact]
        public void ParticleMeshBuildsCameraFacingQuadsWithTheParticlesAtlasCell()
        {
            // Rate 2 with lifetime 1 gives an estimate of 2, which sizes the mesh's vertex buffer
            // at two quads of four vertices each.
            RPParticleSystem system = System("<RPBasicEmitStep EmitRate='2' EmitLifetime='1' />");
            plan.Objects["S"] = system;
            RPParticle p = Add(system, Vector3.Zero, 0);
            p.Color = new Vector4(0, 1, 0, 1);
            p.AtlasIndex = 3;
            // The expected texture coordinates put cell 3 of the 2x2 atlas at u and v from 0.5 to
            // 1.
            p.AtlasWidth = p.AtlasHeight = 2;
            RPParticleMesh mesh = new RPParticleMesh();
            Assert.True(mesh.LoadContent(plan, Node("<RPParticleMesh name='M' sim='S' />")));
            // The camera sits on -X looking at the origin with Z up, so each camera-facing quad
            // lies in the X = 0 plane.
            plan.View = Matrix.CreateLookAt(new Vector3(-10, 0, 0), Vector3.Zero, Vector3.UnitZ);
            mesh.Update(plan);

            Assert.Equal(2 * 4, mesh.VertBuffer.Length);
            Assert.Equal(2, mesh.PrimitiveCount);
            Assert.All(mesh.VertBuffer.Take(4), v =>
            {
                Assert.Equal(0f, v.Position.X, 5);
                // Corners at distance √2 from a particle at the origin put each corner at ±1 in Y
                // and Z.
                Assert.Equal(MathF.Sqrt(2), v.Position.Length(), 5);
                // The colour (0,1,0,1) must arrive as Color.Lime, full green.
                Assert.Equal(Color.Lime, v.Color);
            });
            Assert.Equal(new[] { new Vector2(1, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 1), new Vector2(1, 1) },
                mesh.VertBuffer.Take(4).Select(v => v.TextureCoordinate));

            // Particles past the buffer's two quads are not counted.
            Add(system, Vector3.Zero, 0);
            Add(system, Vector3.Zero, 0);
            mesh.Update(plan);
            // Four particles but room for only two quads, so PrimitiveCount stays at 4 triangles,
            // two per quad.
            Assert.Equal(4, mesh.PrimitiveCount);
        }

        [Fact]
        public void TrailMeshBuildsAStripAcrossTheParticlesInAgeOrder()
        {
            // The estimate of 3 sizes the strip; the three particles sit at y = 1, 0 and -1, with
            // ages 0, 1 and 2 and radius 0.5.
            RPParticleSystem system = System("<RPBasicEmitStep EmitRate='3' EmitLifetime='1' />");
            plan.Objects["S"] = system;
            for (int i = 0; i < 3; i++)
                Add(system, new Vector3(0, 1 - i, 0), i).Radius = 0.5f;
            RPTrailMesh trail = new RPTrailMesh();
            Assert.True(trail.LoadContent(plan, Node("<RPTrailMesh name='T' sim='S' />")));
            plan.View = Matrix.CreateLookAt(new Vector3(-10, 0, 0), Vector3.Zero, Vector3.UnitZ);
            trail.Update(plan);

            // Three particles give three vertex pairs, and a strip over six vertices makes 4
            // triangles.
            Assert.Equal(4, trail.PrimitiveCount);
            for (int i = 0; i < 3; i++)
            {
                Vector3 a = trail.VertBuffer[2 * i].Position, b = trail.VertBuffer[2 * i + 1].Position;
                // Each pair is centred on its particle and split 1 apart along Z, twice the radius
                // of 0.5.
                Assert.Equal(new Vector3(0, 1 - i, 0), (a + b) / 2);
                Assert.Equal(1f, Math.Abs(a.Z - b.Z), 5);
            }
            Add(system, Vector3.Zero, 3);
            trail.Update(plan);
            // Space for a fourth pair is not expected, so the count stays at 4.
            Assert.Equal(4, trail.PrimitiveCount);
        }
    }
}
