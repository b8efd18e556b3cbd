using System.Drawing;
using System.Windows.Forms;

namespace SydeFen
{
    internal static class UiDialogFactory
    {
        /// <summary>A modal read-only text window with Copy (to the clipboard) and Close.</summary>
        public static void ShowReadOnlyTextDialog(IWin32Window owner, string title, string text, string copyButtonText, string closeButtonText)
        {
            // Disposing the form also disposes the controls added to it.
            using (var f = new Form { Text = title, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(560, 420), MinimizeBox = false })
            {
                var box = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Text = text ?? string.Empty };
                var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
                // DialogResult closes the modal dialog when the button is clicked.
                var close = new Button { Text = closeButtonText, DialogResult = DialogResult.OK };
                var copy = new Button { Text = copyButtonText };
                // Clipboard.SetText throws on empty text or when the clipboard is busy. Either
                // failure is ignored here.
                copy.Click += (s, e) => { try { Clipboard.SetText(box.Text); } catch { } };
                // With RightToLeft flow the first button added, Close, sits rightmost and Copy
                // sits to its left.
                bar.Controls.Add(close);
                bar.Controls.Add(copy);
                // Added first, the Fill box is docked last and takes the space the bottom bar
                // leaves.
                f.Controls.Add(box);
                f.Controls.Add(bar);
                // The box does not accept Return, so Enter in it activates Close.
                f.AcceptButton = close;
                f.ShowDialog(owner);
            }
        }
    }
}
