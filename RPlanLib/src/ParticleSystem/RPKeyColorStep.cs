/*
 * Colours every particle from timed keys read from Key children, blending linearly between the two
 * keys around the particle's age and holding the last key's colour once the age passes the final
 * key time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Xml;

namespace RPlanLib.ParticleSystem
{
	class RPKeyColorStep : RPBaseSimStep
	{
		List<Vector4>	ColorList;
		List<float>		TimeList;

		public override bool LoadContent( RenderPlan plan, XmlNode node )
		{
			ColorList = new List<Vector4>();
			TimeList = new List<float>();
			// Keys keep document order, and the lookup below takes the first key whose time
			// exceeds the age.
			foreach ( XmlNode child in node.ChildNodes )
			{
				if ( child.Name != "Key" )
					continue;

				// A missing time reads as 0, and a missing colour reads as all ones.
				float key_time = Util.GetAttr( child, "time", 0.0f );
				Vector4 key_color = Util.GetAttr( child, "color", Vector4.One );
				
				TimeList.Add( key_time );
				ColorList.Add( key_color );

			}
			return true;
		}
		public override void Update( RenderPlan plan, RPParticleSystem system )
		{
			if ( ColorList.Count < 1 )
				return;

			foreach ( RPParticle particle in system.Particles )
			{
				if ( ColorList.Count == 1 )
				{
					particle.Color = ColorList[ 0 ];
					continue;
				}

				int feet = 0, head = 0;
				float lerp = 0.0f;
				bool off_end = true;
				for ( int i = 0; i < TimeList.Count; ++i )
				{
					if ( particle.AliveTime < TimeList[ i ] )
					{
						if ( i == 0 )
						{
							lerp = 0.0f;
							feet = i;
						}
						else
						{
							// With keys at 1 and 3, an age of 2 gives lerp 0.5 between them. An
							// age before the first key uses the first colour unblended.
							lerp = (float)( particle.AliveTime - TimeList[ i - 1 ] ) / ( TimeList[ i ] - TimeList[ i - 1 ] );
							feet = i - 1;
						}
						head = i;
						off_end = false;
						break;
					}
				}

				// At or past every key time, both ends are the last key, and lerp stays 0.
				if ( off_end )
				{
					feet = ColorList.Count - 1;
					head = ColorList.Count - 1;
				}
				particle.Color = ColorList[ feet ] * ( 1.0f - lerp ) + ColorList[ head ] * lerp;
			}
		}
	}
}
