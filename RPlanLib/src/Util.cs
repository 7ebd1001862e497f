/*
 * Shared helpers for reading typed XML attributes with defaults, plus random and interpolation
 * functions that draw on one seeded generator.
 */
using System;
using System.Globalization;
using Microsoft.Xna.Framework;
using System.Xml;

namespace RPlanLib
{
	class Util
	{
		/// <summary>
		/// The fixed seed 1 makes every run draw the same random sequence from one shared instance.
		/// </summary>
		public static Random Rand = new Random( 1 );

		/// <summary>
		/// A missing attribute returns the default, but a value that is present and unparsable
		/// throws from Convert instead.
		/// </summary>
		public static bool GetAttr( XmlNode node, string attrName, bool defaultValue )
		{
			XmlAttribute val = node.Attributes[ attrName ];
			if ( val == null )
				return defaultValue;
			return Convert.ToBoolean( val.Value );
		}
		public static int GetAttr( XmlNode node, string attrName, int defaultValue )
		{
			XmlAttribute val = node.Attributes[ attrName ];
			if ( val == null )
				return defaultValue;
			return Convert.ToInt32( val.Value );
		}
		public static float GetAttr( XmlNode node, string attrName, float defaultValue )
		{
			XmlAttribute val = node.Attributes[ attrName ];
			if ( val == null )
				return defaultValue;
			// Floats are parsed with the invariant culture, so "0.5" reads the same whatever the
			// machine's locale.
			return Convert.ToSingle( val.Value, CultureInfo.InvariantCulture );
		}
		public static Vector2 GetAttr( XmlNode node, string attrName, Vector2 defaultValue )
		{
			XmlAttribute val = node.Attributes[ attrName ];
			if ( val == null )
				return defaultValue;
			// Components are comma-separated, as in "1,0.5,0,1". A wrong count returns the
			// default, but an unparsable component throws.
			String[] elems = val.Value.Split( ',' );
			if ( elems.Length != 2 )
				return defaultValue;
			Vector2 v;
			v.X = Convert.ToSingle( elems[ 0 ], CultureInfo.InvariantCulture );
			v.Y = Convert.ToSingle( elems[ 1 ], CultureInfo.InvariantCulture );
			return v;
		}
		public static Vector3 GetAttr( XmlNode node, string attrName, Vector3 defaultValue )
		{
			XmlAttribute val = node.Attributes[ attrName ];
			if ( val == null )
				return defaultValue;
			String[] elems = val.Value.Split( ',' );
			if ( elems.Length != 3 )
				return defaultValue;
			Vector3 v;
			v.X = Convert.ToSingle( elems[ 0 ], CultureInfo.InvariantCulture );
			v.Y = Convert.ToSingle( elems[ 1 ], CultureInfo.InvariantCulture );
			v.Z = Convert.ToSingle( elems[ 2 ], CultureInfo.InvariantCulture );
			return v;
		}
		public static Vector4 GetAttr( XmlNode node, string attrName, Vector4 defaultValue )
		{
			XmlAttribute val = node.Attributes[ attrName ];
			if ( val == null )
				return defaultValue;
			String[] elems = val.Value.Split( ',' );
			if ( elems.Length != 4 )
				return defaultValue;
			Vector4 v;
			v.X = Convert.ToSingle( elems[ 0 ], CultureInfo.InvariantCulture );
			v.Y = Convert.ToSingle( elems[ 1 ], CultureInfo.InvariantCulture );
			v.Z = Convert.ToSingle( elems[ 2 ], CultureInfo.InvariantCulture );
			v.W = Convert.ToSingle( elems[ 3 ], CultureInfo.InvariantCulture );
			return v;
		}
		public static String GetAttr( XmlNode node, string attrName, string defaultValue )
		{
			XmlAttribute val = node.Attributes[ attrName ];
			if ( val == null )
				return defaultValue;      
			return val.Value;
		}
		/// <summary>
		/// Uniform in [initialValue - var, initialValue + var); for example, 10 and 2 give 8 up to
		/// 12.
		/// </summary>
		public static float GetVar( float initialValue, float var )
		{
			return initialValue - var + 2.0f * var * (float)Rand.NextDouble();
		}
		public static float Lerp( float start, float end, float alpha )
		{
			// Not clamped: an alpha of 2 extrapolates past the end.
			return start + ( end - start ) * alpha;
		}
		public static Vector3 RandomDir()
		{
			// Picks a point in the cube from -1 to 1 on each axis, then scales it to unit length.
			Vector3 v = new Vector3( (float)Rand.NextDouble(), (float)Rand.NextDouble(), (float)Rand.NextDouble() );
			v = v * 2.0f - Vector3.One;
			v.Normalize();
			return v;
		}
	}
}
