/*
 * Draws one texture stretched over the whole back buffer, optionally through a material's shader.
 * The texture is either loaded once from the "image" attribute or, when that attribute is absent,
 * fetched every frame from the buffer manager's Texture entries by the required "buffer" name.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using System.Xml;

namespace RPlanLib
{
	class RPFullScreenQuadStep : RPBaseStep
	{
		public Texture2D Tex;
		public SpriteBatch Sprite;

		private String Buffer = "";
		private String Material = "";
		private bool UseBuffer;
		private bool UseMaterial;

		public RPFullScreenQuadStep()
		{
		}

		public override bool LoadContent(RenderPlan plan, XmlNode node)
		{
			if (!base.LoadContent(plan, node))
			{
				return false;
			}

			XmlAttribute attr = node.Attributes["image"];
			if (attr != null)
			{
				Tex = plan.Content.Load<Texture2D>(attr.Value);
			}
			else
			{
				UseBuffer = true;
				attr = node.Attributes["buffer"];
				if (attr == null)
				{
					return false;
				}
				Buffer = attr.Value;
			}

			attr = node.Attributes["material"];
			if (attr != null)
			{
				UseMaterial = true;
				Material = attr.Value;
			}

			Sprite = new SpriteBatch(plan.Device);

			return UseBuffer || Tex != null;
		}

		public override void Update(RenderPlan plan)
		{
			if (UseBuffer)
			{
				plan.BufferMgr.Texture.TryGetValue(Buffer, out Tex);
				// TryGetValue leaves Tex null when the buffer has no texture yet, and the frame is
				// then skipped.
				if (Tex == null)
				{
					return;
				}
			}

			if (UseMaterial)
			{
				RPBaseMaterial mat = plan.Materials[Material];
				mat.Apply(plan);
				Sprite.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, null, null, null, mat.Shader);
			}
			else
			{
				Sprite.Begin();
			}

			PresentationParameters pp = plan.Device.PresentationParameters;
			// The scale maps the texture onto the back buffer; for example, a 640x360 texture on a
			// 1280x720 back buffer is drawn at scale 2, 2.
			Sprite.Draw(Tex, Vector2.Zero, null, Color.White, 0.0f, Vector2.Zero, new Vector2((float)pp.BackBufferWidth / Tex.Width, (float)pp.BackBufferHeight / Tex.Height), SpriteEffects.None, 0.0f);
			Sprite.End();
		}
	}
}
