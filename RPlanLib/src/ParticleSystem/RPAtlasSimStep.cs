/*
 * Gives each particle an atlas cell that advances as the particle ages, and copies the atlas grid
 * size onto the particle.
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
	class RPAtlasSimStep : RPBaseSimStep
	{
		public int	AtlasWidth = 1;
		public int	AtlasHeight = 1;
		public float	Rate = 0.0f;

		public override bool LoadContent( RenderPlan plan, XmlNode node )
		{
			if ( base.LoadContent(plan, node) == false )
				return false;

			AtlasWidth = Util.GetAttr( node, "AtlasWidth", AtlasWidth );
			AtlasHeight = Util.GetAttr( node, "AtlasHeight", AtlasHeight );
			Rate = Util.GetAttr( node, "Rate", Rate );

			return true;
		}
		public override void Update( RenderPlan plan, RPParticleSystem system )
		{
			foreach ( RPParticle particle in system.Particles )
			{
				// The cell is offset by the particle's ID, then moves one cell per Rate of age,
				// rounded. For example, ID 2, AliveTime 1.3 and Rate 0.5 give 2 + 3 = 5, while a
				// Rate of 0 leaves just the ID.
				particle.AtlasIndex = particle.ID + ( Rate > 0.0f ? (int)( particle.AliveTime / Rate + 0.5f ) : 0 );
				// Wraps the index into the grid, so a 2x2 atlas turns 5 into 1.
				particle.AtlasIndex = particle.AtlasIndex % ( AtlasWidth * AtlasHeight );
				particle.AtlasWidth = AtlasWidth;
				particle.AtlasHeight = AtlasHeight;
			}
		}
	}
}
