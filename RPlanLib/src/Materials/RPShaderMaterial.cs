/*
 * Turns a material XML node into an effect loaded by name plus a list of typed parameters, and
 * later pushes those values into the effect before drawing. Each ShaderParam child is parsed once
 * at load; plain values, textures and arrays are stored as given, while computed kinds are built
 * from the back buffer size and the count attributes. At apply time every stored parameter is set,
 * then the World, View and Projection matrices, then the first pass is applied. LoadContent must
 * run before Apply, since it creates Params and sets Shader.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Xml;

namespace RPlanLib.Materials
{
	class RPShaderMaterial : RPBaseMaterial
	{
		/// <summary>
		/// One effect parameter parsed from XML. Computed types are rewritten to a plain type at
		/// load so that Apply handles only plain types.
		/// </summary>
		public class ShaderParam
		{
			public string Name = "";
			public string TypeValue = "";
			/// <summary>
			/// Scalar and vector kinds all share this Vector4, with unused components left at zero;
			/// Float uses only X.
			/// </summary>
			public Vector4 Value = new Vector4();
			public string BufferName = "";
			/// <summary>
			/// Only the array matching TypeValue is filled; the others stay null.
			/// </summary>
			public float[] FloatArrayValue;
			public Vector2[] Vec2ArrayValue;
			public Vector3[] Vec3ArrayValue;
			public Vector4[] Vec4ArrayValue;

			public Texture2D Tex;

			/// <summary>
			/// Returns false when "name" or "type" is missing, or when a Texture or BufferTexture
			/// node has no "value"; the material then leaves this parameter out.
			/// </summary>
			public bool LoadContent( RenderPlan plan, XmlNode node ) 
			{
				XmlAttribute name = node.Attributes[ "name" ];
				if ( name == null )
					return false;
				Name = name.Value;

				XmlAttribute type = node.Attributes[ "type" ];
				if ( type == null )
					return false;
				TypeValue = type.Value;

				// Unknown types load successfully and are then ignored by Apply.
				if ( TypeValue == "Float" )
				{
					Value.X = Util.GetAttr( node, "value", 0.0f );
				}
				else if ( TypeValue == "Vector2" )
				{
					Vector2 v2 = Util.GetAttr( node, "value", Vector2.Zero );
					Value = new Vector4( v2, 0.0f, 0.0f );
				}
				else if ( TypeValue == "Vector3" )
				{
					Vector3 v3 = Util.GetAttr( node, "value", Vector3.Zero );
					Value =  new Vector4( v3, 0.0f );
				}
				else if ( TypeValue == "Vector4" )
				{
					Value = Util.GetAttr( node, "value", Vector4.Zero );
				}
				else if ( TypeValue == "Texture" )
				{
					XmlAttribute value = node.Attributes[ "value" ];
					if ( value == null )
						return false;
					// The texture is loaded once here through the plan's content manager, not at
					// apply time.
					Tex = plan.Content.Load<Texture2D>( value.Value );
				}
				else if (TypeValue == "BufferTexture")
				{
					XmlAttribute value = node.Attributes[ "value" ];
					if ( value == null )
						return false;
					BufferName = value.Value;
				}
				else if ( TypeValue == "FloatArray" )
				{
					// Every child node counts, comments included, and children without a value
					// become 0.
					FloatArrayValue = new float[ node.ChildNodes.Count ];
					for ( int i = 0; i < node.ChildNodes.Count; ++i )
					{
						XmlNode child = node.ChildNodes[ i ];
						FloatArrayValue[ i ] = Util.GetAttr( child, "value", 0.0f );
					}
				}
				else if ( TypeValue == "Vector2Array" )
				{
					Vec2ArrayValue = new Vector2[ node.ChildNodes.Count ];
					for ( int i = 0; i < node.ChildNodes.Count; ++i )
					{
						XmlNode child = node.ChildNodes[ i ];
						Vec2ArrayValue[ i ] = Util.GetAttr( child, "value", Vector2.Zero );
					}
				}
				else if ( TypeValue == "Vector3Array" )
				{
					Vec3ArrayValue = new Vector3[ node.ChildNodes.Count ];
					for ( int i = 0; i < node.ChildNodes.Count; ++i )
					{
						XmlNode child = node.ChildNodes[ i ];
						Vec3ArrayValue[ i ] = Util.GetAttr( child, "value", Vector3.Zero );
					}
				}
				else if ( TypeValue == "Vector4Array" )
				{
					Vec4ArrayValue = new Vector4[ node.ChildNodes.Count ];
					for ( int i = 0; i < node.ChildNodes.Count; ++i )
					{
						XmlNode child = node.ChildNodes[ i ];
						Vec4ArrayValue[ i ] = Util.GetAttr( child, "value", Vector4.Zero );
					}
				}

				else if ( TypeValue == "ComputedBlurWeights" )
				{
					TypeValue = "FloatArray";
					// With no "count" attribute one weight is made, which normalizes to 1.
					int count = Util.GetAttr( node, "count", 1 );
					FloatArrayValue = new float[ count ];
					float normalization = 0.0f;
					for ( int i = 0; i < count; ++i )
					{
						// Tent weights peaking in the middle: count 3 gives 0.5, 1.0 and 1.5
						// folded to 0.5, summing to 2, so after the division below the weights are
						// 0.25, 0.5 and 0.25.
						float val = (float)( i + 1 ) / (float)( FloatArrayValue.Length + 1 );
						val *= 2.0f;
						if ( val > 1.0f )
							val = 2.0f - val;
						FloatArrayValue[ i ] = val;
						normalization += val;
					}
					for ( int i = 0; i < count; ++i )
					{
						FloatArrayValue[ i ] /= normalization;
					}
				}
				else if ( TypeValue == "ComputedBlurOffsets" )
				{
					TypeValue = "Vector2Array";
					int count = Util.GetAttr( node, "count", 1 );
					Vec2ArrayValue = new Vector2[ count ];
					Vector2 sampleOff = Util.GetAttr( node, "sampleOffset", Vector2.Zero );

					// Uses the back buffer size at load; later resizes are not tracked.
					Vector2 sizeInv = new Vector2( 1.0f / plan.Device.PresentationParameters.BackBufferWidth, 1.0f / plan.Device.PresentationParameters.BackBufferHeight );
					// Offsets are centred on zero in pixel steps. Count 3 gives -1, 0 and +1 times
					// sampleOffset divided by the back buffer size.
					float halfCount = (count - 1) / 2.0f;
					for ( int i = 0; i < count; ++i )
					{
						float v = (i - halfCount);
						Vec2ArrayValue[i ] = sizeInv * sampleOff * v;
					}
				}
				else if ( TypeValue == "ComputedRadialBlur" )
				{
					TypeValue = "Vector3Array";
					int count = Util.GetAttr( node, "count", 1 );
					Vec3ArrayValue = new Vector3[ count ];
					// Read from "sampleOffset" as a single float, unlike ComputedBlurOffsets,
					// which reads a Vector2.
					float baseStrength = Util.GetAttr( node, "sampleOffset", 1.0f );

					Vector2 sizeInv = new Vector2( 1.0f / plan.Device.PresentationParameters.BackBufferWidth, 1.0f / plan.Device.PresentationParameters.BackBufferHeight );
				
					List<float> strengths = new List<float>( count );
					for( int i = 0; i < count; ++i )
					{
						// Points lie evenly around an ellipse scaled to one pixel; count 4 gives
						// angles of 0, 90, 180 and 270 degrees.
						float angle = (float)i / (float)count;
						// Strengths step evenly up to 1; count 4 gives 0.25, 0.5, 0.75 and 1.
						strengths.Add( (float)(i+1) / (float)count );
						Vec3ArrayValue[ i ].X = (float)Math.Cos( angle * MathHelper.TwoPi ) * baseStrength * sizeInv.X;
						Vec3ArrayValue[ i ].Y = (float)Math.Sin( angle * MathHelper.TwoPi ) * baseStrength * sizeInv.Y;
					}
					for ( int i = 0; i < count; ++i )
					{
						// The seed is fixed, so the shuffle is the same every run. This swap is
						// not a uniform shuffle.
						int j = Util.Rand.Next() % count;
						float tmp = strengths[ i ];
						strengths[ i ] = strengths[ j ];
						strengths[ j ] = tmp;
					}
					for ( int i = 0; i < count; ++i )
					{
						Vec3ArrayValue[ i ].X *= strengths[ i ];
						Vec3ArrayValue[ i ].Y *= strengths[ i ];
						// Z falls as the offset grows, so a sample scaled by strength 1 gets Z 0
						// and one scaled by 0.25 gets Z 0.75.
						Vec3ArrayValue[ i ].Z = 1.0f - strengths[ i ];
					}

				}
				else if ( TypeValue == "PixelSize" )
				{
					TypeValue = "Vector2";
					// A 1280 by 720 back buffer gives 0.00078125 by about 0.00139.
					Value.X = 1.0f / plan.Device.PresentationParameters.BackBufferWidth;
					Value.Y = 1.0f / plan.Device.PresentationParameters.BackBufferHeight;
					Value.Z = 0.0f;
					Value.W = 0.0f;
				}

				return true;
			}
			/// <summary>
			/// The parameter named Name must exist in the effect, or the indexer returns null and
			/// SetValue throws.
			/// </summary>
			public void Apply( RenderPlan plan, Effect shader )
			{
				if ( TypeValue == "Float" )
				{
					shader.Parameters[ Name ].SetValue( Value.X );
				}
				else if ( TypeValue == "Vector2" )
				{
					Vector2 val = new Vector2(Value.X, Value.Y);
					shader.Parameters[ Name ].SetValue( val );
				}
				else if ( TypeValue == "Vector3" )
				{
					Vector3 val = new Vector3(Value.X, Value.Y, Value.Z);
					shader.Parameters[ Name ].SetValue( val );
				}
				else if ( TypeValue == "Vector4" )
				{
					shader.Parameters[ Name ].SetValue( Value );
				}
				else if ( TypeValue == "Texture" )
				{
					shader.Parameters[ Name ].SetValue( Tex );
				}
				else if ( TypeValue == "BufferTexture" )
				{
					// The named buffer is read at apply time, so it may change between frames.
					shader.Parameters[ Name ].SetValue( plan.BufferMgr.Texture[ BufferName ] );
				}
				else if ( TypeValue == "FloatArray" )
				{
					shader.Parameters[ Name ].SetValue( FloatArrayValue );
				}
				else if ( TypeValue == "Vector2Array" )
				{
					shader.Parameters[ Name ].SetValue( Vec2ArrayValue );
				}
				else if ( TypeValue == "Vector3Array" )
				{
					shader.Parameters[ Name ].SetValue( Vec3ArrayValue );
				}
				else if ( TypeValue == "Vector4Array" )
				{
					shader.Parameters[ Name ].SetValue( Vec4ArrayValue );
				}
			}
		}
		/// <summary>
		/// Content asset name that LoadContent passes to the content manager.
		/// </summary>
		public String ShaderName = "";
		/// <summary>
		/// Stays null until LoadContent runs, and Apply iterates it.
		/// </summary>
		public List<ShaderParam> Params;

		public override bool LoadContent( RenderPlan plan, XmlNode node )
		{
			// The base call sets Name and fails when the node has no "name" attribute.
			if ( base.LoadContent( plan, node ) == false )
				return false;

			XmlAttribute shaderAttr = node.Attributes[ "shader" ];
			if ( shaderAttr == null )
				return false;
			ShaderName = shaderAttr.Value;
			Shader = plan.Content.Load<Effect>( ShaderName );

			Params = new List<ShaderParam>();
			// Parameters that fail to load are skipped silently; the material still loads.
			foreach ( XmlNode child in node.ChildNodes )
			{
				// Matched by LocalName, so other element names among the children are ignored.
				if ( child.LocalName != "ShaderParam" )
					continue;

				ShaderParam param = new ShaderParam();
				if ( param.LoadContent( plan, child ) == true )
					Params.Add( param );
			}
			return true;
		}
		public override void Apply( RenderPlan plan) 
		{
			// Without an effect there is nothing to set, so Apply does nothing.
			if ( Shader == null )
				return;

			foreach ( ShaderParam param in Params )
			{
				param.Apply( plan, Shader );
			}


			// The built-in matrices are set after user parameters, so they override any same-named
			// ShaderParam.
			foreach ( EffectParameter shaderParam in Shader.Parameters )
			{
				// World is always identity; View and Projection come from the plan on every Apply.
				if ( shaderParam.Name == "World" )
					shaderParam.SetValue( Matrix.Identity );
				else if ( shaderParam.Name == "View" )
					shaderParam.SetValue( plan.View );
				else if ( shaderParam.Name == "Projection" )
					shaderParam.SetValue( plan.Projection );
			}
			
			// Only the first pass of the current technique is applied.
			Shader.CurrentTechnique.Passes[ 0 ].Apply();			
		}
	}
}
