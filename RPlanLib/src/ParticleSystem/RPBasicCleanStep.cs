/*
 * Queues for removal each particle whose age plus this frame's elapsed time passes its lifetime,
 * ahead of the system adding that time to every surviving particle.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace RPlanLib.ParticleSystem
{
	class RPBasicCleanStep : RPBaseCleanStep
	{
        public override void Update(RenderPlan plan, RPParticleSystem system)
        {
            foreach (RPParticle part in system.Particles)
            {
                // For example, AliveTime 0.99, LifeTime 1.0 and a 0.02 s frame give 1.01, so the
                // particle goes now instead of living one frame past its lifetime.
                if (part.AliveTime + (float)plan.Time.ElapsedGameTime.TotalSeconds > part.LifeTime)
                {
                    system.OldParticles.Add(part);
                }
            }
        }
	}

}
