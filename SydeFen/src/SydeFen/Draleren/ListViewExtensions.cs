using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace SydeFen.Draleren
{
    internal static class ListViewExtensions
    {
        /// <summary>The index of the column whose header text is the given one (case ignored), else fallback.</summary>
        public static int FindColumnIndexByHeader(this ListView lv, string header, int fallback)
        {
            for (int i = 0; i < lv.Columns.Count; i++)
                if (string.Equals(lv.Columns[i].Text?.Trim(), header, StringComparison.OrdinalIgnoreCase)) return i;
            return fallback;
        }

        /// <summary>One entry per row: (row index, channel id from the Tag or the first cell, the text of column colIdx).</summary>
        public static List<Tuple<int, int, string>> SnapshotColumnProjection(this ListView lv, int colIdx)
        {
            var rows = new List<Tuple<int, int, string>>();
            for (int i = 0; i < lv.Items.Count; i++)
            {
                var it = lv.Items[i];
                int id = it.Tag is int t ? t : (int.TryParse(it.Text, out var v) ? v : -1);
                string text = colIdx >= 0 && colIdx < it.SubItems.Count ? it.SubItems[colIdx].Text : string.Empty;
                rows.Add(Tuple.Create(i, id, text));
            }
            return rows;
        }
    }
}
