/*
 * Modal date prompt that lets a caller read back a day, or null when UseEmpty shows a Clear button
 * and the user picks it. The empty_ flag, set by the button clicks and by the Date setter, decides
 * which of the two the Date getter returns.
 */
using System.Drawing;
using System.Windows.Forms;
using DBMapper;

namespace Utils.Dialog
{
    /// <summary>Asks for a date; with UseEmpty a Clear button returns OK with no date (null).</summary>
    public class AskDate : Form
    {
        private readonly DateTimePicker picker_;
        private readonly Button clear_;
        /// <summary>
        /// Clear sets this to true and OK sets it to false. Cancel leaves it as it was, so after
        /// Cancel, Date gives back what was set before.
        /// </summary>
        private bool empty_;

        public AskDate()
        {
            Text = "Select date";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new Size(300, 80);

            picker_ = new DateTimePicker { Format = DateTimePickerFormat.Short, Location = new Point(12, 12), Size = new Size(276, 20) };
            clear_ = new Button { Text = "Clear", DialogResult = DialogResult.OK, Location = new Point(12, 44), Size = new Size(75, 26), Visible = false };
            // Clear and OK both close the dialog with OK, so this flag is the only thing that
            // tells them apart.
            clear_.Click += (s, e) => empty_ = true;
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(132, 44), Size = new Size(75, 26) };
            ok.Click += (s, e) => empty_ = false;
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(213, 44), Size = new Size(75, 26) };
            Controls.AddRange(new Control[] { picker_, clear_, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>The chosen day; null when the user cleared it. Setting it opens the picker on that day.</summary>
        public DTime Date
        {
            // .Date drops the picker's time of day.
            get { return empty_ ? null : new DTime(picker_.Value.Date); }
            set
            {
                // A null value shows today but reports null until the user presses OK.
                empty_ = value == null;
                picker_.Value = value?.Date ?? System.DateTime.Today;
            }
        }

        /// <summary>Shows the Clear button.</summary>
        public bool UseEmpty
        {
            get { return clear_.Visible; }
            set { clear_.Visible = value; }
        }
    }
}
