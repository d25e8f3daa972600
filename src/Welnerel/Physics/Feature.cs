/*
 * Simulates a cloud of particles and draws each one as a small lit sphere in a Direct3D window.
 * Main builds the form and device, seeds rand, then calls InitPhysics, which needs rand already
 * set. It then loops Render and DoEvents while the form exists. Each Render runs one DoPhysics
 * step before drawing, so the simulation speed follows the frame rate. Particles interact only
 * with those found in the spatial hash buckets around them, and the buckets are rebuilt after
 * every step. Mouse buttons toggle the force terms used by DoPhysics.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace Welnerel.Physics
{
	public class Feature : Form
	{
		public Random rand;
		
		private Device device;
		private Mesh mesh;
		private int numSubSets;
		private bool deviceLost;
		private static float alpha = 0.0f;
		
		/// <summary>
		/// One queue per hash bucket, indexed by SpatialHash; its length of 11213 must match N
		/// there and the loops in InitPhysics and DoPhysics.
		/// </summary>
		public Queue[] spatial;
		public ArrayList tropfen;
		/// <summary>
		/// Used only as the initial capacity of tropfen; InitPhysics adds 9*10*9 = 810 particles.
		/// </summary>
		public static int AnzahlTropfen = 2000;
		

		public bool gravitation = false;
		public bool pointdamping = false;
		public bool springdamping = true;
		
		

		
		[STAThread]
		static void Main() 
		{
			Feature form = new Feature();
			form.Text = "Creating a Mesh";
			form.InitializeGraphics();
			form.Show();
			form.rand = new Random();
			
			form.InitPhysics();

			
			form.Width = 640;
			form.Height = 480;
			form.MouseDown += new MouseEventHandler(form.MyMouseDown);
			
			while (form.Created)
			{
				form.Render();
				Application.DoEvents();
			}
		}
		
		
		
		/// <summary>
		/// Left toggles gravity, right toggles per-particle velocity damping and middle toggles
		/// spring damping; the new state is printed to the console.
		/// </summary>
		private void MyMouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (e.Button == System.Windows.Forms.MouseButtons.Left)
			{
				gravitation = !gravitation;
			}
			
			if (e.Button == System.Windows.Forms.MouseButtons.Right)
			{
				pointdamping = !pointdamping;
			}
			
			if (e.Button == System.Windows.Forms.MouseButtons.Middle)
			{
				springdamping = !springdamping;
			}
			
			Console.WriteLine("graviation: " + gravitation
			+ " point damping:" + pointdamping + " spring damping:" + springdamping);
			
		
		}
		
		public class Wasser
		{
			public double x;
			public double y;
			public double z;
			public double mass;
			public double diameter;
			
			/// <summary>
			/// Chains to the full constructor with mass .001 and diameter .01.
			/// </summary>
			public Wasser(double x, double y, double z) : this(x,y,z,.001,0.01)
			{
			}
			
			public double vx = 0;
			public double vy = 0;
			public double vz = 0;
		
			public Wasser(double x, double y, double z, double mass, double diameter)
			{
				this.x = x;
				this.y = y;
				this.z = z;
				this.mass = mass;
				this.diameter = diameter;
			}
			
			/// <summary>
			/// Particles whose coordinates floor to the same unit cell share a hash code, the same
			/// value used as their bucket index.
			/// </summary>
			public override int GetHashCode()
			{
				return SpatialHash(x, y, z);
			}
			
		}
		
		/// <summary>
		/// Maps a point to one of 11213 buckets. Flooring makes each cell one unit wide, on both
		/// sides of zero too. The products wrap on overflow in the
		/// default unchecked context, and Math.Abs folds the possibly negative remainder, giving
		/// 0..11212.
		/// </summary>
		public static int SpatialHash(double x, double y, double z)
		{
			int px, py, pz;
			
			int big1 = 95707649;
			int big2 = 67475521;
			int big3 = 15486013;		
			int N = 11213;
			
			px = (int)Math.Floor(x);
			py = (int)Math.Floor(y);
			pz = (int)Math.Floor(z);
			
			// Example: point (1.5, 0.2, 0.7) floors to (1,0,0), so the XOR is 95707649, and
			// 95707649 % 11213 = 4694 is its bucket.
			return Math.Abs( ((px * big1) ^ (py * big2) ^ (pz * big3)) %  N);

		}
		
		/// <summary>
		/// The handlers are hooked so that a device reset re-runs SetupDevice. pres is filled here
		/// and reused by AttemptRecovery.
		/// </summary>
		protected bool InitializeGraphics()
		{
			pres.Windowed=true;
			pres.SwapEffect=SwapEffect.Discard;
			pres.EnableAutoDepthStencil= true;
			pres.AutoDepthStencilFormat= DepthFormat.D16;
			
			device = new Device(0,
			                    DeviceType.Hardware ,this,
			                    CreateFlags.SoftwareVertexProcessing,pres);
			
			device.DeviceReset += new EventHandler(OnDeviceReset);
			device.DeviceLost += new EventHandler(OnDeviceLost);
			
			SetupDevice();
			return true;
		}

		protected void OnDeviceReset(object sender, EventArgs e)
		{
			SetupDevice();
		}
		
		protected void OnDeviceLost(object sender, EventArgs e)
		{
			// Scene can't be restored until a bit later
		}
		
		protected void SetupDevice()
		{
			SetupLights();
			device.RenderState.ZBufferEnable = true;
			
			CreateObjects(device);
			
		}
		
		protected void SetupLights()
		{
			device.RenderState.Lighting = true;
			device.Lights[0].Diffuse = Color.White;
			device.Lights[0].Type = Microsoft.DirectX.Direct3D.LightType.Directional;
			device.Lights[0].Direction = new Vector3(-1, -1, -1);
			device.Lights[0].Commit();

			device.Lights[0].Enabled = true;
			device.RenderState.Ambient = Color.FromArgb(0x80, 0x80, 0x80);
			
		}
		
		protected void SetupMaterials(Color color)
		{
			Microsoft.DirectX.Direct3D.Material material
				= new Microsoft.DirectX.Direct3D.Material();
			
			material.Ambient = color;
			material.Diffuse = Color.White;
			material.Specular = Color.White;
			material.SpecularSharpness = 25;
			
			device.Material = material;
			device.RenderState.SpecularEnable = true;
			
		}
		
		/// <summary>
		/// numSubSets counts the attribute table entries, and Render draws every one of them for
		/// each particle.
		/// </summary>
		protected void CreateObjects(Device device)
		{
			// A reset recreates the mesh, so the one it replaces is released first.
			if(mesh != null)
				mesh.Dispose();
			mesh = Mesh.Sphere(device, 0.1f, 7, 7);
			int[] adj = new int[mesh.NumberFaces * 10];
			mesh.GenerateAdjacency(0.01f, adj);
			mesh.OptimizeInPlace(MeshFlags.OptimizeVertexCache,adj);
			numSubSets = mesh.GetAttributeTable().Length;
			
			mesh.ComputeNormals();
		}
		
		protected void SetupMatrices()
		{
			// The camera sits 1000 units back with a field of view of only pi/400 radians, so the
			// cloud fills the view with little perspective. Near 90 and far 1100 bracket that
			// distance.
			device.Transform.View = Matrix.LookAtLH(new Vector3(0, 0.5f, -1000f),
				new Vector3(0, 0.5f, 0),
				new Vector3(0, 1, 0));
			
			device.Transform.Projection = Matrix.PerspectiveFovLH((float)Math.PI / 400,
				(float)Width / Height, 90, 1100.0f);
		}
		
		/// <summary>
		/// While the device is lost, nothing is drawn and the physics does not advance. A
		/// DeviceLostException from Present sets the flag, and the next frame tries recovery.
		/// </summary>
		protected void Render()
		{
			if(deviceLost)
				AttemptRecovery();
			
			if(deviceLost) return;
			
			device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, Color.Black, 1.0f, 0);
			
			device.BeginScene();
			
			SetupMatrices();
			SetupLights();
			device.RenderState.CullMode = Cull.Clockwise;
			device.RenderState.FillMode = FillMode.Solid;
			
			
			SetupMaterials(Color.Blue);
			
			
			alpha += 0.01f;
			
			DoPhysics();
			for(int i=0; i< tropfen.Count; i++)
			{
				Wasser w = (Wasser)tropfen[i];
				
				// Simulation units are scaled by 0.4 for display.
				device.Transform.World = Matrix.Translation((float)w.x * .4f, (float)w.y * .4f, (float)w.z * .4f);
				for(int j=0; j<numSubSets; j++)
					mesh.DrawSubset(j);
			}
			
			device.EndScene();
			
			try
			{
				device.Present();
			}
			catch(DeviceLostException)
			{
				deviceLost=true;
			}
		}
		
		/// <summary>
		/// If the device is still lost, it waits for a later frame. If it only needs a reset, Reset
		/// fires DeviceReset, which recreates lights and mesh. A failed Reset leaves deviceLost
		/// true, so it is retried.
		/// </summary>
		protected void AttemptRecovery()
		{
			int coopLevel;
			
			device.CheckCooperativeLevel(out coopLevel);
			ResultCode rescode = (ResultCode)coopLevel;
			
			if(rescode == ResultCode.DeviceLost)
			{
				return;
			}
			
			if(rescode == ResultCode.DeviceNotReset)
			{
				try
				{
					device.Reset(pres);
					deviceLost=false;
				}
				catch(DeviceLostException)
				{
				}
			}
			
		}
		
		
		private PresentParameters pres = new PresentParameters();
		
		/// <summary>
		/// Lays out a 9x10x9 grid with spacing 0.8: x and z run from -3.2 to 3.2, and y from 0 to
		/// 7.2. Each velocity component is (0..99 - 50)/500, so it falls between -0.1 and 0.098.
		/// </summary>
		public void InitPhysics()
		{
			spatial = new Queue[11213];
			
			for(int i =0; i<11213; i++)
				spatial[i] = new Queue();
			
			tropfen = new ArrayList(AnzahlTropfen);
			
			Wasser w;
			
			for(int x=-4; x<5; x++)
			{
				for(int y =0; y<10; y++)
				{
					for(int z =-4; z<5; z++)
					{
						w = new Wasser(x*.8, y*.8, z*.8);
						w.vx = (rand.Next(100)-50)/500.0;
						w.vy = (rand.Next(100)-50)/500.0;
						w.vz = (rand.Next(100)-50)/500.0;
						
						tropfen.Add(w);
						
						spatial[SpatialHash(w.x, w.y, w.z)].Enqueue(w);
						
					}
				}
			}
			
		}
		
		/// <summary>
		/// Neighbour offset of one unit, equal to the cell width in SpatialHash, so the 27
		/// looked-up cells surround the particle's own cell.
		/// </summary>
		double boxsize = 1.0;
		
		/// <summary>
		/// Each particle moves first, then reads forces from the 27 buckets around its new
		/// position. The buckets still hold the last step's placement, while particles earlier in
		/// the list already have updated positions.
		/// </summary>
		public void DoPhysics()
		{
			double dt = 0.01;
			double tempdist, dist;
			double bra;
			Queue boxinhalt;
			
			foreach(Wasser teilchen in tropfen)
			{
				teilchen.x += teilchen.vx * dt;
				teilchen.y += teilchen.vy * dt;
				teilchen.z += teilchen.vz * dt;
				
				for(int x = -1; x <= 1; x++)
					for(int y = -1; y <= 1; y++)
						for(int z = -1; z <= 1; z += 1)
						{
							// Flooring inside SpatialHash turns a one-unit offset into the
							// adjacent cell.
							boxinhalt = spatial[SpatialHash(teilchen.x + x*boxsize, teilchen.y + y*boxsize, teilchen.z + z*boxsize)];
							
							foreach(Wasser teilchen2 in boxinhalt)
							{
								tempdist = (teilchen.x - teilchen2.x) *
									(teilchen.x - teilchen2.x) +
										(teilchen.y - teilchen2.y) *
											(teilchen.y - teilchen2.y) +
												(teilchen.z  - teilchen2.z) *
													(teilchen.z - teilchen2.z);
								dist = Math.Sqrt(tempdist);
								
								// Skips the particle itself and any particle at exactly the same
								// point, avoiding a division by zero.
								if(tempdist != 0) 
								{
									
									// Relative velocity projected on the separation. For
									// approaching particles the dot product is negative, so bra is
									// positive and pushes them apart.
									if(springdamping)
										bra =   -.3/dist *  ( (teilchen2.vx - teilchen.vx) * (teilchen2.x - teilchen.x) + 
										                     (teilchen2.vy - teilchen.vy) * (teilchen2.y - teilchen.y) + 
										                     (teilchen2.vz - teilchen.vz) * (teilchen2.z - teilchen.z));
									else bra = 0;
									
									// 1/d^4 - 1/d^2 is zero at distance 1. At d=0.5 it gives
									// 16-4=12, which pushes the pair apart along teilchen minus
									// teilchen2. At d=2 it gives 0.0625-0.25=-0.1875, which pulls
									// them together.
									double attraction = bra + 1/(tempdist * tempdist) - 1/tempdist;
									
									teilchen.vx += attraction/100 * (teilchen.x - teilchen2.x) / dist;
									teilchen.vy += attraction/100 * (teilchen.y - teilchen2.y) / dist;
									teilchen.vz += attraction/100 * (teilchen.z - teilchen2.z) / dist;
								}
								
								
							}
						}
				// Each velocity component is clamped to plus or minus 20 after gravity, which
				// takes 1 from vy per step.
				double damp = 20;
				

				if(gravitation) teilchen.vy -= 1;
				if(teilchen.vx > damp) teilchen.vx = damp;
				if(teilchen.vy > damp) teilchen.vy = damp;
				if(teilchen.vz > damp) teilchen.vz = damp;
				
				if(teilchen.vx < -damp) teilchen.vx = -damp;
				if(teilchen.vy < -damp) teilchen.vy = -damp;
				if(teilchen.vz < -damp) teilchen.vz = -damp;
				
				if(pointdamping)
				{
					teilchen.vx *= 0.97;
					teilchen.vy *= 0.97;
					teilchen.vz *= 0.97;
				}
				
				// Walls only reverse velocity once a particle is past them. There is a floor at
				// y=-2 and sides at x,z = plus or minus 6, with no upper bound on y.
				if(teilchen.y < -2) teilchen.vy = - teilchen.vy;
				if(teilchen.x < -6) teilchen.vx = - teilchen.vx;
				if(teilchen.x > 6) teilchen.vx = - teilchen.vx;
				
				if(teilchen.z < -6) teilchen.vz = - teilchen.vz;
				if(teilchen.z > 6) teilchen.vz = - teilchen.vz;
			}
			
			// The grid is emptied and refilled from the final positions, so the next step's
			// neighbour lookups see this step's motion.
			for(int i =0; i<11213; i++)
				spatial[i].Clear();
			
			foreach(Wasser teilchen in tropfen)
				spatial[SpatialHash(teilchen.x, teilchen.y, teilchen.z)].Enqueue(teilchen);
		}
	}
}
