/*
 * Lays out a fixed-size modal dialog in code, showing the line's calculated rate as read-only text
 * beside editable rate and modifier boxes prefilled from the line. Only OK validates and writes;
 * Reset and Cancel close with their button's result and leave the line untouched.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using TELBELIA.DomainModel.Billing;

namespace Billing
{
    /// <summary>
    /// Edits the line's own rate and modifier. OK writes them into the line (an empty rate or
    /// modifier is null); Reset answers Abort, and the caller then clears them.
    /// </summary>
    public class RateEdit : Form
    {
        private readonly ServiceLine line_;
        private readonly TextBox txtRate_ = new TextBox { Location = new Point(120, 40), Width = 100 };
        private readonly TextBox txtMod_ = new TextBox { Location = new Point(120, 70), Width = 100 };

        public RateEdit(ServiceLine line)
        {
            line_ = line;
            Text = "Rate";
            ClientSize = new Size(330, 150);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;

            // Invariant culture keeps a decimal point in any locale: AmountPerUnit 12.5 with
            // Modifier U1 shows as 12.5 U1; no calculated rate shows nothing.
            var calculated = line.CalculatedRate == null ? "" : $"{line.CalculatedRate.AmountPerUnit.ToString(CultureInfo.InvariantCulture)} {line.CalculatedRate.Modifier}";
            txtRate_.Text = line.Rate?.ToString(CultureInfo.InvariantCulture) ?? "";
            txtMod_.Text = line.Mod ?? "";

            var ok = new Button { Text = "OK", Location = new Point(20, 110) };
            // OK has no DialogResult, so the dialog stays open until Ok_Click sets one, which lets
            // a bad rate keep it open.
            var reset = new Button { Text = "Reset", Location = new Point(120, 110), DialogResult = DialogResult.Abort };
            var cancel = new Button { Text = "Cancel", Location = new Point(220, 110), DialogResult = DialogResult.Cancel };
            ok.Click += Ok_Click;

            Controls.AddRange(new Control[]
            {
                new Label { Text = "Calculated rate:", Location = new Point(10, 13), AutoSize = true },
                new Label { Text = calculated, Location = new Point(120, 13), AutoSize = true },
                new Label { Text = "Rate:", Location = new Point(10, 43), AutoSize = true }, txtRate_,
                new Label { Text = "Modifier:", Location = new Point(10, 73), AutoSize = true }, txtMod_,
                ok, reset, cancel
            });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void Ok_Click(object sender, EventArgs e)
        {
            float rate = 0;
            // NumberStyles.Float allows a sign, a decimal point and an exponent but no thousands
            // separator, so 1e2 reads as 100 and 12,5 is rejected.
            if (txtRate_.Text.Trim() != "" && !float.TryParse(txtRate_.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out rate))
            {
                MessageBox.Show("The rate is not a number.");
                return;
            }
            // The zero from above is never stored: blank text gives null.
            line_.Rate = txtRate_.Text.Trim() == "" ? (float?)null : rate;
            line_.Mod = txtMod_.Text.Trim() == "" ? null : txtMod_.Text.Trim();
            DialogResult = DialogResult.OK;
        }
    }
}
