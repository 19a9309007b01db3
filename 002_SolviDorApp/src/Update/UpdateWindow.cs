/*
 * Sets up a fixed dialog, titled SolviDor update, that loads update.html in a WebWindow, sized and
 * placed by SizeAndCenter(480, 360) for the given work area and scale; its frame is applied once a
 * handle exists.
 */
using System;
using SolviDor.App.Host;
using SolviDor.Core.State;

namespace SolviDor.App.Update
{
    internal sealed class UpdateWindow : WebWindow
    {
        public const string Title = "SolviDor update";

        public UpdateWindow(WindowServices services, PixelRect workArea, double scale)
            : base("update", services, "update.html")
        {
            Text = Title;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            SizeAndCenter(480, 360, workArea, scale);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            // ApplyFrame runs after the base handler each time a handle is created.
            base.OnHandleCreated(e);
            ApplyFrame();
        }
    }
}
