// Stand-in for AntdUI.Window (the AntdUI package is not served by NuGet): a plain borderless Form,
// whose frame the program's page draws. Mono (64-bit) misreads the window manager's maximised state,
// so that Form.WindowState never reads Maximized nor restores; this stand-in keeps that state itself
// and sizes the window to the screen's working area.
using System.Drawing;
using System.Windows.Forms;

namespace AntdUI
{
    public class Window : Form
    {
        private bool maximized;
        private Rectangle restoreBounds;

        public Window()
        {
            FormBorderStyle = FormBorderStyle.None;
        }

        public new FormWindowState WindowState
        {
            get { return maximized && base.WindowState != FormWindowState.Minimized ? FormWindowState.Maximized : base.WindowState; }
            set
            {
                base.WindowState = value == FormWindowState.Minimized ? value : FormWindowState.Normal;
                if (value != FormWindowState.Minimized && (value == FormWindowState.Maximized) != maximized)
                {
                    maximized = !maximized;
                    if (maximized)
                    {
                        restoreBounds = Bounds;
                    }
                    Bounds = maximized ? Screen.FromControl(this).WorkingArea : restoreBounds;
                }
            }
        }
    }
}
