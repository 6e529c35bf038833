/*
 * Shows the stored database command timeout in a fixed-size spin box and writes the chosen value
 * back to ChimeSettings.DB, saving the settings, only when OK is clicked. The OK and Cancel
 * buttons carry DialogResult values, so either one closes the dialog after its click; Cancel saves
 * nothing.
 */
using System;
using System.Windows.Forms;
using Chime.Settings;

namespace Configuration_Wizard
{
    /// <summary>
    /// Sets the command timeout (seconds) Chime uses for its database queries.
    /// </summary>
    public class FrmSQLTimeout : Form
    {
        private readonly NumericUpDown numTimeout;

        public FrmSQLTimeout()
        {
            Text = "SQL Command Timeout";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(300, 110);
            var label = new Label { Text = "Command timeout (seconds):", Left = 12, Top = 15, AutoSize = true };
            // The stored value is clamped to 0–3600 before it is assigned, because NumericUpDown
            // throws when Value falls outside Minimum..Maximum. For example, a stored 5000 shows
            // as 3600, and is saved as 3600 if OK is then clicked.
            numTimeout = new NumericUpDown { Left = 190, Top = 12, Width = 90, Minimum = 0, Maximum = 3600, Value = Math.Min(3600, Math.Max(0, ChimeSettings.DB.DBCommandTimeout)) };
            var btnOK = new Button { Text = "OK", Left = 112, Top = 70, DialogResult = DialogResult.OK };
            var btnCancel = new Button { Text = "Cancel", Left = 200, Top = 70, DialogResult = DialogResult.Cancel };
            // Enter activates AcceptButton, which performs this click, so the save also runs on
            // Enter. Escape maps to CancelButton and skips it.
            btnOK.Click += (s, e) =>
            {
                ChimeSettings.DB.DBCommandTimeout = (int)numTimeout.Value;
                ChimeSettings.Save();
            };
            Controls.AddRange(new Control[] { label, numTimeout, btnOK, btnCancel });
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }
    }
}
