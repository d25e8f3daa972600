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
            Assert.Equal(Color.Red.ToArgb(), Screen.At(game, 150, 150).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), Screen.At(game, 2, 2).ToArgb());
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

    public static Color At(Control control, int x, int y)
    {
        using (Bitmap shot = Capture(control))
            return shot.GetPixel(x, y);
    }
}
