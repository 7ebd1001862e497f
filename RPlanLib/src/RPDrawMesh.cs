/*
 * Draws a loaded model with a named material each frame. The material is applied first, which
 * refreshes its view and projection, and then every mesh part's effect is set to the material's
 * shader before each mesh is drawn. A missing material or object, or an object that is not an
 * RPMeshObject, skips the draw.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using System.Xml;

namespace RPlanLib
{
	public class RPDrawMesh : RPBaseStep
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
				RPMeshObject mesh = obj as RPMeshObject;
				if (mesh != null)
				{
					mat.Apply(plan);
					foreach (ModelMesh msh in mesh.Mesh.Meshes)
					{
						foreach (ModelMeshPart prt in msh.MeshParts)
						{
							// The assignment stays on the shared Model after the draw.
							prt.Effect = mat.Shader;
						}
						msh.Draw();
					}
				}
			}

			base.Update(plan);
		}
	}
}
