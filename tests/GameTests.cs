using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using RENRITIA.Retreat.Direct3D;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GameTests
{
    class TestGame : Game
    {
        public void Frame()
        {
            InitializeGraphics();
            Screen.Show(this);
            Render();
        }
    }

    [Fact]
    public void RenderDrawsTheTriangleOnBlack()
    {
        using (TestGame game = new TestGame())
        {
            game.Frame();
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
