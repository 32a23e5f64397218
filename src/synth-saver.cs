/*
 * Start reads the command line and decides whether to run. The Saver window creates its OpenGL
 * context once its native handle exists. A 16 ms timer then invalidates the window, so each paint
 * draws the frame for the stopwatch's elapsed seconds and swaps buffers. A key, a click or a mouse
 * move past a small threshold closes it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using OpenTK.Graphics;
using OpenTK.Platform;

namespace SynthSaver
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args) { Saver f = Start(args); if (f != null) Application.Run(f); }

        // /s or no argument runs the saver; /p <hwnd> (preview) and /c (settings) have nothing to show.
        internal static Saver Start(string[] args)
        {
            string a = args.Length > 0 ? args[0].ToLowerInvariant() : "/s";
            // Only the first argument counts, and it is lowercased first, so "/S" runs while
            // "/C:1234" or "/p" return null and Main starts no message loop.
            return a.StartsWith("/s") ? new Saver(new Settings()) : null;
        }
    }

    // Borderless full-screen window that draws the choreography until a key, a click or a mouse move.
    internal class Saver : Form
    {
        readonly Choreo choreo;
        readonly Renderer gl = new Renderer();
        readonly Stopwatch clock = new Stopwatch();
        readonly Timer timer = new Timer { Interval = 16 };
        IWindowInfo wi;
        GraphicsContext ctx;
        Point? first;

        public Saver(Settings st)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = Screen.PrimaryScreen.Bounds;
            // Together with the empty OnPaintBackground, this stops WinForms from ever erasing the
            // window, so only GL paints it.
            SetStyle(ControlStyles.Opaque | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
            choreo = new Choreo(Bounds.Width / (float)Bounds.Height, st);
            timer.Tick += (s, e) => Invalidate();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Off Windows, the X11 display, screen and root window are read by reflection from
            // private static fields of the WinForms X11 backend.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) wi = Utilities.CreateWindowsWindowInfo(Handle);
            else
            {
                Type x11 = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11");
                Func<string, object> get = n => x11.GetField(n, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                wi = Utilities.CreateX11WindowInfo((IntPtr)get("DisplayHandle"), (int)get("ScreenNo"), Handle, (IntPtr)get("RootWindow"), IntPtr.Zero);
            }
            // The context is 3.3 forward-compatible, matching the #version 330 core shaders. It
            // must be current and its entry points loaded before gl.Init makes GL calls.
            ctx = new GraphicsContext(GraphicsMode.Default, wi, 3, 3, GraphicsContextFlags.ForwardCompatible);
            ctx.MakeCurrent(wi);
            ctx.LoadAll();
            gl.Init();
            clock.Start();
            timer.Start();
        }

        internal void Frame(double t) { ctx.MakeCurrent(wi); gl.Draw(choreo, t, ClientSize.Width, ClientSize.Height); }

        protected override void OnPaint(PaintEventArgs e) { Frame(clock.Elapsed.TotalSeconds); ctx.SwapBuffers(); }
        protected override void OnPaintBackground(PaintEventArgs e) { }
        /// <summary>
        /// ctx stays null until the handle has been created.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); if (ctx != null) ctx.Update(wi); }
        protected override void OnKeyDown(KeyEventArgs e) => Close();
        protected override void OnMouseDown(MouseEventArgs e) => Close();

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // The first move only records a reference point. Later moves close the window once
            // |dx| + |dy| exceeds 8 pixels; for example, 5 right and 4 down gives 9.
            if (first == null) first = e.Location;
            else if (Math.Abs(e.X - first.Value.X) + Math.Abs(e.Y - first.Value.Y) > 8) Close();
        }

        /// <summary>
        /// The timer stops before the context is disposed, so no later tick requests a paint on it.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e) { timer.Stop(); ctx.Dispose(); base.OnFormClosed(e); }
    }
}
