/*
 * Render step that draws its child steps into a named render target, optionally through a named
 * camera's view and projection. Afterwards it publishes the target as a texture under the same
 * name and restores the plan's matrices, so later steps see the state they had before.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RPlanLib
{
    class RPRenderToBuffer : RPBaseStep
    {
        public string TargetBuffer = "";
        public string Camera = "";

        public List<RPBaseStep> SubSteps;

        public override bool LoadContent(RenderPlan plan, XmlNode node)
        {
            TargetBuffer = node.Attributes["target"].Value;

            Camera = Util.GetAttr(node, "camera", "");

            SubSteps = new List<RPBaseStep>();

            // Child elements are resolved to step types in the same order as the plan's own steps,
            // and any that do not resolve or fail to load are skipped.
            foreach (XmlNode child in node.ChildNodes)
            {
                Type childType = Type.GetType(child.LocalName);
                if (childType == null)
                {
                    childType = Type.GetType("RPlanLib." + child.LocalName);
                    if (childType == null)
                    {
                        childType = Type.GetType("RPlanLib.ParticleSystem." + child.LocalName);
                        if (childType == null)
                        {
                            continue;
                        }
                    }
                }
                RPBaseStep step = Activator.CreateInstance(childType) as RPBaseStep;
                if (step != null && step.LoadContent(plan, child))
                {
                    SubSteps.Add(step);
                }
            }

            return true;
        }

        public override void Update(RenderPlan plan)
        {
            
            RenderTarget2D target = plan.BufferMgr.RenderTarget[TargetBuffer];
            plan.Device.SetRenderTarget(target);
            plan.Device.DepthStencilState = DepthStencilState.Default;
            // Colour is cleared to transparent and depth to 1, the far plane, so every drawn
            // fragment passes the default depth test.
            plan.Device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Transparent, 1, 0);

            // Saved so they can be restored after the sub-steps, which read plan.View and
            // plan.Projection.
            Matrix tmpView = plan.View;
            Matrix tmpProj = plan.Projection;

            // An empty, unknown or non-camera name keeps the plan's current matrices.
            if (Camera != "" && plan.Objects.ContainsKey(Camera))
            {
                RPBaseObject cameraObj = plan.Objects[Camera];
                if (cameraObj is RPCameraObject)
                {
                    RPCameraObject camera = cameraObj as RPCameraObject;
                    plan.View = camera.View;
                    plan.Projection = camera.Projection;
                }
            }

            foreach (RPBaseStep step in SubSteps)
            {
                step.Update(plan);
            }

            // The target must be unbound before it can be sampled as a texture by later steps.
            plan.Device.SetRenderTarget(null);

            plan.BufferMgr.Texture[TargetBuffer] = target;

            plan.View = tmpView;
            plan.Projection = tmpProj;
		}	
    }
}
