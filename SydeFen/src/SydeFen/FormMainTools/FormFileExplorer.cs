/*
 * Converts a batch of image file paths into .ico files, each written beside its source, then
 * reports the totals in one message box. Each path is stripped of quotes, checked for existence
 * and a supported extension, and passed to ImageConverter.CreateIconFile. A failure is recorded
 * per file, so the rest of the batch still runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LibraryImageConveter;

namespace SydeFen.FormMainTools
{
public partial class FormFileExplorer : Form
{
    public FormFileExplorer()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Matched against lower-cased extensions, so "photo.JPG" yields ".jpg" and passes.
    /// </summary>
    private static readonly string[] SupportedImageExts =
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff"
    };

    public void ConvertFilesToIco(System.Collections.Generic.IEnumerable<string> filePaths)
    {
        if(filePaths == null) return;

        // Blanks are dropped before quotes are trimmed, so an entry of only quotes becomes empty
        // and is later reported as not found.
        string[] paths = filePaths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim('"'))
            .ToArray();
        if(paths.Length == 0) return;

        var created = new System.Collections.Generic.List<string>();
        var failed = new System.Collections.Generic.List<string>();

        foreach(string src in paths)
        {
            try
            {
                if(!File.Exists(src))
                {
                    failed.Add(src + " (not found)");
                    continue;
                }

                string ext = Path.GetExtension(src)?.ToLowerInvariant();
                if(string.IsNullOrEmpty(ext) || Array.IndexOf(SupportedImageExts, ext) < 0)
                {
                    failed.Add(src + " (unsupported extension)");
                    continue;
                }

                string folder = Path.GetDirectoryName(src) ?? Environment.CurrentDirectory;
                string baseName = Path.GetFileNameWithoutExtension(src);
                // The name comes from the source without its extension, so "a.png" and "a.jpg" in
                // one folder both target "a.ico".
                string tempIco = Path.Combine(folder, baseName + ".ico");

                ImageConverter.CreateIconFile(src, tempIco, null, true);
                created.Add(tempIco);
            }
            catch(Exception ex)
            {
                failed.Add(src + " (" + ex.Message + ")");
            }
        }

        string msg;
        if(created.Count == 0 && failed.Count == 0)
        {
            msg = "변환할 파일이 없습니다.";
        }
        else
        {
            msg = string.Format("완료: {0}개\n실패: {1}개", created.Count, failed.Count);
            if(created.Count > 0)
            {
                // Only the first 10 entries of each list are shown, while the counts above cover
                // all files.
                msg += "\n\n생성된 파일 예시:\n" + string.Join("\n", created.Take(10));
            }
            if(failed.Count > 0)
            {
                msg += "\n\n실패 목록(최대 10):\n" + string.Join("\n", failed.Take(10));
            }
        }

        MessageBox.Show(this, msg, "Convert to .ico", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
}
