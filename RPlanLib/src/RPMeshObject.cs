/*
 * Loads the model asset named by the "model" attribute as a plan object; its Update is an empty
 * hook that subclasses can override.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using System.Xml;

namespace RPlanLib
{
	public class RPMeshObject : RPBaseObject
	{
		public Model Mesh;

		public override bool LoadContent(RenderPlan plan, XmlNode node)
		{
			if (!base.LoadContent(plan, node))
			{
				return false;
			}
			string meshName = node.Attributes["model"].Value;
			Mesh = plan.Content.Load<Model>(meshName);
			return Mesh != null;
		}

		public virtual void Update(RenderPlan plan)
		{
		}
	}
}
