using System;
using System.Drawing;
using System.Windows.Forms;

namespace Utils.UI
{
    /// <summary>A small non-modal window with a text, a bar and a Cancel button.</summary>
    public class ProgressForm : Form, DBMapper.IProgress
    {
        private readonly Label text_;
        private readonly ProgressBar bar_;
        private bool stop_;

        public ProgressForm()
        {
            Text = "Progress";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ControlBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(400, 110);

            text_ = new Label { Location = new Point(12, 10), Size = new Size(376, 20) };
            bar_ = new ProgressBar { Location = new Point(12, 36), Size = new Size(376, 22) };
            var cancel = new Button { Text = "Cancel", Location = new Point(313, 72), Size = new Size(75, 26) };
            cancel.Click += (s, e) => stop_ = true;
            Controls.AddRange(new Control[] { text_, bar_, cancel });
        }

        public void SetTitle(string title)
        {
            Text = title;
        }

        public void SetText(string text)
        {
            if (IsDisposed)
                return;
            text_.Text = text;
            text_.Refresh();
        }

        /// <summary>A max below min (an empty transaction) gives an empty range at min.</summary>
        public void SetRange(int min, int max)
        {
            if (IsDisposed)
                return;
            bar_.Minimum = min;
            bar_.Maximum = Math.Max(min, max);
            bar_.Value = min;
        }

        public void SetProgress(int value)
        {
            if (IsDisposed)
                return;
            bar_.Value = Math.Min(Math.Max(value, bar_.Minimum), bar_.Maximum);
            bar_.Refresh();
        }

        /// <summary>
        /// True after Cancel was pressed, until Stop. Jobs poll it on the UI thread, so pending
        /// clicks are processed first.
        /// </summary>
        public bool NeedToStop
        {
            get
            {
                Application.DoEvents();
                return stop_;
            }
        }

        /// <summary>
        /// Closes the window; calling it again does nothing. It also clears the cancel request:
        /// the RA import stops only its current transaction and goes on with the next one.
        /// </summary>
        public void Stop()
        {
            stop_ = false;
            if (!IsDisposed)
                Close();
        }
    }
}
