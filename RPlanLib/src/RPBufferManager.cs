/*
 * Creates the plan's named render targets. InitBuffers first builds those listed as Buffer
 * children of the given node, each defaulting to the back buffer's size. It then adds a
 * back-buffer-sized target for each name used by a top-level RPRenderToBuffer or RPRenderMRT step,
 * so it must run after plan.Steps is loaded. Texture holds the readable entries that other steps
 * sample.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using System.Xml;
using RPlanLib.ParticleSystem;

namespace RPlanLib
{
	public class RPBufferManager
	{
		public Dictionary<String, RenderTarget2D> RenderTarget;
		public Dictionary<String, Texture2D> Texture;

		public bool InitBuffers(RenderPlan plan, XmlNode node)
		{
			// Both dictionaries are replaced on each call, so targets from an earlier call can no
			// longer be reached here.
			RenderTarget = new Dictionary<String, RenderTarget2D>();
			Texture = new Dictionary<String, Texture2D>();
			PresentationParameters pp = plan.Device.PresentationParameters;

			if (node != null)
			{
				foreach (XmlNode child in node.ChildNodes)
				{
					if (child.NodeType == XmlNodeType.Element)
					{
						if (child.Name == "Buffer")
						{
							string bufname = Util.GetAttr(child, "name", "");
							// A Buffer without a name, or with a name already taken, is logged and
							// skipped, while the rest still load.
							if (bufname == "")
							{
								plan.ErrorLog.Append("Buffer specified with invalid name");
								continue;
							}
							if (RenderTarget.ContainsKey(bufname))
							{
								plan.ErrorLog.Append("Buffer specified with duplicate name");
								continue;
							}

							int bufw = Util.GetAttr(child, "width", pp.BackBufferWidth);
							int bufh = Util.GetAttr(child, "height", pp.BackBufferHeight);
							RenderTarget2D buf = new RenderTarget2D(plan.Device, bufw, bufh, false, SurfaceFormat.Color, pp.DepthStencilFormat);
							RenderTarget[bufname] = buf;
						}
					}
				}
			}

			foreach (RPBaseStep step in plan.Steps)
			{
				RPRenderToBuffer rtbStep = step as RPRenderToBuffer;
				if (rtbStep != null)
				{
					if (!RenderTarget.ContainsKey(rtbStep.TargetBuffer))
					{
						RenderTarget2D buf = new RenderTarget2D(plan.Device, pp.BackBufferWidth, pp.BackBufferHeight, false, SurfaceFormat.Color, pp.DepthStencilFormat);
						RenderTarget[rtbStep.TargetBuffer] = buf;
					}
					continue;
				}

				RPRenderMRT mrtStep = step as RPRenderMRT;
				if (mrtStep != null)
				{
					foreach (string buf in mrtStep.TargetBuffers)
					{
						if (!RenderTarget.ContainsKey(buf))
						{
							RenderTarget2D rt = new RenderTarget2D(plan.Device, pp.BackBufferWidth, pp.BackBufferHeight, false, SurfaceFormat.Color, pp.DepthStencilFormat);
							RenderTarget[buf] = rt;
							// Only MRT targets get a Texture entry here; buffers from XML and
							// RPRenderToBuffer targets have none at this point.
							Texture[buf] = rt;
						}
					}
				}
			}

			return true;
		}
	}
}
