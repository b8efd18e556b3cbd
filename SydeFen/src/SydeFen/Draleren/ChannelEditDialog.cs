using System.Drawing;
using System.Windows.Forms;

namespace SydeFen.Draleren
{
    /// <summary>Edits a channel's address and description; in History the address is read-only.</summary>
    internal static class ChannelEditDialog
    {
        /// <summary>
        /// On cancel the out values are the inputs unchanged and may be null. On OK they are the
        /// trimmed box text and never null.
        /// </summary>
        public static bool Show(int id, string group, Control owner, string curAddr, string curDesc, string curGroup,
            out string newAddress, out string newDescription, bool isHistory)
        {
            using (var f = new Form { Text = $"Channel {id} ({group})", FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(360, 150) })
            {
                var addr = new TextBox { Text = curAddr ?? string.Empty, Location = new Point(110, 12), Width = 230, ReadOnly = isHistory };
                var desc = new TextBox { Text = curDesc ?? string.Empty, Location = new Point(110, 44), Width = 230 };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(184, 110) };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(266, 110) };
                f.Controls.AddRange(new Control[]
                {
                    new Label { Text = "Address", Location = new Point(12, 15), AutoSize = true }, addr,
                    new Label { Text = "Description", Location = new Point(12, 47), AutoSize = true }, desc,
                    new Label { Text = "Group: " + (curGroup ?? string.Empty), Location = new Point(12, 79), AutoSize = true }, ok, cancel
                });
                // Enter and Escape close the dialog through these buttons with OK and Cancel.
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                // The dialog is owned by the owner's top-level form, so CenterParent places it
                // over that form.
                bool accepted = (owner != null ? f.ShowDialog(owner.FindForm()) : f.ShowDialog()) == DialogResult.OK;
                newAddress = accepted ? addr.Text.Trim() : curAddr;
                newDescription = accepted ? desc.Text.Trim() : curDesc;
                return accepted;
            }
        }
    }
}
