/*
 * Default simulation step whose loading always succeeds and whose update does nothing; derived
 * steps override Update to rewrite particle fields.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Xml;

namespace RPlanLib.ParticleSystem
{
	public class RPBaseSimStep
	{
		public virtual bool LoadContent( RenderPlan plan, XmlNode node ) { return true; }
		public virtual void Update( RenderPlan plan, RPParticleSystem system ){}
	}
}
