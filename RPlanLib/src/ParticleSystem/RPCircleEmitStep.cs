/*
 * Emits particles from a ring of radius CircleRadius around EmitPoint, in the plane perpendicular
 * to EmitDir, and sweeps the ring angle over time. Angles are read in degrees and kept in radians.
 * The base step's timing and random values are reused; PrepParticle then moves each particle onto
 * the ring and tilts its velocity toward the outward direction.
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
	internal class RPCircleEmitStep : RPBasicEmitStep
	{
		public override bool LoadContent(RenderPlan plan, XmlNode node)
		{
			if (!base.LoadContent(plan, node))
			{
				return false;
			}

			CircleRadius = Util.GetAttr(node, "CircleRadius", 1.0f);
			CircleRadiusVar = Util.GetAttr(node, "CircleRadiusVar", 0.0f);
			CircleSweepSpeed = MathHelper.ToRadians(Util.GetAttr(node, "CircleSweepSpeed", 90.0f));
			CircleSweepSpeedVar = MathHelper.ToRadians(Util.GetAttr(node, "CircleSweepSpeedVar", 0.0f));
			CircleDirOffset = MathHelper.ToRadians(Util.GetAttr(node, "CircleDirOffset", 0.0f));
			CircleDirOffsetVar = MathHelper.ToRadians(Util.GetAttr(node, "CircleDirOffsetVar", 0.0f));
			CurrentSweep = 0.0f;

			return true;
		}

		public override void Update(RenderPlan plan, RPParticleSystem system)
		{
			base.Update(plan, system);
			float delta = (float)plan.Time.ElapsedGameTime.TotalSeconds;
			// The sweep advances after the base step emits, so this frame's particles use the
			// angle from before the advance, turned back by the time each has already lived.
			CurrentSweep += Util.GetVar(CircleSweepSpeed, CircleSweepSpeedVar) * delta;
			CurrentSweep %= MathHelper.TwoPi;
		}

		public float CircleRadius = 1.0f;
		public float CircleRadiusVar;
		public float CircleSweepSpeed = 1.0f;
		public float CircleSweepSpeedVar;
		public float CircleDirOffset;
		public float CircleDirOffsetVar;

		private float CurrentSweep;

		public override void PrepParticle(RPParticle newPart, RenderPlan plan)
		{
			double delta = plan.Time.ElapsedGameTime.TotalSeconds;
			double partDelta = Math.Min(newPart.AliveTime, delta);
			// Example: a sweep speed of 90 degrees is about 1.571 rad/s, so with CurrentSweep 1.0
			// and a particle alive for 0.1 s the angle is 0.843. CircleSweepSpeedVar is not used
			// here.
			float partSweep = CurrentSweep - (float)partDelta * CircleSweepSpeed;

			base.PrepParticle(newPart, plan);

			Vector3 up = Vector3.UnitZ;
			// When EmitDir is almost parallel to Z, Z can't serve as the up vector for the world
			// matrix, so Y is used instead.
			if (Math.Abs(Vector3.Dot(up, EmitDir)) >= 0.999f)
			{
				up = Vector3.UnitY;
			}

			Matrix mat = Matrix.CreateWorld(EmitPoint, EmitDir, up);

			float theCircleRadius = Util.GetVar(CircleRadius, CircleRadiusVar);
			Vector3 offset =
				mat.Right * (float)Math.Cos(partSweep) +
				mat.Up * (float)Math.Sin(partSweep);
			// The offset is a unit vector at the sweep angle in the ring's plane, so scaling it by
			// the radius places the particle on the ring.
			newPart.Position += offset * theCircleRadius;

			float dirOffset = Util.GetVar(CircleDirOffset, CircleDirOffsetVar);
			float speed = newPart.Velocity.Length();
			// An offset angle of zero keeps the velocity's direction, and 90 degrees turns it
			// fully along the outward offset; the speed is kept.
			Vector3 newDir =
				(newPart.Velocity / speed) * (float)Math.Cos(dirOffset) +
				offset * (float)Math.Sin(dirOffset);
			newPart.Velocity = newDir * speed;
		}
	}
}
