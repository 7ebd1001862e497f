/*
 * Draws a dynamic mesh object with a named material each frame, taking both names from the
 * required "mesh" and "material" attributes. If either lookup fails or the mesh has no primitives,
 * the draw is skipped, but base.Update still runs.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using System.Xml;

namespace RPlanLib
{
	public class RPDrawDynamicMesh : RPBaseStep
	{
		public String MeshName;
		public String MaterialName;

		public override bool LoadContent(RenderPlan plan, XmlNode node)
		{
			if (!base.LoadContent(plan, node))
			{
				return false;
			}

			XmlAttribute attr = node.Attributes["mesh"];
			if (attr != null)
			{
				MeshName = attr.Value;
			}
			else
			{
				return false;
			}

			attr = node.Attributes["material"];
			if (attr != null)
			{
				MaterialName = attr.Value;
			}
			else
			{
				return false;
			}

			return true;
		}

		public override void Update(RenderPlan plan)
		{
			RPBaseMaterial mat;
			RPBaseObject obj;
			if (plan.Materials.TryGetValue(MaterialName, out mat) && plan.Objects.TryGetValue(MeshName, out obj))
			{
				RPDynamicMeshObject mesh = obj as RPDynamicMeshObject;
				if (mesh != null && mesh.PrimitiveCount > 0)
				{
					mat.Apply(plan);
					// For a triangle list the vertex count passed is twice the primitive count, so
					// 10 triangles give 20. Otherwise it is the primitive count plus 2, so 10 give
					// 12.
					plan.Device.DrawUserIndexedPrimitives(mesh.Type, mesh.VertBuffer, 0, mesh.Type == PrimitiveType.TriangleList ? mesh.PrimitiveCount * 2 : mesh.PrimitiveCount + 2, mesh.IndexBuffer, 0, mesh.PrimitiveCount);
				}
			}

			base.Update(plan);
		}
	}
}
