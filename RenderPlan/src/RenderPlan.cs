/*
 * Loads a plan file into an RPlanLib.RenderPlan and shows it in an XNA game window, where the user
 * can orbit the camera by dragging, change the plan's time scale, open another file and hold W for
 * wireframe. Main sets PlanFilename before Run, because LoadContent reads it after Initialize has
 * given the render plan its graphics device. Update compares the current mouse and keyboard states
 * with the ones saved on the last frame, so a drag becomes a pixel delta and a key acts only on
 * the frame it goes down. Draw picks the fill mode and then hands rendering to the render plan.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using RPlanLib;

namespace RenderPlan
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            using (MainGame game = new MainGame())
            {
                // A missing or nonexistent path leaves the default Content/TestPlan.xml in place.
                if (args.Length >= 1 && System.IO.File.Exists(args[0]))
                    game.PlanFilename = args[0];
                game.Run();
            }
        }
    }
    public class MainGame : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// This is the drag length in pixels for one full turn, so a 300-pixel horizontal drag
        /// turns the camera 2π about Z and 150 pixels turns it half way.
        /// </summary>
        public const float OrbitMouseDistance = 300;

        GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;
        RPlanLib.RenderPlan renderPlan;
        MouseState prevState;
        KeyboardState prevKeys;
        /// <summary>
        /// Each PageDown multiplies TimeScale by this and each PageUp divides by it, so 1 goes to
        /// 0.5, then 0.25, and PageUp brings it back to 0.5.
        /// </summary>
        double slowFactor = 0.5;

        public string PlanFilename = "Content/TestPlan.xml";

        /// <summary>
        /// The camera orbits the origin with Z up. Both rotations in Update keep its distance from
        /// the origin.
        /// </summary>
        public Vector3 CameraPos = new Vector3(-10f, 0, 0);

        public MainGame()
        {
            graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";
            renderPlan = new RPlanLib.RenderPlan();
        }

        protected override void Initialize()
        {
            this.IsMouseVisible = true;
            renderPlan.Initialize(graphics.GraphicsDevice);
            base.Initialize();
        }

        protected override void LoadContent()
        {
            renderPlan.LoadPlanFromFile(PlanFilename, Content, graphics.GraphicsDevice);

            // These seed the previous states so that the first Update measures deltas and presses
            // against real input, not against default states.
            prevState = Mouse.GetState();
            prevKeys = Keyboard.GetState();
        }

        protected override void UnloadContent()
        {
        }

        protected override void Update(GameTime gameTime)
        {
            if (GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed)
                this.Exit();

            MouseState currentState = Mouse.GetState();
            KeyboardState currentKeys = Keyboard.GetState();
            if (currentState.LeftButton == ButtonState.Pressed && IsActive)
            {
                int xdist = currentState.X - prevState.X;
                int ydist = currentState.Y - prevState.Y;

                // The cross product with Z gives a horizontal axis at right angles to the camera
                // direction, so turning about it tilts the camera up or down.
                Vector3 axis1 = Vector3.Cross(Vector3.UnitZ, CameraPos);
                axis1.Normalize();
                // For example, ydist 75 gives 75/300·2π = π/2 of tilt.
                Matrix rotmat1 = Matrix.CreateFromAxisAngle(axis1, ((float)ydist / OrbitMouseDistance) * (float)Math.PI * 2);
                Matrix rotmat2 = Matrix.CreateFromAxisAngle(Vector3.UnitZ, ((float)xdist / OrbitMouseDistance) * (float)Math.PI * 2);
                Vector3 tilted = Vector3.Transform(CameraPos, rotmat1);
                // A tilt that would reach or pass over the Z axis is not taken, so the camera
                // stops short of the pole instead of flipping or losing its axis.
                if (Vector3.Dot(Vector3.Cross(Vector3.UnitZ, tilted), axis1) > 0.01f * CameraPos.Length())
                    CameraPos = tilted;
                // The turn about Z is applied even when the tilt was refused.
                CameraPos = Vector3.Transform(CameraPos, rotmat2);
                // The view changes only while dragging. Until the first drag, the render plan
                // keeps whatever view it set up itself.
                renderPlan.View = Matrix.CreateLookAt(CameraPos, Vector3.Zero, Vector3.UnitZ);
            }
            // In this else-if chain only one of PageDown, PageUp and Home acts per frame.
            if (currentKeys.IsKeyDown(Keys.PageDown) && prevKeys.IsKeyUp(Keys.PageDown))
            {
                renderPlan.TimeScale *= slowFactor;
            }
            else if (currentKeys.IsKeyDown(Keys.PageUp) && prevKeys.IsKeyUp(Keys.PageUp))
            {
                renderPlan.TimeScale *= 1/slowFactor;
            }
            else if(currentKeys.IsKeyDown(Keys.Home) && prevKeys.IsKeyUp(Keys.Home))
            {
                renderPlan.TimeScale = 1.0;
            }

            if (currentKeys.IsKeyDown(Keys.O) && prevKeys.IsKeyUp(Keys.O))
            {
                string newFile = PlanFilename;
                // The dialog runs on its own STA thread, which Windows Forms dialogs need. Join
                // stops the game loop until the dialog closes, so newFile is read only after the
                // thread has written it. On cancel, newFile still holds the current name, so the
                // current plan is reloaded.
                Thread t = new Thread(new ThreadStart(() =>
                {
                    OpenFileDialog selectFileDialog = new OpenFileDialog();
                    selectFileDialog.Filter = "Plan Files (.xml;.plan)|*.xml;*.plan";
                    if (selectFileDialog.ShowDialog() == DialogResult.Cancel)
                        return;
                    else
                        newFile = selectFileDialog.FileName;
                    return;
                }));
                t.TrySetApartmentState(ApartmentState.STA);
                t.Start();
                t.Join();

                if (File.Exists(newFile))
                {
                    PlanFilename = newFile;
                    renderPlan.LoadPlanFromFile(PlanFilename, Content, GraphicsDevice);
                }
            }
            // These are saved after every check so that the next frame compares against this one.
            prevState = currentState;
            prevKeys = currentKeys;

            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.Transparent);

            KeyboardState kbState = Keyboard.GetState();
            // Wireframe lasts only while W is held, with culling off so back faces show. A new
            // state is assigned only when the mode has to change.
            if (kbState.IsKeyDown(Keys.W) && graphics.GraphicsDevice.RasterizerState.FillMode != FillMode.WireFrame)
                graphics.GraphicsDevice.RasterizerState = new RasterizerState()
                {
                    FillMode = FillMode.WireFrame,
                    CullMode = CullMode.None
                };
            else if (Keyboard.GetState().IsKeyDown(Keys.W) == false
                && graphics.GraphicsDevice.RasterizerState.FillMode != FillMode.Solid)
                graphics.GraphicsDevice.RasterizerState = new RasterizerState()
                {
                    FillMode = FillMode.Solid
                };
            renderPlan.Draw(gameTime);
            base.Draw(gameTime);
        }
    }
}
