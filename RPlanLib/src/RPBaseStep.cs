/*
 * Default plan step whose load always succeeds and whose per-frame update does nothing, for steps
 * to override.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Xml;

namespace RPlanLib
{
	public class RPBaseStep
	{
		public virtual bool LoadContent( RenderPlan plan, XmlNode node ) { return true; }
		public virtual void Update( RenderPlan plan ) { }
	}
}
