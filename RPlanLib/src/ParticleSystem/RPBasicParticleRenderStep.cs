/*
 * Draws the plan object named by the "object" attribute, looking it up again every frame, so
 * nothing is drawn while no such object exists. A particle system is drawn as one red sprite of
 * the "White" texture per particle, at the particle's projected screen position. A particle mesh
 * is drawn as indexed primitives through an unlit textured BasicEffect.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using System.Xml;

namespace RPlanLib.ParticleSystem
{
	public class RPBasicParticleRenderStep : RPBaseStep
	{
		private string TargetObj = "";
		private SpriteBatch Sprites;
		Texture2D Tex;
		BasicEffect Effect;

		public RPBasicParticleRenderStep()
		{
		}

		public override bool LoadContent(RenderPlan plan, XmlNode node)
		{
			if (!base.LoadContent(plan, node))
			{
				return false;
			}

			XmlAttribute attr = node.Attributes["object"];
			if (attr == null)
			{
				// The target name is required; without it the step fails to load.
				return false;
			}
			TargetObj = attr.Value;

			Sprites = new SpriteBatch(plan.Device);
			Tex = plan.Content.Load<Texture2D>("White");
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

			return true;
		}

		public override void Update(RenderPlan plan)
		{

			RPBaseObject obj;
			if (plan.Objects.TryGetValue(TargetObj, out obj))
			{
				RPParticleSystem partSys = obj as RPParticleSystem;
				if (partSys != null)
				{
					Sprites.Begin();
					foreach (RPParticle part in partSys.Particles)
					{
						Vector2 pos = plan.Project(part.Position);
						Sprites.Draw(Tex, pos, Color.Red);
					}
					Sprites.End();
				}
				RPParticleMesh mesh = obj as RPParticleMesh;
				if (mesh != null && mesh.PrimitiveCount > 0)
				{
					// View and projection are refreshed every frame, since the values set in
					// LoadContent are only those from load time.
					Effect.View = plan.View;
					Effect.Projection = plan.Projection;
					foreach (EffectPass pass in Effect.CurrentTechnique.Passes)
					{
						pass.Apply();
						plan.Device.DrawUserIndexedPrimitives(mesh.Type, mesh.VertBuffer, 0, mesh.PrimitiveCount * 2, mesh.IndexBuffer, 0, mesh.PrimitiveCount);
					}
				}
			}
		}
	}
}
