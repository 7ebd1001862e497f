/*
 * Runs one viewer game on a thread of its own for every test in the "Game" collection, and lets
 * tests run code on that thread. OnGame puts a job in a queue and blocks the test until the job
 * returns or throws. TestGame's Draw empties that queue after each frame, so all GraphicsDevice
 * work happens on the game thread. GameFixture starts the thread, waits for the game object and
 * lets two frames pass before any test uses it; when disposed, it asks the game to exit. XDo and
 * Press drive the real window with xdotool, which finds it by its title, and Plans writes each
 * plan's XML to its own numbered file in one temp folder.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using RenderPlan;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenderPlan.Tests
{
    /// <summary>
    /// The viewer's MainGame, run on a thread of its own; work handed to OnGame runs on that
    /// thread after each Draw, where the GraphicsDevice is current.
    /// </summary>
    public class TestGame : MainGame
    {
        /// <summary>
        /// Test threads fill this queue and the game thread empties it, so it has to be a
        /// concurrent queue.
        /// </summary>
        readonly ConcurrentQueue<Action> work = new ConcurrentQueue<Action>();

        /// <summary>
        /// Reads MainGame's private renderPlan field by reflection; if the field is renamed,
        /// GetField returns null and this getter throws.
        /// </summary>
        public RPlanLib.RenderPlan Plan =>
            (RPlanLib.RenderPlan)typeof(MainGame).GetField("renderPlan", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);

        /// <summary>
        /// Must be called from a thread other than the game thread. Only Draw on the game thread
        /// empties the queue, so a call made from inside a job would wait the full 60 seconds and
        /// then fail.
        /// </summary>
        public T OnGame<T>(Func<TestGame, T> job)
        {
            // Carries the job's result or exception from the game thread back to the test that is
            // waiting.
            TaskCompletionSource<T> done = new TaskCompletionSource<T>();
            work.Enqueue(() =>
            {
                try { done.SetResult(job(this)); }
                catch (Exception e) { done.SetException(e); }
            });
            // Waits at most 60 seconds; if Draw stops running, the test fails with this message
            // instead of hanging the run.
            Assert.True(Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(60))).Result == done.Task, "the game loop stopped");
            // GetResult rethrows the job's own exception rather than an AggregateException, so an
            // assertion that fails inside a job reports as usual.
            return done.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Wraps the action as a job that returns 0, so the generic overload does all the queueing
        /// and waiting.
        /// </summary>
        public void OnGame(Action<TestGame> job) => OnGame(g => { job(g); return 0; });

        /// <summary>
        /// Each empty job finishes only after one more Draw, so count calls wait out at least count
        /// frames.
        /// </summary>
        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
                OnGame(g => { });
        }

        /// <summary>Waits up to 300 frames for the condition, read on the game thread.</summary>
        public bool Until(Func<TestGame, bool> condition)
        {
            // Checks once per frame and gives up after 300 frames, so the wait depends on the
            // frame rate, not on a fixed time.
            for (int i = 0; i < 300; i++)
                if (OnGame(condition))
                    return true;
            return false;
        }

        /// <summary>A plan of the test's own, loaded as the viewer loads one.</summary>
        public RPlanLib.RenderPlan LoadPlan(string xml, ContentManager content = null)
        {
            // A new plan object, apart from the one MainGame draws each frame.
            RPlanLib.RenderPlan plan = new RPlanLib.RenderPlan();
            plan.Initialize(GraphicsDevice);
            // The error log is the failure message, so a failed load shows why. content falls back
            // to the game's own ContentManager.
            Assert.True(plan.LoadPlanFromFile(Plans.Write(xml), content ?? Content, GraphicsDevice), plan.ErrorLog.ToString());
            return plan;
        }

        /// <summary>
        /// Draws one plan frame outside the game's clock: total time is zero and elapsed is the
        /// given seconds, so each test sets its own frame length.
        /// </summary>
        public static void Frame(RPlanLib.RenderPlan plan, double seconds) =>
            plan.Draw(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(seconds)));

        /// <summary>
        /// Copies a named render target back to the CPU; the pixel at column x, row y sits at index
        /// y * Width + x.
        /// </summary>
        public static Color[] Pixels(RPlanLib.RenderPlan plan, string buffer)
        {
            RenderTarget2D target = plan.BufferMgr.RenderTarget[buffer];
            Color[] pixels = new Color[target.Width * target.Height];
            target.GetData(pixels);
            return pixels;
        }

        protected override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);
            // Runs every job queued so far, including any queued while the loop is running.
            while (work.TryDequeue(out Action job))
                job();
        }
    }

    public class GameFixture : IDisposable
    {
        /// <summary>
        /// The window name that xdotool searches for.
        /// </summary>
        public const string Title = "RenderPlanUnderTest";
        public readonly string StartPlan;
        public readonly TestGame Game;
        readonly Thread loop;

        /// <summary>
        /// The game is built and run on the loop thread; the constructor gets it back through
        /// created.
        /// </summary>
        public GameFixture()
        {
            StartPlan = Plans.Write(Plans.Sparks);
            TaskCompletionSource<TestGame> created = new TaskCompletionSource<TestGame>();
            loop = new Thread(() =>
            {
                using (TestGame game = new TestGame { PlanFilename = StartPlan })
                {
                    // Hands the game back before Run, because Run blocks until Exit is called.
                    created.SetResult(game);
                    game.Window.Title = Title;
                    game.Run();
                }
            });
            loop.Start();
            // Blocks until the loop thread has created the game.
            Game = created.Task.Result;
            // Two frames make sure Draw is running and emptying the queue before any test begins.
            Game.Frames(2);
        }

        public void Dispose()
        {
            // Exit is called on the game thread; Join then waits up to 10 seconds for Run to
            // return and the using block to dispose the game.
            Game.OnGame(g => g.Exit());
            loop.Join(TimeSpan.FromSeconds(10));
        }

        /// <summary>Runs xdotool against the game's window, which it focuses first.</summary>
        public void XDo(string args)
        {
            // windowfocus --sync waits until the window has focus before the commands in args run;
            // a nonzero exit code fails the test.
            using (Process xdotool = Process.Start("xdotool", "search --name " + Title + " windowfocus --sync " + args))
            {
                xdotool.WaitForExit();
                Assert.Equal(0, xdotool.ExitCode);
            }
            // Three frames pass so that Update can see the input before the caller goes on.
            Game.Frames(3);
        }

        /// <summary>Holds a key for some frames, so that the game's Update sees it down.</summary>
        public void Press(string key)
        {
            // Each XDo waits three frames, so the key stays down through the frames between
            // keydown and keyup.
            XDo("keydown " + key);
            XDo("keyup " + key);
        }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }

    /// <summary>Plan files written by the tests.</summary>
    public static class Plans
    {
        /// <summary>
        /// One temp folder for the run, created the first time Plans is used.
        /// </summary>
        static readonly string Folder = Directory.CreateTempSubdirectory("renderplan").FullName;
        static int count;

        /// <summary>
        /// The plan the fixture's game starts with. It emits sparks, builds a particle mesh from
        /// them and draws that mesh with a plain standard material.
        /// </summary>
        public const string Sparks = @"<RenderPlan>
  <Objects>
    <RPParticleSystem name='Sparks'>
      <EmitSteps><RPBasicEmitStep EmitRate='60' EmitLifetime='2' EmitSpeed='2' EmitRadius='0.2' EmitPosVar='1' /></EmitSteps>
      <SimSteps><RPBasicSimStep /></SimSteps>
      <CleanSteps><RPBasicCleanStep /></CleanSteps>
    </RPParticleSystem>
    <RPParticleMesh name='SparkMesh' sim='Sparks' />
  </Objects>
  <Materials><RPStandardMaterial name='Plain' /></Materials>
  <RenderSteps>
    <RPUpdateObjectStep object='Sparks' />
    <RPUpdateObjectStep object='SparkMesh' />
    <RPDrawDynamicMesh mesh='SparkMesh' material='Plain' />
  </RenderSteps>
</RenderPlan>";

        public static string Write(string xml)
        {
            // Interlocked numbering gives each call its own file name, so an earlier plan file is
            // not overwritten.
            string path = Path.Combine(Folder, "plan" + Interlocked.Increment(ref count) + ".xml");
            File.WriteAllText(path, xml);
            return path;
        }
    }
}
