// Plain stand-in for Managed DirectX 9 (Microsoft.DirectX and Microsoft.DirectX.Direct3D), which
// needs Windows' native Direct3D and is served by no registry. It is not a renderer: it holds only
// the members that the two programs call and draws flat shapes with GDI+ on the device's control.
// Lighting, depth test and culling are not done; the states that ask for them are only kept.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.DirectX
{
    /// <summary>
    /// Unlike Managed DirectX, where Matrix is a struct of sixteen floats and default(Matrix) is
    /// all zeros, this stub keeps its values in an array, so a default Matrix holds null and Apply
    /// on it throws.
    /// </summary>
    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float valueX, float valueY, float valueZ)
        {
            X = valueX;
            Y = valueY;
            Z = valueZ;
        }
    }

    // Row-vector matrices, left-handed, as Direct3D uses them.
    public struct Matrix
    {
        float[] m;

        Matrix(params float[] rows)
        {
            m = rows;
        }

        public static Matrix Identity
        {
            get { return Translation(0, 0, 0); }
        }

        public static Matrix Translation(float offsetX, float offsetY, float offsetZ)
        {
            return new Matrix(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, offsetX, offsetY, offsetZ, 1);
        }

        public static Matrix LookAtLH(Vector3 cameraPosition, Vector3 cameraTarget, Vector3 cameraUpVector)
        {
            Vector3 z = Normalize(new Vector3(cameraTarget.X - cameraPosition.X,
                cameraTarget.Y - cameraPosition.Y, cameraTarget.Z - cameraPosition.Z));
            Vector3 x = Normalize(Cross(cameraUpVector, z));
            Vector3 y = Cross(z, x);
            return new Matrix(x.X, y.X, z.X, 0, x.Y, y.Y, z.Y, 0, x.Z, y.Z, z.Z, 0,
                -Dot(x, cameraPosition), -Dot(y, cameraPosition), -Dot(z, cameraPosition), 1);
        }

        public static Matrix PerspectiveFovLH(float fieldOfViewY, float aspectRatio, float znearPlane, float zfarPlane)
        {
            float h = 1 / (float)Math.Tan(fieldOfViewY / 2);
            float q = zfarPlane / (zfarPlane - znearPlane);
            return new Matrix(h / aspectRatio, 0, 0, 0, 0, h, 0, 0, 0, 0, q, 1, 0, 0, -znearPlane * q, 0);
        }

        // The row vector (x, y, z, 1) times this matrix.
        internal float[] Apply(float x, float y, float z)
        {
            float[] v = new float[4];
            for (int c = 0; c < 4; c++)
                v[c] = x * m[c] + y * m[4 + c] + z * m[8 + c] + m[12 + c];
            return v;
        }

        static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        static float Dot(Vector3 a, Vector3 b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        static Vector3 Normalize(Vector3 v)
        {
            float length = (float)Math.Sqrt(Dot(v, v));
            return new Vector3(v.X / length, v.Y / length, v.Z / length);
        }
    }
}

namespace Microsoft.DirectX.Direct3D
{
    public enum DeviceType { Hardware }
    public enum CreateFlags { SoftwareVertexProcessing }
    public enum SwapEffect { Discard }
    public enum DepthFormat { D16 }
    [Flags] public enum ClearFlags { Target = 1, ZBuffer = 2 }
    public enum PrimitiveType { TriangleList }
    public enum LightType { Directional }
    public enum Cull { Clockwise }
    public enum FillMode { Solid }
    public enum MeshFlags { OptimizeVertexCache }
    public enum Usage { None }
    public enum Pool { Managed }
    public enum LockFlags { None }
    [Flags] public enum VertexFormats { Transformed = 1, Diffuse = 2 }
    public enum ResultCode { Success, DeviceLost, DeviceNotReset }

    public class DeviceLostException : Exception
    {
    }

    public class PresentParameters
    {
        public bool Windowed;
        public SwapEffect SwapEffect;
        public bool EnableAutoDepthStencil;
        public DepthFormat AutoDepthStencilFormat;
    }

    public class RenderStates
    {
        public bool ZBufferEnable, Lighting, SpecularEnable;
        public Color Ambient;
        public Cull CullMode;
        public FillMode FillMode;
    }

    public class Light
    {
        public Color Diffuse;
        public LightType Type;
        public Vector3 Direction;
        public bool Enabled;

        /// <summary>
        /// Commit does nothing here, whereas Managed DirectX passes the light's settings to the
        /// device; this stub applies no lighting in any case.
        /// </summary>
        public void Commit()
        {
        }
    }

    public struct Material
    {
        public Color Ambient, Diffuse, Specular;
        public float SpecularSharpness;
    }

    public class Transforms
    {
        public Matrix World = Matrix.Identity, View = Matrix.Identity, Projection = Matrix.Identity;
    }

    public class CustomVertex
    {
        public struct TransformedColored
        {
            public const VertexFormats Format = VertexFormats.Transformed | VertexFormats.Diffuse;
            public float X, Y, Z, Rhw;
            public int Color;

            public TransformedColored(float xvalue, float yvalue, float zvalue, float rhwvalue, int c)
            {
                X = xvalue;
                Y = yvalue;
                Z = zvalue;
                Rhw = rhwvalue;
                Color = c;
            }
        }
    }

    public class VertexBuffer
    {
        internal object data;

        public VertexBuffer(Type typeVertexType, int numVerts, Device device, Usage usage,
            VertexFormats vertexFormat, Pool pool)
        {
        }

        /// <summary>
        /// Keeps a reference to the given array and ignores the offset, whereas Managed DirectX
        /// copies the vertices into the buffer's memory. A later change to the array therefore
        /// shows in the next draw.
        /// </summary>
        public void SetData(object data, int lockAtOffset, LockFlags flags)
        {
            this.data = data;
        }
    }

    public struct AttributeRange
    {
    }

    // A sphere drawn as a filled circle of its radius: one subset, nothing to optimise.
    public class Mesh
    {
        Device device;
        float radius;
        public int NumberFaces;

        public static Mesh Sphere(Device device, float radius, int slices, int stacks)
        {
            return new Mesh { device = device, radius = radius, NumberFaces = 2 * slices * (stacks - 1) };
        }

        /// <summary>
        /// Leaves the adjacency array as it is, whereas Managed DirectX fills it with three
        /// neighbouring face indices per face.
        /// </summary>
        public void GenerateAdjacency(float epsilon, int[] adjacency)
        {
        }

        public void OptimizeInPlace(MeshFlags flags, int[] adjacencyIn)
        {
        }

        public AttributeRange[] GetAttributeTable()
        {
            return new AttributeRange[1];
        }

        public void ComputeNormals()
        {
        }

        /// <summary>
        /// Ignores the attribute id and draws the single circle for any subset.
        /// </summary>
        public void DrawSubset(int attributeID)
        {
            device.DrawSphere(radius);
        }

        public void Dispose()
        {
        }
    }

    // Draws each frame into a bitmap of the control's client size; Present shows it on the control.
    public class Device : IDisposable
    {
        Control control;
        Bitmap frame;
        Graphics canvas;
        VertexBuffer stream;
        bool lost;

        public VertexFormats VertexFormat;
        public Material Material;
        public readonly RenderStates RenderState = new RenderStates();
        public readonly Light[] Lights = { new Light() };
        public readonly Transforms Transform = new Transforms();

        public event EventHandler DeviceReset;
        public event EventHandler DeviceLost;

        public Device(int adapter, DeviceType deviceType, Control renderWindow, CreateFlags behaviorFlags,
            params PresentParameters[] presentationParameters)
        {
            control = renderWindow;
        }

        // Called only by tests: nothing else loses the device.
        public void LoseDevice()
        {
            lost = true;
            if (DeviceLost != null)
                DeviceLost(this, EventArgs.Empty);
        }

        public bool CheckCooperativeLevel(out int result)
        {
            // While lost, this stub reports DeviceNotReset at once. Managed DirectX reports
            // DeviceLost until the device can be reset, and only then DeviceNotReset.
            result = (int)(lost ? ResultCode.DeviceNotReset : ResultCode.Success);
            return !lost;
        }

        public void Reset(params PresentParameters[] presentationParameters)
        {
            lost = false;
            if (DeviceReset != null)
                DeviceReset(this, EventArgs.Empty);
        }

        public void Clear(ClearFlags flags, Color color, float zdepth, int stencil)
        {
            if (frame == null || frame.Size != control.ClientSize)
            {
                Dispose();
                frame = new Bitmap(control.ClientSize.Width, control.ClientSize.Height);
                canvas = Graphics.FromImage(frame);
            }
            // The ZBuffer flag and the depth and stencil values are ignored, since there is no
            // depth buffer; Direct3D clears the depth buffer too.
            if ((flags & ClearFlags.Target) != 0)
                canvas.Clear(color);
        }

        public void BeginScene()
        {
        }

        public void EndScene()
        {
        }

        public void SetStreamSource(int streamNumber, VertexBuffer streamData, int offsetInBytes)
        {
            stream = streamData;
        }

        /// <summary>
        /// Ignores the primitive type, Z and Rhw, and fills each triangle in the colour of its
        /// first vertex. Direct3D by default blends the three vertex colours across the face.
        /// </summary>
        public void DrawPrimitives(PrimitiveType primitiveType, int startVertex, int primitiveCount)
        {
            CustomVertex.TransformedColored[] v = (CustomVertex.TransformedColored[])stream.data;
            for (int i = startVertex; i < startVertex + 3 * primitiveCount; i += 3)
                using (Brush brush = new SolidBrush(Color.FromArgb(v[i].Color)))
                    canvas.FillPolygon(brush, new[] { new PointF(v[i].X, v[i].Y),
                        new PointF(v[i + 1].X, v[i + 1].Y), new PointF(v[i + 2].X, v[i + 2].Y) });
        }

        // The world origin through World x View x Projection, in the material's ambient colour.
        internal void DrawSphere(float radius)
        {
            float[] world = Transform.World.Apply(0, 0, 0);
            float[] view = Transform.View.Apply(world[0], world[1], world[2]);
            PointF center = Project(view[0], view[1], view[2]);
            float r = center.Y - Project(view[0], view[1] + radius, view[2]).Y;
            using (Brush brush = new SolidBrush(Material.Ambient))
                canvas.FillEllipse(brush, center.X - r, center.Y - r, 2 * r, 2 * r);
        }

        PointF Project(float x, float y, float z)
        {
            float[] v = Transform.Projection.Apply(x, y, z);
            return new PointF((v[0] / v[3] + 1) * frame.Width / 2, (1 - v[1] / v[3]) * frame.Height / 2);
        }

        public void Present()
        {
            if (lost)
                throw new DeviceLostException();
            using (Graphics screen = control.CreateGraphics())
                screen.DrawImage(frame, 0, 0);
        }

        public void Dispose()
        {
            if (canvas != null)
                canvas.Dispose();
            if (frame != null)
                frame.Dispose();
        }
    }
}
