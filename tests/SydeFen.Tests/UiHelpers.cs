using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace SydeFen.Tests
{
    /// <summary>Runs code that may open modal message boxes, closing each and keeping its text.</summary>
    internal static class UiHelpers
    {
        public static List<string> DismissingDialogs(Action action)
        {
            var texts = new List<string>();
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    // A file dialog is accepted with the file name it proposes.
                    foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && !f.GetType().Name.Contains("MessageBox")).ToList())
                        Buttons(f).FirstOrDefault(b => b.Text == "Save" || b.Text == "OK")?.PerformClick();
                    // ToList copies the forms first, since closing one changes OpenForms during
                    // the loop.
                    foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.GetType().Name.Contains("MessageBox")).ToList())
                    {
                        var field = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                        texts.Add(Convert.ToString(field?.GetValue(f)) ?? f.Text);
                        // Setting DialogResult makes the blocked ShowDialog call return OK.
                        f.DialogResult = DialogResult.OK;
                        f.Close();
                    }
                };
                timer.Start();
                // The WinForms timer ticks on the UI thread, so while action blocks in a modal
                // dialog, that dialog's message loop runs the handler.
                action();
            }
            return texts;
        }

        /// <summary>
        /// Searches nested containers too, so buttons inside panels are found.
        /// </summary>
        private static IEnumerable<Button> Buttons(Control c) =>
            c.Controls.OfType<Button>().Concat(c.Controls.Cast<Control>().SelectMany(Buttons));
    }
}
