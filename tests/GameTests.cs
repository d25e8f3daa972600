using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.DirectX.Direct3D;
using RENRITIA.Retreat.Direct3D;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GameTests
{
    class TestGame : Game
    {
        public void Frame(bool loseDevice)
        {
            InitializeGraphics();
            Screen.Show(this);
            if (loseDevice)
            {
                ((Device)typeof(Game).GetField("device", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this)).LoseDevice();
                Render();
            }
            Render();
        }
    }

    // With a lost device, the first frame fails to present and the next one resets the device and draws.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void RenderDrawsTheTriangleOnBlack(bool loseDevice)
    {
        using (TestGame game = new TestGame())
        {
            game.Frame(loseDevice);
            using (Bitmap shot = Screen.Capture(game))
            {
                Assert.Equal(Color.Red.ToArgb(), shot.GetPixel(150, 150).ToArgb());
                Assert.Equal(Color.Black.ToArgb(), shot.GetPixel(2, 2).ToArgb());
            }
        }
    }
}

static class Screen
{
    // Shows the form and lets the window system map and paint it before anything is drawn on it.
    public static void Show(Form form)
    {
        form.Show();
        for (int i = 0; i < 10; i++)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static Bitmap Capture(Control control)
    {
        Bitmap shot = new Bitmap(control.ClientSize.Width, control.ClientSize.Height);
        using (Graphics g = Graphics.FromImage(shot))
            g.CopyFromScreen(control.PointToScreen(Point.Empty), Point.Empty, shot.Size);
        return shot;
    }
}
