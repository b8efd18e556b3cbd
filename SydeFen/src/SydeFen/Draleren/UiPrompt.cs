/*
 * Shows a small modal dialog with one text box and returns its text when OK is chosen, or null on
 * Cancel, on closing the dialog or on any exception. The form and its controls are disposed before
 * the call returns.
 */
using System.Windows.Forms;
using System.Drawing;

namespace SydeFen.Draleren
{
    internal static class UiPrompt
    {
        public static string ShowText(IWin32Window owner, string title, string initial)
        {
            try
            {
                using (var f = new Form())
                using (var txt = new TextBox())
                using (var ok = new Button())
                using (var cancel = new Button())
                {
                    f.FormBorderStyle = FormBorderStyle.FixedDialog;
                    f.StartPosition = FormStartPosition.CenterParent;
                    f.MinimizeBox = false;
                    f.MaximizeBox = false;
                    f.ShowInTaskbar = false;
                    f.Text = title ?? "Input";
                    f.ClientSize = new System.Drawing.Size(300, 110);

                    // The label is outside the using blocks; it is disposed along with the form,
                    // which disposes its child controls.
                    var label = new Label() { Text = "Name:", AutoSize = true, Left = 12, Top = 15 };
                    txt.Left = 12; txt.Top = 35; txt.Width = 270; txt.Text = initial ?? string.Empty;
                    ok.Text = "OK"; ok.Left = 126; ok.Top = 70; ok.DialogResult = DialogResult.OK;
                    cancel.Text = "Cancel"; cancel.Left = 207; cancel.Top = 70; cancel.DialogResult = DialogResult.Cancel;

                    f.Controls.AddRange(new Control[] { label, txt, ok, cancel });
                    // These mappings make Enter act as OK and Escape as Cancel.
                    f.AcceptButton = ok; f.CancelButton = cancel;

                    var dr = f.ShowDialog(owner);
                    return (dr == DialogResult.OK) ? txt.Text : null;
                }
            }
            catch { return null; }
        }
    }
}
