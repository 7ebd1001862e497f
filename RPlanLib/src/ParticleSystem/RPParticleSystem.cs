/*
 * Particle system object, loaded from XML into three ordered lists of emit, simulation and clean
 * steps. Each child element's name is resolved to a type by trying it bare, then under RPlanLib
 * and then under RPlanLib.ParticleSystem; names that do not resolve, objects of the wrong step
 * type and steps that fail to load are skipped. Each frame, emitters queue particles through
 * AddParticle, new ones are admitted up to the estimated capacity, simulators and clean steps run,
 * queued removals are applied and every survivor ages by the frame's time. Removals and additions
 * go through the two staging lists, so the steps never change Particles while it is being
 * enumerated.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace RPlanLib.ParticleSystem
{
    public class RPParticleSystem : RPBaseObject
    {
        public double LastUpdateTime;

        public List<RPBaseEmitStep> Emitters;
        public List<RPBaseSimStep> Simulators;
        public List<RPBaseCleanStep> Cleaners;

        /// <summary>
        /// A set keyed by reference, so adding the same particle twice has no effect and removal
        /// needs the same instance.
        /// </summary>
        public HashSet<RPParticle> Particles;

        /// <summary>
        /// Grows for the life of the system, so IDs are not reused; the clone step relies on this
        /// to key its cached offsets.
        /// </summary>
        public int NextID = 0;

        public List<RPParticle> NewParticles;
        public List<RPParticle> OldParticles;

        /// <summary>
        /// Capacity limit taken from the emitters; EstimateParticleCount sets it when the system
        /// loads, and with 0 every new particle is rejected.
        /// </summary>
        public int LastEstimatedParticleCount = 0;
        /// <summary>
        /// Makes the over-capacity assert fire only once per system.
        /// </summary>
        public bool HasRaisedTooManyAssert = false;

        public override bool LoadContent(RenderPlan plan, XmlNode node)
        {
            if (!base.LoadContent(plan, node))
            {
                return false;
            }
            Emitters = new List<RPBaseEmitStep>();
            Simulators = new List<RPBaseSimStep>();
            Cleaners = new List<RPBaseCleanStep>();
            Particles = new HashSet<RPParticle>();
            NewParticles = new List<RPParticle>();
            OldParticles = new List<RPParticle>();

            XmlNode EmitSteps = node["EmitSteps"];
            // The three step sections are all required; a missing one fails the load.
            if (EmitSteps == null)
            {
                return false;
            }

            foreach (XmlNode child in EmitSteps.ChildNodes)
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
                // A name that resolves to a type that is not an emit step is dropped here, without
                // an error.
                RPBaseEmitStep stp = Activator.CreateInstance(childType) as RPBaseEmitStep;
                if (stp != null && stp.LoadContent(plan, child))
                {
                    Emitters.Add(stp);
                }
            }
            
            

            XmlNode SimSteps = node["SimSteps"];
            if (SimSteps == null)
            {
                return false;
            }

            foreach (XmlNode child in SimSteps.ChildNodes)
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
                RPBaseSimStep stp = Activator.CreateInstance(childType) as RPBaseSimStep;
                if (stp != null && stp.LoadContent(plan, child))
                {
                    Simulators.Add(stp);
                }
            }

            XmlNode CleanSteps = node["CleanSteps"];
            if (CleanSteps == null)
            {
                return false;
            }

            foreach (XmlNode child in CleanSteps.ChildNodes)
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
                RPBaseCleanStep stp = Activator.CreateInstance(childType) as RPBaseCleanStep;
                if (stp != null && stp.LoadContent(plan, child))
                {
                    Cleaners.Add(stp);
                }
            }

            // Run after the emitters have loaded, because the capacity is the sum of their
            // estimates.
            EstimateParticleCount();
            return true;
        }

        public override void Update(RenderPlan plan)
        {
            // Already scaled by the plan's TimeScale, because Draw rebuilds plan.Time.
            float dt = (float)plan.Time.ElapsedGameTime.TotalSeconds;

            // Particles queued between updates are discarded here, so AddParticle and
            // RemoveParticle only take effect when steps call them during Update.
            NewParticles.Clear();
            OldParticles.Clear();

            foreach (RPBaseEmitStep em in Emitters)
            {
                em.Update(plan, this);
            }

            foreach (RPParticle p in NewParticles)
            {
                // For example, with capacity 100 and 98 live particles, two of five new particles
                // join and the other three are dropped.
                if (Particles.Count >= LastEstimatedParticleCount)
                {
                    if (HasRaisedTooManyAssert == false)
                    {
                        HasRaisedTooManyAssert = true;
                        System.Diagnostics.Debug.Assert(false, "Too many particles in a particle system, see EstimateParticleCount");
                    }
                    break;
                }
                Particles.Add(p);
            }

            foreach (RPBaseSimStep sim in Simulators)
            {
                sim.Update(plan, this);
            }

            foreach (RPBaseCleanStep cl in Cleaners)
            {
                cl.Update(plan, this);
            }

            // Applied after every clean step, so steps can enumerate Particles while they queue
            // removals.
            foreach (RPParticle p in OldParticles)
            {
                Particles.Remove(p);
            }

            // Aging comes last, so particles admitted this frame also gain this frame's time.
            foreach (RPParticle p in Particles)
            {
                p.AliveTime += dt;
            }
        }

        /// <summary>
        /// Takes the next ID, then queues the particle; it joins Particles only during this frame's
        /// admission pass.
        /// </summary>
        public void AddParticle(ref RPParticle particle)
        {
            particle.ID = NextID;
            NextID++;
            NewParticles.Add(particle);
        }

        /// <summary>
        /// Queues the particle for removal at the end of Update; queuing it twice, or queuing one
        /// that never joined, does no harm, because removing an absent item does nothing.
        /// </summary>
        public void RemoveParticle(ref RPParticle particle)
        {
            OldParticles.Add(particle);
        }

        /// <summary>
        /// Also caches the sum as the admission limit; the system and the particle mesh call this
        /// while they load.
        /// </summary>
        public int EstimateParticleCount()
        {
            int count = 0;
            foreach (RPBaseEmitStep em in Emitters)
            {
                count += em.EstimateParticleCount();
            }
            LastEstimatedParticleCount = count;
            return count;
        }
    }
}
