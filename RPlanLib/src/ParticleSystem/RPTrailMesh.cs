/*
 * Builds a camera-facing ribbon through the particles of a named particle system. The particles
 * are sorted by AliveTime, and each becomes a pair of vertices pushed to either side of the path,
 * drawn as one triangle strip. Loading sizes the buffers from that system's particle estimate.
 * Each update rewrites colours, texture coordinates and positions in place, without exceeding that
 * size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Xml;

namespace RPlanLib.ParticleSystem
{
	public class ParticleSort : IComparer< RPParticle >
	{
		#region IComparer<RPParticle> Members

		public int Compare( RPParticle x, RPParticle y )
		{
			return x.AliveTime.CompareTo( y.AliveTime );
		}

		#endregion
	}
	public class RPTrailMesh : RPDynamicMeshObject
	{
		public override bool LoadContent( RenderPlan plan, XmlNode node )
		{
			base.LoadContent( plan, node );
			if ( node.Attributes[ "sim" ] == null )
			{
				plan.ErrorLog.Append( "TrailMesh::LoadContent couldn't find required attiribute \"sim\"" );
				return false;
			}

			SimName		= node.Attributes[ "sim" ].Value;

			Type = PrimitiveType.TriangleStrip;

			// Uses 100 slots when the name is not among the plan's objects or is not a particle
			// system, so the order of the plan's objects affects the buffer size.
			int estimatedCount = 100;
			RPBaseObject refObj;
			RPParticleSystem refSim = null;
			if ( plan.Objects.TryGetValue( SimName, out refObj ) )
				refSim = refObj as RPParticleSystem;
			if ( refSim != null )
				estimatedCount = refSim.EstimateParticleCount();

			VertBuffer = new VertexPositionColorTexture[estimatedCount * 2];
			IndexBuffer = new int[ estimatedCount * 2 ];

			// Index i points at vertex i. Update overwrites these starting colours and coordinates
			// for every pair it uses.
			for ( int i = 0; i < estimatedCount; ++i )
			{
				IndexBuffer[ 2 * i ] = 2 * i;
				IndexBuffer[ 2 * i + 1 ] = 2 * i + 1;
				VertBuffer[ 2 * i + 0 ].Color = Color.Red;
				VertBuffer[ 2 * i + 0 ].TextureCoordinate = Vector2.UnitX;
				VertBuffer[ 2 * i + 1 ].Color = Color.Green;
				VertBuffer[ 2 * i + 1 ].TextureCoordinate = Vector2.Zero;
			}
			return true;
		}
		public override void Update( RenderPlan plan )
		{
			RPBaseObject refObj;
			RPParticleSystem refSim = null;
			if ( plan.Objects.TryGetValue( SimName, out refObj ) == true )
				refSim = refObj as RPParticleSystem;
			if ( refSim == null )
			{
				return;
			}


			SortedList.Clear();

			// The view-space Z axis expressed in world space is the sheet normal, so the ribbon is
			// flattened to face the camera.
			Matrix InvRot = Matrix.Invert(plan.View);
			Vector3 SheetDirection = Vector3.TransformNormal( Vector3.UnitZ, InvRot);

			// N particles make N-1 quads, or 2(N-1) triangles; for example, 5 particles give 8.
			// Fewer than two particles draw nothing.
			PrimitiveCount = ( Math.Min( refSim.Particles.Count, VertBuffer.Length / 2 ) - 1 ) * 2;
			int v = 0;
			if ( PrimitiveCount <= 0 )
				return;

			foreach ( RPParticle particle in refSim.Particles )
			{
				SortedList.Add( particle );
			}

			// Youngest first, so the strip runs from the newest particle to the oldest.
			SortedList.Sort( Sorter );

			foreach ( RPParticle particle in SortedList )
			{
				if ( ( v + 1 ) * 2 > VertBuffer.Length )
					break;

				Color c = new Color( particle.Color );
				VertBuffer[ v * 2 + 0 ].Color = c;
				VertBuffer[ v * 2 + 1 ].Color = c;

				float u = (float)particle.AliveTime / particle.LifeTime;
				VertBuffer[ v * 2 + 0 ].TextureCoordinate.X = u;
				VertBuffer[ v * 2 + 0 ].TextureCoordinate.Y = 0;
				VertBuffer[ v * 2 + 1 ].TextureCoordinate.X = u;
				VertBuffer[ v * 2 + 1 ].TextureCoordinate.Y = 1;

				++v;
			}

			for ( int i = 0 ; i < SortedList.Count; ++i )
			{
				if ( ( i + 1 ) * 2 > VertBuffer.Length )
					return;

				Vector3 center = SortedList[ i ].Position;
				Vector3 left_pos = center;
				if ( i > 0 )
					left_pos = SortedList[ i - 1 ].Position;
				Vector3 right_pos = center;
				if ( i < SortedList.Count - 1)
					right_pos = SortedList[ i + 1 ].Position;
				// The end points mirror their single neighbour through the centre, so the end
				// segments still have a direction.
				if ( i == 0)
					left_pos = 2.0f * center - right_pos;
				if ( i >= refSim.Particles.Count - 1)
					right_pos = 2.0f * center - left_pos;
				Vector3 left_dir = left_pos - center;
				Vector3 left_flat = left_dir - Vector3.Dot( SheetDirection, left_dir) * SheetDirection;
				if(left_flat.LengthSquared() > 0.001f)left_flat.Normalize();

				Vector3 right_dir = right_pos - center;
				Vector3 right_flat = right_dir - Vector3.Dot(SheetDirection, right_dir) * SheetDirection;
				if(right_flat.LengthSquared() > 0.001f)right_flat.Normalize();

				Vector3 paraDir = (right_flat + left_flat) / 2.0f;

				Vector3 rigid_dir = paraDir;
				float rigid_dir_len = rigid_dir.Length();
				// On a straight run, the two flattened neighbour directions cancel and paraDir is
				// short. Below RigidityThreshold, the offset blends toward right_flat turned a
				// quarter turn about the sheet normal; a length of 0.05 gives a half blend.
				// Flipping rigid_dir to agree with that preferred side keeps the strip from
				// twisting.
				if(rigid_dir_len > 0.001f) rigid_dir /= rigid_dir_len;
				
				Matrix rot90 = Matrix.CreateFromAxisAngle( SheetDirection, -(float)Math.PI / 2.0f );
				Vector3 rigidPreferred = Vector3.TransformNormal( right_flat, rot90);
				if ( Vector3.Dot( rigid_dir, rigidPreferred ) < 0.0f )
					rigid_dir = -rigid_dir;
				
				rigid_dir = Vector3.Lerp( rigidPreferred, rigid_dir, MathHelper.Clamp( rigid_dir_len / RigidityThreshold, 0.0f, 1.0f ) );

				// The half-width is Scale times Radius.
				float radius = SortedList[i].Scale * SortedList[i].Radius;
				rigid_dir = rigid_dir * radius;

				VertBuffer[ i * 2 + 0 ].Position = center + rigid_dir;
				VertBuffer[ i * 2 + 1 ].Position = center - rigid_dir;
			}
		}
		String SimName = "";
		List <RPParticle >      SortedList = new List<RPParticle>();
		ParticleSort            Sorter = new ParticleSort();
		float RigidityThreshold = .1f;
	}
}
