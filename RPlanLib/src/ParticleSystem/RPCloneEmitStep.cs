/*
 * Keeps this particle system at least as large as another system named in the plan, appending
 * blank particles on each update until the counts match.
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
	public class RPCloneEmitStep : RPBaseEmitStep
	{
		public String	Source = "";
		public int		MaxParticles = 100;

		public override bool LoadContent( RenderPlan plan, XmlNode node )
		{
			if ( base.LoadContent( plan, node ) == false )
				return false;

			// Source is required: without it the error is logged and loading fails, while
			// MaxParticles falls back to 100.
			if ( node.Attributes[ "Source" ] == null )
			{
				plan.ErrorLog.Append( "CloneEmitStep::LoadContent couldn't find required attiribute \"Source\"" );
				return false;
			}

			Source		= node.Attributes[ "Source" ].Value;

			MaxParticles = Util.GetAttr( node, "MaxParticles", MaxParticles );

			return true;
		}
		public override void Update( RenderPlan plan, RPParticleSystem system )
		{
			RPBaseObject parent = null;
			// If the name is unknown or the object is not a particle system, nothing is added this
			// frame.
			if ( !plan.Objects.TryGetValue( Source, out parent ) )
				return;

			RPParticleSystem parentSys = parent as RPParticleSystem;
			if ( parentSys == null )
				return;

			// Only grows: 3 particles here and 7 in the source adds 4, and a larger system here is
			// left alone.
			for ( int i = system.Particles.Count; parentSys.Particles.Count > i; ++i )
			{
				RPParticle p = new RPParticle();
				system.AddParticle( ref p );
			}
			
		}

		public override int EstimateParticleCount()
		{
			return MaxParticles;
		}
	}
}
