/*
 * Sim step that makes this system's particles copy another named particle system, pairing the two
 * in enumeration order. Each source particle gets one random Y offset the first time it is seen,
 * cached by its ID so it stays the same from frame to frame. The offset and the size then grow
 * linearly with the copied age. If the source is missing or is not a particle system, the step
 * leaves the particles untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace RPlanLib.ParticleSystem
{
    class RPCloneSimStep : RPBaseSimStep
    {
        /// <summary>
        /// The factor applied is Base + Rate * age; for example, OffsetBase 1, OffsetRate 0.5 and
        /// age 2 s scale the offset by 2.
        /// </summary>
        public float ScaleBase = 1.0f;
        public float ScaleRate;
        public float OffsetBase = 1.0f;
        public float OffsetRate;

        struct CloneData
        {
            public Vector3 Offset;
            public float Radius;
        }
        /// <summary>
        /// Keyed by source particle ID, which the source system never reuses.
        /// </summary>
        Dictionary<int, CloneData> Data = new Dictionary<int, CloneData>();

        public string Source = "";

        public override bool LoadContent(RenderPlan plan, XmlNode node)
        {
            if (base.LoadContent(plan, node) == false)
            {
                return false;
            }
            // Source is the only required attribute; the other four fall back to the defaults
            // declared on the fields.
            if (node.Attributes["Source"] == null)
            {
                plan.ErrorLog.Append("CloneEmitStep::LoadContent couldn't find required attiribute \"Source\"");
                return false;
            }
            Source = node.Attributes["Source"].Value;
            ScaleBase = Util.GetAttr(node, "ScaleBase", 1.0f);
            ScaleRate = Util.GetAttr(node, "ScaleRate", 0.0f);
            OffsetBase = Util.GetAttr(node, "OffsetBase", 1.0f);
            OffsetRate = Util.GetAttr(node, "OffsetRate", 0.0f);
            return true;
        }

        public override void Update(RenderPlan plan, RPParticleSystem system)
        {
            RPBaseObject obj = null;
            if (plan.Objects.TryGetValue(Source, out obj) == false)
            {
                return;
            }
            RPParticleSystem source = obj as RPParticleSystem;
            if (source == null)
            {
                return;
            }
            // A HashSet has no indexer, so the source particles are copied into a list to be
            // paired by position.
            List<RPParticle> sparts = source.Particles.ToList();
            int i = 0;
            foreach (RPParticle part in system.Particles)
            {
                // Particles beyond the source's count keep whatever state they already had.
                if (i >= sparts.Count)
                    break;

                CloneData cdata;

                // On a miss, cdata is default, so Offset starts at zero and only its Y is set.
                if (Data.TryGetValue(sparts[i].ID, out cdata) == false)
                {
                    // Offset calculation: SmoothStep
                    float r = (float)Util.Rand.NextDouble();
                    float d = 3.0f * r * r - 2.0f * r * r * r;
                    // 3r² - 2r³ maps r in [0, 1) into [0, 1), and this line stretches that to [-1,
                    // 1); for example, r = 0.25 gives 0.15625 and then -0.6875.
                    d = d * 2.0f - 1.0f;
                    cdata.Offset.Y = d;
                    Data[sparts[i].ID] = cdata;
                }
                
                // AliveTime must be copied first, because the offset and scale below read it back
                // from this particle.
                part.AliveTime = sparts[i].AliveTime;
                part.Color = sparts[i].Color;
                part.LifeTime = sparts[i].LifeTime;
                part.Mass = sparts[i].Mass;
                part.Position = sparts[i].Position + cdata.Offset * (OffsetBase + OffsetRate * (float)part.AliveTime);
                part.Radius = sparts[i].Radius;
                part.Scale = sparts[i].Scale * (ScaleBase + ScaleRate * (float)part.AliveTime);
                part.Velocity = sparts[i].Velocity;
                part.AtlasIndex = sparts[i].AtlasIndex;
                part.AtlasWidth = sparts[i].AtlasWidth;
                part.AtlasHeight = sparts[i].AtlasHeight;
                i++;
            }
            
        }
    }

}
