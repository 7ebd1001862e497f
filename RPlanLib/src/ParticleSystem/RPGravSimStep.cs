/*
 * Adds a pull to each particle's velocity every frame. When the "Type" attribute is "planar" the
 * pull is a constant acceleration along Direction. Otherwise it pulls toward Origin, or, with
 * RadialOnly, toward the line through Origin along Direction. Either way the pull has fixed
 * strength and does not fall off with distance.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using System.Xml;

namespace RPlanLib.ParticleSystem
{
	class RPGravSimStep : RPBaseSimStep
	{
		public float Strength = 1.0f;
		public Vector3 Origin;
		public Vector3 Direction;
		public bool UsePlanar;
		public bool RadialOnly;

		public override bool LoadContent(RenderPlan plan, XmlNode node)
		{
			if (!base.LoadContent(plan, node))
			{
				return false;
			}

			XmlAttribute attr = node.Attributes["Type"];
			if (attr != null)
			{
				UsePlanar = (attr.Value == "planar");
			}
			Direction = Util.GetAttr(node, "Direction", -Vector3.UnitZ);
			if (Direction.LengthSquared() > 0.0001f)
			{
				Direction.Normalize();
			}
			else
			{
				// A near-zero Direction falls back to +Z, not to the -Z default.
				Direction = Vector3.UnitZ;
			}
			Origin = Util.GetAttr(node, "Origin", Vector3.Zero);
			Strength = Util.GetAttr(node, "Strength", 1.0f);
			RadialOnly = Util.GetAttr(node, "RadialOnly", false);

			return true;
		}

		public override void Update(RenderPlan plan, RPParticleSystem system)
		{
			double delta = plan.Time.ElapsedGameTime.TotalSeconds;

			foreach (RPParticle part in system.Particles)
			{
				double timeIn = Math.Min(part.AliveTime, delta);

				if (UsePlanar)
				{
					part.Velocity += Direction * Strength * (float)timeIn;
				}
				else
				{
					Vector3 gravDir = Origin - part.Position;
					if (RadialOnly)
					{
						// Example: with Origin at zero and Direction +Z, a particle at (3,0,4)
						// gives (-3,0,-4). Removing the Z part leaves (-3,0,0), which normalizes
						// to (-1,0,0).
						gravDir -= Vector3.Dot(gravDir, Direction) * Direction;
					}
					// A particle lying exactly at the origin or on the axis gives a zero vector
					// here, which has no direction and adds no pull.
					if (gravDir.LengthSquared() > 0.0f)
					{
						gravDir.Normalize();
					}
					part.Velocity += gravDir * Strength * (float)timeIn;
				}
			}
		}
	}
}
