/*
 * Modal prompt for one line of text that the caller presets and reads back through Value.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Utils.Dialog
{
    /// <summary>Asks for one line of text.</summary>
    public class AskText : Form
    {
        private readonly TextBox text_;

        public AskText()
        {
            Text = "Enter value";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new Size(300, 80);

            text_ = new TextBox { Location = new Point(12, 12), Size = new Size(276, 20) };
            // AcceptButton makes Enter press OK, and CancelButton makes Esc press Cancel.
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(132, 44), Size = new Size(75, 26) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(213, 44), Size = new Size(75, 26) };
            Controls.AddRange(new Control[] { text_, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// The raw text of the box, not trimmed, readable whatever button closed the dialog.
        /// </summary>
        public string Value
        {
            get { return text_.Text; }
            set { text_.Text = value; }
        }
    }
}
