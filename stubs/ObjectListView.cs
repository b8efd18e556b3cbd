// STAND-IN for ObjectListView (BrightIdeasSoftware), outside code that no registry here serves.
// Only the members SydeFen calls, on top of the plain WinForms ListView: objects are shown one row
// each, a column's text being the value of the object's AspectName property.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BrightIdeasSoftware
{
    public class OLVColumn : ColumnHeader
    {
        public string AspectName { get; set; }
        public bool FillsFreeSpace { get; set; }
    }

    public class HeaderStateStyle
    {
        public Color BackColor { get; set; }
        public Color ForeColor { get; set; }
    }

    public class HeaderFormatStyle
    {
        public HeaderStateStyle Normal { get; set; }
        public HeaderStateStyle Hot { get; set; }
        public HeaderStateStyle Pressed { get; set; }
    }

    public class ObjectListView : ListView, ISupportInitialize
    {
        private readonly List<object> _objects = new List<object>();

        public List<OLVColumn> AllColumns { get; } = new List<OLVColumn>();
        public bool CellEditUseWholeCell { get; set; }
        public bool UseAlternatingBackColors { get; set; }
        public Color AlternateRowBackColor { get; set; }
        public bool HeaderUsesThemes { get; set; }
        public HeaderFormatStyle HeaderFormatStyle { get; set; }
        public Color SelectedBackColor { get; set; }
        public Color SelectedForeColor { get; set; }
        public Color UnfocusedSelectedBackColor { get; set; }
        public Color UnfocusedSelectedForeColor { get; set; }

        public object SelectedObject => SelectedItems.Count > 0 ? SelectedItems[0].Tag : null;

        public void BeginInit() { }
        public void EndInit() { }

        public void ClearObjects() => SetObjects(null);

        public void SetObjects(IEnumerable objects)
        {
            _objects.Clear();
            if (objects != null) _objects.AddRange(objects.Cast<object>());
            BeginUpdate();
            Items.Clear();
            int row = 0;
            foreach (var o in _objects)
            {
                var cells = Columns.Cast<ColumnHeader>().Select(c => AspectText(o, (c as OLVColumn)?.AspectName)).ToArray();
                var item = new ListViewItem(cells.Length > 0 ? cells : new[] { o?.ToString() ?? string.Empty }) { Tag = o };
                if (UseAlternatingBackColors && row++ % 2 == 1) item.BackColor = AlternateRowBackColor;
                Items.Add(item);
            }
            EndUpdate();
        }

        private static string AspectText(object o, string aspect)
        {
            if (o == null || string.IsNullOrEmpty(aspect)) return string.Empty;
            // Reads one public property by name. ObjectListView also follows dotted aspects such
            // as "A.B", which give empty text here.
            return System.Convert.ToString(o.GetType().GetProperty(aspect)?.GetValue(o)) ?? string.Empty;
        }

        protected override void OnResize(System.EventArgs e)
        {
            base.OnResize(e);
            var fill = Columns.OfType<OLVColumn>().LastOrDefault(c => c.FillsFreeSpace);
            if (fill == null || View != View.Details) return;
            int others = Columns.Cast<ColumnHeader>().Where(c => c != fill).Sum(c => c.Width);
            fill.Width = System.Math.Max(60, ClientSize.Width - others);
        }
    }
}
