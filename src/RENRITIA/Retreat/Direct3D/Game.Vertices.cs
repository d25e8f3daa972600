using System.Drawing;

using Microsoft.DirectX.Direct3D;

namespace RENRITIA.Retreat.Direct3D
{
    public partial class Game
    {
        protected VertexBuffer CreateVertexBuffer(Device device)
        {
            // Pre-transformed vertices are in window pixels, listed clockwise; the triangle lies
            // inside the default window's client area. A managed buffer keeps them across a reset.
            int color = Color.Red.ToArgb();
            CustomVertex.TransformedColored[] triangle =
            {
                new CustomVertex.TransformedColored(150, 50, 0.5f, 1, color),
                new CustomVertex.TransformedColored(250, 230, 0.5f, 1, color),
                new CustomVertex.TransformedColored(50, 230, 0.5f, 1, color),
            };

            VertexBuffer buffer = new VertexBuffer(typeof(CustomVertex.TransformedColored), triangle.Length,
                device, Usage.None, CustomVertex.TransformedColored.Format, Pool.Managed);
            buffer.SetData(triangle, 0, LockFlags.None);

            device.VertexFormat = CustomVertex.TransformedColored.Format;
            return buffer;
        }
    }
}
