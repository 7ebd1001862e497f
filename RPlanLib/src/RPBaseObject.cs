/*
 * Base of named plan objects: loading reads the "name" attribute, which must be present, and
 * Update does nothing until overridden.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Xml;

namespace RPlanLib
{
    public class RPBaseObject
    {
        public string Name = "";
        public virtual bool LoadContent( RenderPlan plan, XmlNode node )
        {
            Name = node.Attributes[ "name" ].Value;
            return true;
        }
        public virtual void Update( RenderPlan plan ) { }
    }
}
