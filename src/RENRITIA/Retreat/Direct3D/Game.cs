/*
 * Opens a window, draws one triangle from a vertex buffer on every pass of a loop until the form
 * is closed, and then disposes the device. InitializeGraphics must run before the loop, since
 * Render uses the device and buffer it creates.
 */
using System.Drawing;
using System.Windows.Forms;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RENRITIA.Retreat.Direct3D
{
    public partial class Game : Form
    {
        Device device;
        VertexBuffer vertices;
        /// <summary>
        /// Kept in a field because Reset needs these same present parameters again after the device
        /// is lost.
        /// </summary>
        PresentParameters info;
        /// <summary>
        /// Set when Present throws DeviceLostException, and cleared only after a successful Reset.
        /// </summary>
        bool deviceLost;

        static void Main()
        {
            Game window = new Game();

            window.InitializeGraphics();
            
            window.Show();

            while(window.Created)
            {
                window.Render();
                // DoEvents processes pending window messages, so closing the form clears Created
                // and ends the loop.
                Application.DoEvents();
            }
            

            window.DisposeGraphics();

        }

        protected bool InitializeGraphics()
        {
            info = new PresentParameters();
            info.Windowed = true;
            info.SwapEffect = SwapEffect.Discard;

            device = new Device(0, DeviceType.Hardware, this, CreateFlags.SoftwareVertexProcessing, info);

            vertices = CreateVertexBuffer(device);

            return true;
        }

        protected void Render()
        {
            // A lost device draws nothing until it can be reset. Reset returns every device state to
            // its default, the vertex format too.
            if (deviceLost)
            {
                int coopLevel;
                device.CheckCooperativeLevel(out coopLevel);
                // Only DeviceNotReset allows a reset; any other result skips this frame and checks
                // again on the next one.
                if ((ResultCode)coopLevel != ResultCode.DeviceNotReset)
                    return;
                try
                {
                    device.Reset(info);
                }
                catch (DeviceLostException)
                {
                    // The device was lost again, so the flag stays set and the reset is retried
                    // next frame.
                    return;
                }
                device.VertexFormat = CustomVertex.TransformedColored.Format;
                deviceLost = false;
            }

            device.Clear(ClearFlags.Target, Color.Black, 1.0f, 0);
            device.BeginScene();

            device.SetStreamSource(0, vertices, 0);
            // A triangle list with a primitive count of 1 reads three vertices, starting at index
            // 0.
            device.DrawPrimitives(PrimitiveType.TriangleList, 0, 1);

            device.EndScene();
            try
            {
                device.Present();
            }
            catch (DeviceLostException)
            {
                deviceLost = true;
            }
        }

        protected void DisposeGraphics()
        {
            device.Dispose();
        }
    }
}
