/*
 * Advances each particle's position and rotation by its velocity and rotation rate over the
 * frame's elapsed time.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace RPlanLib.ParticleSystem
{
	class RPBasicSimStep : RPBaseSimStep
	{
		public override void Update(RenderPlan plan, RPParticleSystem system)
		{
			double delta = plan.Time.ElapsedGameTime.TotalSeconds;

			foreach (RPParticle part in system.Particles)
			{
				// A particle alive for less than the frame, such as one emitted mid-frame, moves
				// only for the time it has lived.
				double timeIn = Math.Min(part.AliveTime, delta);

				part.Position += part.Velocity * (float)timeIn;
				part.Rotation += part.RotationRate * (float)timeIn;
			}
		}
	}
}
