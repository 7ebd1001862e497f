/*
 * Plain container for a mesh rebuilt at runtime: primitive type, vertex and index arrays, and how
 * many primitives to draw.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RPlanLib
{
	public class RPDynamicMeshObject : RPBaseObject
	{
		public PrimitiveType		Type;
		public VertexPositionColorTexture[]	VertBuffer;
		public int[]				IndexBuffer;
		public int					PrimitiveCount;
	}
}
