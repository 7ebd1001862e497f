/*
 * Wraps an unlit BasicEffect as a material, textured by the asset named in the "image" attribute
 * (default "White") and tinted by vertex colour. LoadContent exposes the effect through Shader so
 * draw steps can use it, and Apply sets the plan's current view and projection before applying the
 * first pass.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using System.Xml;

namespace RPlanLib.Materials
{
	public class RPStandardMaterial : RPBaseMaterial
	{
		private Texture2D Tex;
		private BasicEffect Effect;

		public override bool LoadContent(RenderPlan plan, XmlNode node)
		{
			if (!base.LoadContent(plan, node))
			{
				return false;
			}

			Tex = plan.Content.Load<Texture2D>(Util.GetAttr(node, "image", "White"));
			Effect = new BasicEffect(plan.Device);
			Effect.LightingEnabled = false;
			Effect.TextureEnabled = true;
			Effect.VertexColorEnabled = true;
			Effect.Alpha = 1.0f;
			Effect.DiffuseColor = Vector3.One;
			Effect.SpecularColor = Vector3.Zero;
			Effect.AmbientLightColor = Vector3.Zero;
			Effect.Texture = Tex;
			Effect.World = Matrix.Identity;
			Effect.View = plan.View;
			Effect.Projection = plan.Projection;

			Shader = Effect;

			return true;
		}

		public override void Apply(RenderPlan plan)
		{
			// These are set again on each Apply because LoadContent only captured the matrices at
			// load time.
			Effect.View = plan.View;
			Effect.Projection = plan.Projection;
			Effect.CurrentTechnique.Passes[0].Apply();
		}
	}
}
