/*
 * Builds a camera-facing, texture-atlas quad for every particle of a named particle system, for
 * drawing as a dynamic mesh. Loading sizes the vertex and index buffers once from the system's
 * estimated count and fixes the triangle layout. Each update then rewrites the corner positions,
 * colours and atlas coordinates, and counts only the quads that fit.
 */
using System.Linq;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace RPlanLib.ParticleSystem
{
    public class RPParticleMesh : RPDynamicMeshObject
    {
        string SimName = "";

        public override bool LoadContent(RenderPlan plan, XmlNode node)
        {
            base.LoadContent(plan, node);

            if (node.Attributes["sim"] == null)
            {
                plan.ErrorLog.Append("ParticleMesh::LoadContent couldn't find required attiribute \"sim\"");
                return false;
            }

            SimName = node.Attributes["sim"].Value;

            // Used when the named system has not been loaded yet; the plan adds objects in
            // document order, so a system listed after this mesh is not found here.
            int particleCount = 100;

            RPBaseObject obj;
            RPParticleSystem found = null;
            if (plan.Objects.TryGetValue(SimName, out obj))
            {
                found = obj as RPParticleSystem;
            }

            if (found != null)
            {
                particleCount = found.EstimateParticleCount();
            }

            // Four vertices and six indices per quad; the sizes are never changed after this
            // point.
            VertBuffer = new VertexPositionColorTexture[particleCount * 4];
            IndexBuffer = new int[particleCount * 6];



            for (int i = 0; i < particleCount; i++)
            {
                // Two triangles per quad, corners (0, 3, 2) and (0, 2, 1), sharing the 0–2
                // diagonal.
                IndexBuffer[6*i] = 4 * i;
                IndexBuffer[6*i+1] = 4 * i + 3;
                IndexBuffer[6*i+2] = 4 * i + 2;
                IndexBuffer[6*i+3] = 4 * i;
                IndexBuffer[6*i+4] = 4 * i + 2;
                IndexBuffer[6*i+5] = 4 * i + 1;

                // Placeholder colours and corner UVs; Update overwrites them for every particle
                // that fits in the buffer.
                VertBuffer[4 * i].Color = Color.Red;
                VertBuffer[4 * i].TextureCoordinate = Vector2.UnitX;
                VertBuffer[4 * i + 1].Color = Color.Green;
                VertBuffer[4 * i + 1].TextureCoordinate = Vector2.Zero;
                VertBuffer[4 * i + 2].Color = Color.Blue;
                VertBuffer[4 * i + 2].TextureCoordinate = Vector2.UnitY;
                VertBuffer[4 * i + 3].Color = Color.Yellow;
                VertBuffer[4 * i + 3].TextureCoordinate = Vector2.One;
            }

            return true;
        }

        public override void Update(RenderPlan plan)
        {
            RPBaseObject obj;
            RPParticleSystem system = null;
            if (plan.Objects.TryGetValue(SimName, out obj))
            {
                system = obj as RPParticleSystem;
            }
            if (system == null)
            {
                return;
            }

            // The inverse view matrix maps camera space to world space, and TransformNormal
            // ignores its translation, so the two vectors below are camera axes in world
            // coordinates.
            Matrix camera = Matrix.Invert(plan.View);
            Vector3 up = Vector3.TransformNormal(Vector3.UnitX, camera);
            Vector3 right = Vector3.TransformNormal(Vector3.UnitY, camera);
            // Counts only the particles that fit in the buffer, as the loop below skips the rest.
            PrimitiveCount = System.Math.Min(system.Particles.Count, VertBuffer.Length / 4) * 2;
            int i = 0;
            foreach (RPParticle p in system.Particles)
            {
                if ((i+1)*4 > VertBuffer.Length)
                {
                    break;
                }
                // Each corner sits radius × scale along both axes from the particle's centre,
                // going round the quad in the order that the index buffer expects.
                VertBuffer[i * 4].Position = p.Position + up * p.Radius * p.Scale + right * p.Radius * p.Scale;
                VertBuffer[i * 4 + 1].Position = p.Position - up * p.Radius * p.Scale + right * p.Radius * p.Scale;
                VertBuffer[i * 4 + 2].Position = p.Position - up * p.Radius * p.Scale - right * p.Radius * p.Scale;
                VertBuffer[i * 4 + 3].Position = p.Position + up * p.Radius * p.Scale - right * p.Radius * p.Scale;
                // Particle colour components are 0–1 floats, converted to a packed Color.
                Color partCol = new Color(p.Color);
                VertBuffer[i * 4].Color = partCol;
                VertBuffer[i * 4 + 1].Color = partCol;
                VertBuffer[i * 4 + 2].Color = partCol;
                VertBuffer[i * 4 + 3].Color = partCol;
                // Column and row of the atlas cell, read left to right and then top to bottom; for
                // example, index 5 in a 4×2 atlas is column 1, row 1, so U spans 0.25–0.5 and V
                // spans 0.5–1.0.
                int w = p.AtlasIndex % p.AtlasWidth;
                int h = p.AtlasIndex / p.AtlasWidth;
                float dw = 1.0f / p.AtlasWidth;
                float dh = 1.0f / p.AtlasHeight;
                VertBuffer[i * 4].TextureCoordinate = new Vector2((w+1)*dw, h*dh);
                VertBuffer[i * 4 + 1].TextureCoordinate = new Vector2(w*dw, h*dh);
                VertBuffer[i * 4 + 2].TextureCoordinate = new Vector2(w*dw, (h+1)*dh);
                VertBuffer[i * 4 + 3].TextureCoordinate = new Vector2((w+1)*dw, (h+1)*dh);
                i++;
            }
        }
	}

}
