/*
 * Builds a fixed-size, always-on-top dialog that shows an error message above a read-only,
 * scrollable copy of the log lines, with the requested buttons along the bottom. The caller
 * constructs the form and then calls the three-argument ShowDialog. That call fills the label and
 * text box, adds Retry and Cancel or a single OK, and then blocks in the base modal ShowDialog
 * until a button that carries a DialogResult closes the form.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Zenvonix.Deployment.Launcher
{
    /// <summary>
    /// Shows an error message with the troubleshooting log lines below it, and the buttons asked
    /// for.
    /// </summary>
    [DesignerCategory("Code")]
    class ErrorMessageForm : Form
    {
        private readonly Label messageLabel = new Label { Dock = DockStyle.Top, Height = 70, Padding = new Padding(10) };
        private readonly TextBox logsTextBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };
        private readonly FlowLayoutPanel buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft };

        public ErrorMessageForm()
        {
            Text = "Zenvonix Launcher";
            ClientSize = new Size(560, 320);
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            MinimizeBox = false;
            MaximizeBox = false;
            // The Fill text box is added first because WinForms docks controls from the last added
            // to the first. The label and the button panel therefore claim their edges before the
            // text box fills the space left over.
            Controls.Add(logsTextBox);
            Controls.Add(buttonPanel);
            Controls.Add(messageLabel);
        }

        /// <summary>
        /// Gives the button pressed: OK, Retry or Cancel.
        /// </summary>
        public DialogResult ShowDialog(string message, IEnumerable<string> logs, MessageBoxButtons buttons)
        {
            messageLabel.Text = message;
            // Copying into a list reads any enumerable, including a lazy one, exactly once.
            logsTextBox.Lines = new List<string>(logs).ToArray();
            // Every value other than RetryCancel, such as OKCancel or YesNo, gets a single OK
            // button.
            if (buttons == MessageBoxButtons.RetryCancel)
            {
                // The panel flows right to left, so the first button added, Cancel, ends up
                // rightmost, with Retry to its left.
                CancelButton = AddButton("Cancel", DialogResult.Cancel);
                AcceptButton = AddButton("Retry", DialogResult.Retry);
            }
            else
            {
                AcceptButton = AddButton("OK", DialogResult.OK);
            }
            ActiveControl = (Control)AcceptButton;
            return ShowDialog();
        }

        private Button AddButton(string text, DialogResult result)
        {
            // Giving the button a DialogResult makes a click close the modal form with that
            // result.
            var button = new Button { Text = text, DialogResult = result };
            buttonPanel.Controls.Add(button);
            return button;
        }
    }
}
