/*
 * Forwards the per-frame Update to the plan object named by the required "object" attribute, and
 * does nothing while no object has that name.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using System.Xml;

namespace RPlanLib
{
	internal class RPUpdateObjectStep : RPBaseStep
	{
		public string ObjectName = "";

		public override bool LoadContent(RenderPlan plan, XmlNode node)
		{
			if (!base.LoadContent(plan, node))
			{
				return false;
			}

			XmlAttribute attr = node.Attributes["object"];
			if (attr != null)
			{
				ObjectName = attr.Value;
			}
			else
			{
				return false;
			}
			return true;
		}

		public override void Update(RenderPlan plan)
		{
			RPBaseObject obj;
			if (plan.Objects.TryGetValue(ObjectName, out obj))
			{
				obj.Update(plan);
			}
		}
	}
}
