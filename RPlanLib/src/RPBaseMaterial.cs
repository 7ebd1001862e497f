/*
 * Keeps a material's name and its effect; the base LoadContent reads only the name, subclasses
 * call it first and then set Shader, and the default Apply does nothing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Xml;

namespace RPlanLib
{
	/// <summary>
	/// Base material; loading fails without a "name" attribute.
	/// </summary>
	public class RPBaseMaterial
	{
		public string Name = "";

		public Effect Shader;
		public virtual bool LoadContent( RenderPlan plan, XmlNode node ) 
		{
			XmlAttribute name = node.Attributes[ "name" ];
			if ( name == null )
				return false;
			Name = name.Value;
			return true;
		}
		public virtual void Apply( RenderPlan plan ) { }
	}
}
