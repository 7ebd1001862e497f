/*
 * Holds the renderer's shared state: the device, content, frame time, named objects and materials,
 * and an ordered list of steps, all loaded from an XML plan. Loading starts a file watcher, whose
 * handler only records the request; Draw then reloads once its steps have run. Each Draw scales
 * the frame time by TimeScale and runs the steps in plan order, with steps reading and changing
 * View and Projection as they go.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace RPlanLib
{
    public class RenderPlan
    {
        public GraphicsDevice Device;
		public ContentManager Content;
        public GameTime Time;
		/// <summary>
		/// Multiplies each frame's elapsed ticks; for example, 0.5 turns a 16 ms frame into 8 ms
		/// for every step.
		/// </summary>
		public double TimeScale = 1.0;

        public string ContentPath = "";

        public Dictionary<string, RPBaseObject> Objects;
        public Dictionary<string, RPBaseMaterial> Materials; 
        public List<RPBaseStep> Steps = new List<RPBaseStep>();

        public RPBufferManager BufferMgr = new RPBufferManager();
        
        public StringBuilder ErrorLog = new StringBuilder();
        
        public FileSystemWatcher Watcher;
        /// <summary>
        /// Written by the watcher's event thread and read by Draw.
        /// </summary>
        public bool ReloadRequested = false;
        public string ReloadRequest = "";

        public Matrix View;
        public Matrix Projection;

		public bool Initialize(GraphicsDevice device)
		{
			// Default camera at (-7, 7, 0), looking at the origin with Z up.
			View = Matrix.CreateLookAt(new Vector3(-7.0f, 7.0f, 0.0f), Vector3.Zero, Vector3.UnitZ);
			// CreatePerspective takes the view width and height at the near plane, so this is
			// aspect-ratio by 1 at distance 1, with far plane 1000.
			Projection = Matrix.CreatePerspective(device.DisplayMode.AspectRatio, 1.0f, 1.0f, 1000);
			Device = device;
			Time = new GameTime();
			return true;
		}

		public bool LoadPlanFromFile(string filename, ContentManager mgr, GraphicsDevice device)
		{
			Content = mgr;
        	// Watches only this file name, in its own directory.
        	Watcher = new FileSystemWatcher(Path.GetDirectoryName(filename), Path.GetFileName(filename));
        	Watcher.Changed += new FileSystemEventHandler(this.ReloadPlanHandler);
        	Watcher.EnableRaisingEvents = true;
            return ReloadPlanFromFile(filename);
		}

		/// <summary>
		/// Runs on the watcher's thread, so it only records the path, and the reload happens on the
		/// render thread in Draw.
		/// </summary>
		public void ReloadPlanHandler(Object sender, FileSystemEventArgs e)
    	{
        	ReloadRequest = e.FullPath;
	        ReloadRequested = true;
    	}
	
		public bool ReloadPlanFromFile(string filename)
		{
            XmlDocument doc = new XmlDocument();
            bool tryRead = true;
            int tries = 0;
            // The file can still be locked by the editor that just saved it, so IO errors are
            // retried for about a second; a file that stays unreadable, or is not a whole plan,
            // fails the load and leaves the current plan as it is.
            while (tryRead)
            {
                try
                {
                    doc.Load(filename);
                    tryRead = false;
                }
                catch (IOException)
                {
                    if (++tries >= 50)
                    {
                        ErrorLog.Append("Couldn't read plan file \"" + filename + "\"");
                        return false;
                    }
                    System.Threading.Thread.Sleep(20);
                }
                catch (XmlException e)
                {
                    // Malformed XML is not retried, since rereading the same bytes would fail
                    // again.
                    ErrorLog.Append(e.Message);
                    return false;
                }
            }

            XmlNode RenderPlan = doc["RenderPlan"];
            if (RenderPlan == null)
            {
                ErrorLog.Append("Couldn't find root node \"RenderPlan\"");
                return false;
            }
            Objects = new Dictionary<string, RPBaseObject>();
            Materials = new Dictionary<string, RPBaseMaterial>();
            Steps = new List<RPBaseStep>();

            XmlNode ObjectList = RenderPlan["Objects"];
            if (ObjectList == null)
            {
                ErrorLog.Append("Couldn't find object list node \"Objects\"");
                return false;
            }
            XmlNode MaterialList = RenderPlan["Materials"];
            if (MaterialList == null)
            {
                ErrorLog.Append("Couldn't find material list node \"Materials\"");
                return false;
            }
            XmlNode RenderSteps = RenderPlan["RenderSteps"];
            if (RenderSteps == null)
            {
                ErrorLog.Append("Couldn't find steps list node \"RenderSteps\"");
                return false;
            }
            // Buffers is optional and is passed to the buffer manager even when absent.
            XmlNode BufferList = RenderPlan["Buffers"];

            // Objects is filled as each one loads, so an object can only look up objects listed
            // before it.
            foreach(XmlNode child in ObjectList.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Element)
                {
                    continue;
                }
                Type childType = Type.GetType(child.LocalName);
                if (childType == null)
                {
                    childType = Type.GetType("RPlanLib." + child.LocalName);
                    if (childType == null)
                    {
                        childType = Type.GetType("RPlanLib.ParticleSystem." + child.LocalName);
                        if (childType == null)
                        {
                            continue;
                        }
                    }
                }
                RPBaseObject obj = Activator.CreateInstance(childType) as RPBaseObject;
                if( obj != null && obj.LoadContent(this, child) )
                {
                    // Keyed by the object's own Name; a later object with the same name replaces
                    // the earlier one.
                    Objects[obj.Name] = obj;
                }
            }

            foreach(XmlNode child in MaterialList.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Element)
                {
                    continue;
                }
                Type childType = Type.GetType(child.LocalName);
                if (childType == null)
                {
                    childType = Type.GetType("RPlanLib." + child.LocalName);
                    if (childType == null)
                    {
                        // Materials fall back to RPlanLib.Materials, not RPlanLib.ParticleSystem.
                        childType = Type.GetType("RPlanLib.Materials." + child.LocalName);
                        if (childType == null)
                        {
                            continue;
                        }
                    }
                }
                RPBaseMaterial mtl = Activator.CreateInstance(childType) as RPBaseMaterial;
                if (mtl != null && mtl.LoadContent(this, child))
                {
                    Materials[mtl.Name] = mtl;
                }
            }

            foreach (XmlNode child in RenderSteps.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Element)
                {
                    continue;
                }
                Type childType = Type.GetType(child.LocalName);
                if (childType == null)
                {
                    childType = Type.GetType("RPlanLib." + child.LocalName);
                    if (childType == null)
                    {
                        childType = Type.GetType("RPlanLib.ParticleSystem." + child.LocalName);
                        if (childType == null)
                        {
                            continue;
                        }
                    }
                }
                RPBaseStep stp = Activator.CreateInstance(childType) as RPBaseStep;
                if (stp != null && stp.LoadContent(this, child))
                {
                    Steps.Add(stp);
                }
            }

            // Buffers are set up after the steps have loaded, before the first Draw uses them.
            BufferMgr.InitBuffers(this, BufferList);

            return true;
        }
		
		public void Draw(GameTime time)
		{
            TimeSpan newElapsed = new TimeSpan((long)(time.ElapsedGameTime.Ticks * TimeScale));
            // The total adds the previous frame's already-scaled elapsed time, so TotalGameTime
            // runs at scaled speed and one frame behind.
            TimeSpan newTotal = new TimeSpan(Time.TotalGameTime.Ticks + Time.ElapsedGameTime.Ticks);

            Time = new GameTime(newTotal, newElapsed);
            
            // Steps run in document order, and each sees the matrix and render-target state left
            // by the one before it.
            foreach (RPBaseStep step in Steps)
            {
                step.Update(this);
            }

            if (ReloadRequested)
            {
                // Reloading after the steps have run keeps the collections from being replaced
                // while they are being enumerated. The request is cleared first, so a change made
                // during the reload asks for another one.
                ReloadRequested = false;
                ReloadPlanFromFile(ReloadRequest);
            }

		}	

        /// <summary>
        /// Maps a world point to back-buffer pixels, with Y pointing down; for example, NDC (0.25,
        /// 0.25) on an 800x600 buffer gives pixel (500, 225). The depth value is computed but not
        /// returned.
        /// </summary>
        public Vector2 Project(Vector3 initial)
        {
            // The Vector3 is taken with W = 1, so the view's translation applies; W carries the
            // depth used for the perspective divide below.
            Vector4 projected = Vector4.Transform(initial, View);
            projected = Vector4.Transform(projected, Projection);

            projected.X = (projected.X / projected.W * 0.5f + 0.5f) * Device.PresentationParameters.BackBufferWidth;
            projected.Y = (-projected.Y / projected.W * 0.5f + 0.5f) * Device.PresentationParameters.BackBufferHeight;
            projected.Z = projected.Z * (1.0f / projected.W);
            return new Vector2(projected.X, projected.Y);
        }
	}
}
