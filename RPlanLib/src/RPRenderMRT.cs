/*
 * Renders a group of child steps into several render targets at once. LoadContent collects every
 * attribute whose name starts with "target" as a buffer name and builds a sub-step from each child
 * element. Update binds and clears those targets, runs the sub-steps in order, restores the back
 * buffer, and then stores each target in the buffer manager's Texture entries for later steps to
 * sample.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using System.Xml;
using RPlanLib.ParticleSystem;

namespace RPlanLib
{
	class RPRenderMRT : RPBaseStep
	{
		public List<String> TargetBuffers;
		public List<RPBaseStep> SubSteps;

		public override bool LoadContent(RenderPlan plan, XmlNode node)
		{
			TargetBuffers = new List<String>();
			foreach (XmlAttribute attr in node.Attributes)
			{
				if (attr.Name.StartsWith("target"))
				{
					TargetBuffers.Add(attr.Value);
				}
			}

			SubSteps = new List<RPBaseStep>();
			foreach (XmlNode child in node.ChildNodes)
			{
				// The child's name is tried as a type name as written, then within RPlanLib, then
				// within RPlanLib.ParticleSystem. Unmatched children, comments included, are
				// skipped, as are children that are not steps or that fail to load.
				Type stepType = Type.GetType(child.LocalName);
				if (stepType == null)
				{
					stepType = Type.GetType("RPlanLib." + child.LocalName);
					if (stepType == null)
					{
						stepType = Type.GetType("RPlanLib.ParticleSystem." + child.LocalName);
						if (stepType == null)
						{
							continue;
						}
					}
				}

				RPBaseStep step = Activator.CreateInstance(stepType) as RPBaseStep;
				if (step != null && step.LoadContent(plan, child))
				{
					SubSteps.Add(step);
				}
			}

			return true;
		}

		public override void Update(RenderPlan plan)
		{
			RenderTargetBinding[] targs = new RenderTargetBinding[TargetBuffers.Count];
			for (int i = 0; i < TargetBuffers.Count; ++i)
			{
				string rtName = TargetBuffers[i];
				// Each name must already have a target; InitBuffers creates one for every
				// top-level RPRenderMRT.
				targs[i] = new RenderTargetBinding(plan.BufferMgr.RenderTarget[rtName]);
			}

			plan.Device.SetRenderTargets(targs);
			plan.Device.DepthStencilState = DepthStencilState.Default;
			plan.Device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Transparent, 1.0f, 0);

			foreach (RPBaseStep step in SubSteps)
			{
				step.Update(plan);
			}

			plan.Device.SetRenderTarget(null);
			plan.Device.Clear(Color.Transparent);

			for (int i = 0; i < TargetBuffers.Count; ++i)
			{
				plan.BufferMgr.Texture[TargetBuffers[i]] = plan.BufferMgr.RenderTarget[TargetBuffers[i]];
			}
		}
	}
}
