// Stands in for the sign station, a separate program whose code is not part of this tree:
// a plain window that says so.
using System.Windows.Forms;

namespace SignStation
{
    public class SignStationForm : Form
    {
        public SignStationForm()
        {
            Text = "Sign Station";
            Width = 400;
            Height = 150;
            Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Text = "The sign station is a separate program and is not part of this build." });
        }
    }
}
