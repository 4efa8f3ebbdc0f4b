/*
 * A borderless 1×1 form, hidden from the taskbar, that reads its horizontal DPI into
 * PixelRatio.pixelRatio once loaded and then closes itself.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Coruscant_FW_Update
{
    /// <summary>
    /// 启动窗体：测量显示器缩放比例（DPI / 96）存入 PixelRatio.pixelRatio，然后关闭自己。
    /// </summary>
    public class InitForm : Form
    {
        public InitForm()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.ShowInTaskbar = false;
            this.Size = new Size(1, 1);
            this.Load += (sender, e) =>
            {
                using (Graphics graphics = this.CreateGraphics())
                {
                    // At 144 DPI this gives 1.5; at the 96 DPI baseline it gives 1.
                    PixelRatio.pixelRatio = graphics.DpiX / 96f;
                }
                this.Close();
            };
        }
    }
}
