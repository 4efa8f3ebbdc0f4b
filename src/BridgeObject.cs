/*
 * Forwards each public call to the MainForm method of the same name, running it through Invoke so
 * it executes on the form's UI thread while the caller blocks until it returns.
 */
using System.Windows.Forms;

namespace Coruscant_FW_Update
{
    public class BridgeObject
    {
        /// <summary>
        /// If this is null, every method here does nothing.
        /// </summary>
        private MainForm form;

        public BridgeObject(MainForm form)
        {
            this.form = form;
        }

        /// <summary>
        /// The direction string is passed on unchanged, so MainForm.ResizeWindow decides which
        /// values it accepts.
        /// </summary>
        public void ResizeWindow(string direction)
        {
            this.form?.Invoke((MethodInvoker)(() => { this.form?.ResizeWindow(direction); }));
        }

        public void MoveWindow()
        {
            this.form?.Invoke((MethodInvoker)(() => { this.form?.MoveWindow(); }));
        }

        public void SetWindowState(string state)
        {
            this.form?.Invoke((MethodInvoker)(() => { this.form?.SetWindowState(state); }));
        }

        public void TitleDblClick()
        {
            this.form?.Invoke((MethodInvoker)(() => { this.form?.TitleDblClick(); }));
        }

        public void UpdateFirmware()
        {
            this.form?.Invoke((MethodInvoker)(() => { this.form?.UpdateFirmware(); }));
        }
    }
}
