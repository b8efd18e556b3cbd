/*
 * Copies column widths between ListView or DataGridView controls and header-name/width arrays,
 * matching columns by header text rather than position. Apply builds a name-to-width dictionary
 * from the arrays and sets each column whose text is a key. Capture maps names to column indexes
 * and returns widths in the caller's header order, with -1 for misses. CaptureMap and
 * GetHeaderNamesWidthsArrays read the current widths back. The DataGridView overloads also accept
 * the column Name when the header text does not match. All methods swallow exceptions and return
 * empty or partial results; on duplicate names the first occurrence wins.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Windows.Forms;


namespace LibListViewDataGridColumnSizer
{
    internal static class ColumnSizer
    {
        /// <summary>
        /// 列名（ヘッダー名）と幅の配列から、ListView の列幅を設定するヘルパーメソッド
        /// </summary>
        /// <param name="listView">対象の ListView</param>
        /// <param name="headers">設定する列ヘッダー名配列</param>
        /// <param name="widths">設定する幅の配列</param>
        /// <param name="ignoreCase">列名の大文字小文字を無視する場合は true（既定: true）</param>
        public static void Apply(ListView listView, string[] headers, int[] widths, bool ignoreCase = true)
        {
            // Null or empty inputs make Apply a no-op, leaving every width untouched.
            if (listView == null || headers == null || widths == null) return;
            if (headers.Length == 0 || widths.Length == 0) return;

            // One comparer serves both the dictionary and every lookup, so with ignoreCase "Name"
            // and "NAME" match.
            var comparer = ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
            var dict = new Dictionary<string, int>(comparer);

            // マッピング：要素数の小さい方を基準に対応付け（余りは無視）
            int n = Math.Min(headers.Length, widths.Length);
            // Pairs headers[i] with widths[i] up to the shorter array. Headers {"A","B","C"} with
            // widths {80,-5} give A=80 and B=0, and C is dropped. A repeated header keeps its
            // first width, and a null header becomes the empty key.
            for (int i = 0; i < n; i++)
            {
                var key = headers[i] ?? string.Empty;
                if (!dict.ContainsKey(key))
                    dict[key] = Math.Max(0, widths[i]); // 負数は 0 へ丸める（念のため）
            }

            try
            {
                foreach (ColumnHeader col in listView.Columns)
                {
                    // Columns with no matching entry keep their width; a column with empty text
                    // matches only a null or empty header.
                    var text = col?.Text ?? string.Empty;
                    if (dict.TryGetValue(text, out var w))
                    {
                        // A failure on one column does not stop the remaining columns.
                        try { col.Width = w; } catch { /* 念のため個別列の失敗は無視 */ }
                    }
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// 現在の ListView の列幅想定 ColumnHeaderNames 配列から取得して、配列で返す
        /// </summary>
        /// <remarks>If listView is null, returns an empty array.</remarks>
        /// <param name="listView">対象の ListView</param>
        /// <param name="headers">取得したい列ヘッダー名配列</param>
        /// <param name="ignoreCase">列名の大文字小文字を無視する場合は true（既定: true）</param>
        /// <returns>元の headers 配列に対応した幅の配列。見つからない場合は -1</returns>
        public static int[] Capture(ListView listView, string[] headers, bool ignoreCase = true)
        {
            // Returns an empty array, not one filled with -1, when either argument is null.
            if (listView == null || headers == null) return Array.Empty<int>();

            var comparer = ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
            var dict = new Dictionary<string, int>(comparer);

            try
            {
                // 現在の列を走査して辞書に登録（index を保持）
                for (int i = 0; i < listView.Columns.Count; i++)
                {
                    var name = listView.Columns[i]?.Text ?? string.Empty;
                    // Stores the index of the first column with each name, so duplicates report
                    // the leftmost column's width.
                    if (!dict.ContainsKey(name)) dict[name] = i;
                }
            }
            catch
            {
                // ignore
            }

            // One slot per requested header, in the caller's order. With columns A(120) and B(60),
            // headers {"B","X"} give {60,-1}.
            var result = new int[headers.Length];
            for (int i = 0; i < headers.Length; i++)
            {
                var key = headers[i] ?? string.Empty;
                if (dict.TryGetValue(key, out var idx))
                {
                    try
                    {
                        result[i] = listView.Columns[idx].Width;
                    }
                    catch
                    {
                        result[i] = -1;  // 取得不能なら -1
                    }
                    
                }
                else
                {
                    result[i] = -1; // 見つからなければ -1
                }
            }

            return result;
        }
        /// <summary>
        /// 現在の ListView の列から (列名 -> 幅) の辞書を作成して返す（同名は最初の列を採用）
        /// </summary>
        public static Dictionary<string, int> CaptureMap(ListView listView)
        {
            // Always case-insensitive, regardless of the ignoreCase used elsewhere, so columns
            // differing only in case collapse into the first.
            var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (listView == null) return dict;

            try
            {
                foreach (ColumnHeader col in listView.Columns)
                {
                    var name = col?.Text ?? string.Empty;
                    // A duplicate name keeps the first column's width; later columns with that
                    // name are skipped.
                    if (!dict.ContainsKey(name))
                        dict[name] = col?.Width ?? 0;   // ← Width を確実に使用
                }
            }
            catch
            {
                // ignore
            }
            return dict;
        }

        /// <summary>
        /// ListView の列情報からヘッダー名と幅を配列で返す
        /// </summary>
        /// <param name="listView">対象の ListView</param>
        /// <returns>ヘッダー名配列と幅配列のタプル</returns>
        public static (string[] names, int[] widths) GetHeaderNamesWidthsArrays(ListView listView)
        {
            // A null control gives two empty arrays.
            if (listView == null || listView.Columns == null) return (Array.Empty<string>(), Array.Empty<int>());

            try
            {
                // names and widths are parallel by column index and keep duplicates and empty
                // names, so the pair can be passed back to Apply unchanged.
                int count = listView.Columns.Count;
                string[] names = new string[count];
                int[] widths = new int[count];

                for (int i = 0; i < count; i++)
                {
                    var col = listView.Columns[i];
                    names[i]  = col?.Text ?? string.Empty;
                    try 
                    {   
                        widths[i] = col?.Width ?? 0;
                    } 
                    catch
                    { 
                        // An unreadable width is recorded as 0 here, whereas Capture reports -1.
                        widths[i] = 0;
                    }
                }
                return (names, widths);

            }
            catch
            {
                // A failure anywhere in the loop discards the partial arrays and returns two empty
                // ones.
                return (Array.Empty<string>(), Array.Empty<int>());
            }
        }

        /// <summary>
        /// 列名（ヘッダー名）と幅の配列から、DataGridViewの列幅を設定するヘルパーメソッド
        /// </summary>
        /// <param name="grid">対象の DataGridView</param>
        /// <param name="headers">設定する列ヘッダー名配列</param>
        /// <param name="widths">設定する幅の配列</param>
        /// <param name="ignoreCase">列名の大文字小文字を無視する場合は true（既定: true）</param>
        /// <param name="disableAutoSize">幅を固定するなら true（既定）。AutoSize を解除して Width を設定。</param>
        public static void Apply(
            DataGridView grid,
            string[] headers,
            int[] widths,
            bool ignoreCase = true,
            bool disableAutoSize = true)
        {
            // Null or empty inputs make Apply a no-op, as in the ListView overload.
            if (grid == null || headers == null || widths == null) return;
            if (headers.Length == 0 || widths.Length == 0) return;

            var comparer = ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
            var dict = new Dictionary<string, int>(comparer);

            // マッピング：要素数の小さい方を基準に対応付け（余りは無視）
            int n = Math.Min(headers.Length, widths.Length);
            // Same pairing as the ListView overload: the shorter array wins, negatives become 0
            // and the first duplicate is kept.
            for (int i = 0; i < n; i++)
            {
                var key = headers[i] ?? string.Empty;
                if (!dict.ContainsKey(key))
                    dict[key] = Math.Max(0, widths[i]); // 負数は 0 へ丸める
            }

            try
            {
                foreach (DataGridViewColumn col in grid.Columns)
                {
                    // The lookup tries header text first and the column Name second, so arrays
                    // saved from either source find the column. A column matching both uses the
                    // header-text entry.
                    var header = col?.HeaderText ?? string.Empty;
                    var colName = col?.Name ?? string.Empty;

                    // HeaderText優先、無ければ Name でも引けるようにしておく
                    if (dict.TryGetValue(header, out var w) || dict.TryGetValue(colName, out w))
                    {
                        try
                        {
                            // With autosizing on, the grid may recompute the width and override w,
                            // so the mode is switched to None before the width is set.
                            if (disableAutoSize)
                                col.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;

                            col.Width = w;
                        }
                        catch { /* 個別列の失敗は無視 */ }
                    }
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// 現在の DataGridView の列幅を取得して、配列で返す
        /// </summary>
        /// <param name="grid">対象の DataGridView</param>
        /// <param name="headers">取得したい列ヘッダー名配列</param>
        /// <param name="ignoreCase">列名の大文字小文字を無視する場合は true（既定: true）</param>
        /// <returns>元の headers 配列に対応した幅の配列。見つからない場合は -1</returns>
        public static int[] Capture(
            DataGridView grid,
            string[] headers,
            bool ignoreCase = true)
        {
            if (grid == null || headers == null) return Array.Empty<int>();

            var comparer = ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
            var dict = new Dictionary<string, int>(comparer);

            try
            {
                // 列を走査して辞書に登録（index を保持）
                for (int i = 0; i < grid.Columns.Count; i++)
                {
                    var header = grid.Columns[i]?.HeaderText ?? string.Empty;
                    var name = grid.Columns[i]?.Name ?? string.Empty;

                    // A column is registered under its header text and, if non-empty, under its
                    // Name. Each key points to the first column that claimed it, whichever of the
                    // two fields it came from.
                    if (!dict.ContainsKey(header)) dict[header] = i;

                    // HeaderText が無い列は Name 名で引けるようにしておく
                    if (!string.IsNullOrEmpty(name) && !dict.ContainsKey(name))
                        dict[name] = i;
                }
            }
            catch
            {
                // ignore
            }

            var result = new int[headers.Length];
            for (int i = 0; i < headers.Length; i++)
            {
                var key = headers[i] ?? string.Empty;
                if (dict.TryGetValue(key, out var idx))
                {
                    try
                    {
                        // Reads the current width even for autosized columns, so the result
                        // reflects what is displayed now.
                        result[i] = grid.Columns[idx].Width;
                    }
                    catch
                    {
                        result[i] = -1; // 取得不能なら -1
                    }
                }
                else
                {
                    result[i] = -1; // 見つからなければ -1
                }
            }

            return result;
        }

        /// <summary>
        /// 現在の DataGridView の列から (列名/HeaderText -> 幅) の辞書を作成して返す（同名は最初の列を採用）
        /// </summary>
        public static Dictionary<string, int> CaptureMap(DataGridView grid)
        {
            // Keys are the header text, or the Name when the header is null, empty or whitespace.
            // Only one key per column is stored, unlike Capture.
            var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (grid == null) return dict;

            try
            {
                foreach (DataGridViewColumn col in grid.Columns)
                {
                    // HeaderText が空なら Name をキーに使う
                    string key = !string.IsNullOrWhiteSpace(col?.HeaderText)
                                    ? col.HeaderText
                                    : (col?.Name ?? string.Empty);

                    // A duplicate key keeps the first column's width.
                    if (!dict.ContainsKey(key))
                        dict[key] = col?.Width ?? 0; // 現在幅を確実に記録
                }
            }
            catch
            {
                // ignore
            }
            return dict;
        }

        /// <summary>
        /// DataGridView の列情報から、列見出し（HeaderText or Name）と幅を配列で返す。
        /// </summary>
        /// <param name="grid">対象の DataGridView</param>
        /// <returns>見出し（HeaderText ?? Name）配列と幅配列のタプル</returns>
        public static (string[] names, int[] widths) GetHeaderNamesWidthsArrays(DataGridView grid)
        {
            // A null grid gives two empty arrays.
            if (grid == null || grid.Columns == null) return (Array.Empty<string>(), Array.Empty<int>());

            try
            {
                int count = grid.Columns.Count;
                string[] names = new string[count];
                int[] widths = new int[count];

                for (int i = 0; i < count; i++)
                {
                    // The label follows the same rule as CaptureMap, so a name produced here
                    // resolves in Apply through either HeaderText or Name.
                    var col = grid.Columns[i];

                    // HeaderText が空なら Name をキーとして採用
                    string label = !string.IsNullOrWhiteSpace(col?.HeaderText)
                                    ? col.HeaderText
                                    : (col?.Name ?? string.Empty);

                    names[i] = label ?? string.Empty;

                    try
                    {
                        widths[i] = col?.Width ?? 0;
                    }
                    catch
                    {
                        widths[i] = 0;
                    }
                }

                return (names, widths);
            }
            catch
            {
                // Any failure in the loop discards partial results and returns two empty arrays.
                return (Array.Empty<string>(), Array.Empty<int>());
            }
        }
    }
}
