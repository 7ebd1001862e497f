/*
 * Emits particles at a steady rate into a particle system, giving each one a starting state of
 * base values plus random variation read from XML attributes. Update turns elapsed game time into
 * a whole number of emission ticks. For each tick, PrepParticle, which subclasses override, fills
 * in the new particle before it is added to the system.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using System.Xml;

namespace RPlanLib.ParticleSystem
{
	public class RPBasicEmitStep : RPBaseEmitStep
	{
		public RPBasicEmitStep()
		{
		}

		public Vector3 EmitPoint = Vector3.Zero;
		public Vector3 EmitDir = Vector3.UnitZ;
		public float EmitSpeedVar;
		public float EmitSpeed = 1.0f;
		public float EmitMassVar;
		public float EmitMass = 1.0f;
		public float EmitRadiusVar;
		public float EmitRadius = 1.0f;
		public float EmitLifetimeVar;
		public float EmitLifetime = 1.0f;
		public float EmitRotation;
		public float EmitRotationVar;
		public float EmitRate = 1.0f;
		public float EmitPosVar;
		public float EmitDirVar;
		/// <summary>
		/// Game time, in seconds, of the last scheduled emission; it advances in whole ticks, not
		/// to the current time.
		/// </summary>
		public double LastEmit;

		public override bool LoadContent(RenderPlan plan, XmlNode node)
		{
			if (!base.LoadContent(plan, node))
			{
				return false;
			}

			EmitSpeed = Util.GetAttr(node, "EmitSpeed", 1.0f);
			EmitSpeedVar = Util.GetAttr(node, "EmitSpeedVar", 0.0f);
			EmitMass = Util.GetAttr(node, "EmitMass", 1.0f);
			EmitMassVar = Util.GetAttr(node, "EmitMassVar", 0.0f);
			EmitRadius = Util.GetAttr(node, "EmitRadius", 1.0f);
			EmitRadiusVar = Util.GetAttr(node, "EmitRadiusVar", 0.0f);
			EmitLifetime = Util.GetAttr(node, "EmitLifetime", 1.0f);
			EmitLifetimeVar = Util.GetAttr(node, "EmitLifetimeVar", 0.0f);
			EmitRotation = Util.GetAttr(node, "EmitRotation", 0.0f);
			EmitRotationVar = Util.GetAttr(node, "EmitRotationVar", 0.0f);
			EmitRate = Util.GetAttr(node, "EmitRate", 1.0f);
			EmitPoint = Util.GetAttr(node, "EmitPos", Vector3.Zero);
			EmitPosVar = Util.GetAttr(node, "EmitPosVar", 0.0f);
			EmitDir = Util.GetAttr(node, "EmitDir", Vector3.UnitZ);
			EmitDirVar = Util.GetAttr(node, "EmitDirVar", 0.0f);

			// Kept at unit length because subclasses use EmitDir directly, as the circle emitter
			// does in its dot product test and world matrix.
			EmitDir.Normalize();

			return true;
		}

		public override void Update(RenderPlan plan, RPParticleSystem system)
		{
			double totalTime = plan.Time.TotalGameTime.TotalSeconds;
			double emitTime = totalTime - LastEmit;
			// With EmitRate 0 the float division gives infinity, so the loop below never runs.
			double tick = 1.0f / EmitRate;

			// Example: EmitRate 4 gives a 0.25 s tick. With LastEmit 0 and totalTime 0.6,
			// particles are emitted for 0.25 and 0.5 with AliveTime 0.35 and 0.1. LastEmit ends at
			// 0.5, and the 0.1 s left over counts toward the next frame.
			while (emitTime >= tick)
			{
				LastEmit += tick;
				double remaining = totalTime - LastEmit;
				
				RPParticle part = new RPParticle();
				part.AliveTime = remaining;
				PrepParticle(part, plan);
				system.AddParticle(ref part);

				emitTime -= tick;
			}
		}

		public virtual void PrepParticle(RPParticle newPart, RenderPlan plan)
		{
			Vector3 dir = EmitDir;
			float dirVar = EmitDirVar;
			// The direction leans by a random offset of up to dirVar, as the position does below.
			dir = Vector3.Normalize(dir + dirVar * Util.RandomDir() * (float)Util.Rand.NextDouble());

			newPart.Position = EmitPoint + (EmitPosVar * Util.RandomDir() * (float)Util.Rand.NextDouble());
			newPart.Velocity = dir * Util.GetVar(EmitSpeed, EmitSpeedVar);
			newPart.Mass = Util.GetVar(EmitMass, EmitMassVar);
			newPart.Radius = Util.GetVar(EmitRadius, EmitRadiusVar);
			newPart.LifeTime = Util.GetVar(EmitLifetime, EmitLifetimeVar);
			newPart.Rotation = Util.GetVar(EmitRotation, EmitRotationVar);
		}

		public override int EstimateParticleCount()
		{
			// The steady-state count is rate times mean lifetime, so 10 per second for 1.5 s gives
			// 15; EmitLifetimeVar is not included.
			return (int)Math.Ceiling(EmitRate * EmitLifetime);
		}
	}
}
