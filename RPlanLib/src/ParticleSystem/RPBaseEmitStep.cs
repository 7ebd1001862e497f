/*
 * Default emit step: it accepts any XML node, does nothing on update and estimates zero particles,
 * for emitters to override.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Xml;

namespace RPlanLib.ParticleSystem
{
	public class RPBaseEmitStep
	{
		public virtual bool LoadContent( RenderPlan plan, XmlNode node ) { return true; }
		public virtual void Update( RenderPlan plan, RPParticleSystem system ){}
		public virtual int EstimateParticleCount() { return 0;}
	}
}
