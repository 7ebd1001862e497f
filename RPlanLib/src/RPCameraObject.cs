/*
 * Builds the camera's projection at load time from the display aspect ratio and starts it looking
 * at the origin from -10 on X, with Z up. When orbiting is allowed, it copies the plan's view on
 * each update.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Xml;

namespace RPlanLib
{
	class RPCameraObject : RPBaseObject
	{
		public bool AllowOrbit = true;
		public bool UseOrtho = false;
		public Matrix View = Matrix.Identity;
		public Matrix Projection = Matrix.Identity;

		public override bool LoadContent( RenderPlan plan, XmlNode node )
		{
			if ( base.LoadContent( plan, node ) == false )
				return false;

			AllowOrbit = Util.GetAttr( node, "allowOrbit", AllowOrbit );
			UseOrtho = Util.GetAttr( node, "ortho", UseOrtho );
			
			if ( UseOrtho == true )
			{
				// The orthographic view is 10 units tall and 10 × aspect wide. Both projections
				// clip between 1 and 1000.
				Projection = Matrix.CreateOrthographic( 10 * plan.Device.DisplayMode.AspectRatio, 10, 1, 1000 );
			}
			else
			{
				Projection = Matrix.CreatePerspective( plan.Device.DisplayMode.AspectRatio, 1, 1, 1000 );
			}
			View = Matrix.CreateLookAt( new Vector3( -10, 0, 0 ),
										Vector3.Zero, Vector3.UnitZ );

			return true;
		}
		public override void Update( RenderPlan plan )
		{
			if ( AllowOrbit == true )
			{
				View = plan.View;
			}
		}
	}
}
