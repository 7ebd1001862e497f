/*
 * Mutable state of one particle, shared by emitters, simulators, clean steps and the particle
 * mesh; AliveTime counts seconds and the basic clean step compares it with LifeTime.
 */
using Microsoft.Xna.Framework;

namespace RPlanLib.ParticleSystem
{
    public class RPParticle
    {
        public int ID;
        public double AliveTime;
        public float LifeTime = 1.0f;
        public float Mass;

        public Vector3 Position = Vector3.Zero;
        public Vector3 Velocity = Vector3.Zero;

        public float Scale = 1.0f;
        public float Radius = 1.0f;

        public Vector4 Color = Vector4.One;

        public int AtlasIndex;
        public int AtlasWidth = 1;
        public int AtlasHeight = 1;

        public float Rotation;
        public float RotationRate;

        public bool NoAging;
    }
}
