/*
 * Sets each particle's scale from a grow-in ramp, a fade-out ramp and a linear growth with age.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Xml;

namespace RPlanLib.ParticleSystem
{
	class RPScaleSimStep : RPBaseSimStep
	{
		public float	GrowTime = 0.0f;
		public float	FadeTime = 0.0f;
		public float	Rate = 0.0f;

		public override bool LoadContent( RenderPlan plan, XmlNode node )
		{
			if ( base.LoadContent(plan, node) == false )
				return false;

			GrowTime = Util.GetAttr( node, "GrowTime", GrowTime );
			FadeTime = Util.GetAttr( node, "FadeTime", FadeTime );
			Rate = Util.GetAttr( node, "Rate", Rate );

			return true;
		}
		public override void Update( RenderPlan plan, RPParticleSystem system )
		{
			foreach ( RPParticle particle in system.Particles )
			{
				// Each ramp divides age (or remaining life) by its time, and a time of 0 turns
				// that ramp off. For example, GrowTime 2 at age 1 gives 0.5.
				float grow_blend = ( GrowTime > 0.0f ) ? Util.Lerp( 0.0f, 1.0f, (float)particle.AliveTime / GrowTime ) : 1.0f;
				float fade_blend = ( FadeTime > 0.0f ) ? Util.Lerp( 0.0f, 1.0f, (float)( particle.LifeTime - particle.AliveTime ) / FadeTime ) : 1.0f;
				
				// The smaller ramp wins and is capped at 1, so full size is reached only between
				// the two ramps.
				float blend = Math.Min( Math.Min( grow_blend, fade_blend ), 1.0f );

				// Rate 0.5 at age 2 doubles the size: 1 + 0.5 × 2 = 2.
				float speedScale = 1.0f + Rate * (float)particle.AliveTime;

				particle.Scale = speedScale * blend;
			}
		}
	}
}
