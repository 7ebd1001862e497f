/*
 * Base clean step, which a particle system runs after its simulators each frame; loading accepts
 * any node and updating does nothing.
 */
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace RPlanLib.ParticleSystem
{
    public class RPBaseCleanStep
    {
        public virtual bool LoadContent(RenderPlan plan, XmlNode node)
        {
            return true;
        }

        public virtual void Update(RenderPlan plan, RPParticleSystem system)
        {
        }
    }

}
