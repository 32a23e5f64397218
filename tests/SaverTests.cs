/*
 * Integration tests: one draws through a real OpenGL context, and one checks the command-line
 * switches that must not open a window.
 */
using System.Windows.Forms;
using OpenTK.Graphics.OpenGL;
using Xunit;

namespace SynthSaver.Tests
{
    // Needs an X display: run under xvfb-run.
    public class SaverTests
    {
        [Fact]
        public void SaverDrawsShapesOverTheBackground()
        {
            using (Saver f = Program.Start(new[] { "/S" }))
            {
                f.Show(); Application.DoEvents();
                // Frame draws without swapping, so ReadPixels reads the frame just drawn. More
                // than 2% of pixels must have an RGB sum above 150.
                f.Frame(1.0);
                int w = f.ClientSize.Width, h = f.ClientSize.Height, lit = 0;
                var px = new byte[w * h * 4];
                GL.ReadPixels(0, 0, w, h, PixelFormat.Rgba, PixelType.UnsignedByte, px);
                for (int i = 0; i < px.Length; i += 4) if (px[i] + px[i + 1] + px[i + 2] > 150) lit++;
                Assert.True(lit > w * h / 50, $"{lit} lit pixels");
                f.Close();
            }
        }

        [Fact]
        public void SettingsAndPreviewEndWithoutAWindow()
        {
            Assert.Null(Program.Start(new[] { "/c" }));
            Assert.Null(Program.Start(new[] { "/C:1234" }));
            Assert.Null(Program.Start(new[] { "/p", "1234" }));
            Assert.Empty(Application.OpenForms);
        }
    }
}
