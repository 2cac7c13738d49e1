/*
 * Appends tab-separated diagnostic records to a size-rotated file in a support subfolder and zips
 * that subfolder on request; one lock serialises writes, rotation and export.
 */
using System.IO.Compression;

namespace SplitVpn.Windows;

public sealed class DiagnosticLog
{
    private readonly string root;

    public DiagnosticLog(string root)
    {
        this.root = Path.Combine(root, "polaris-support");
        Directory.CreateDirectory(this.root);
    }

    private readonly object gate = new();
    public void Write(string code, Exception? error = null)
    {
        // Codes over 80 characters, or with characters other than ASCII letters, digits,
        // underscore or period, are dropped silently.
        if (code.Length > 80 || code.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '_' && character != '.')) return;
        lock (gate)
        {
            var active = Path.Combine(root, "diagnostics.ndjson");
            try
            {
                if (File.Exists(active) && new FileInfo(active).Length > 1_048_576)
                {
                    // Past 1 MiB, files shift from .3 to .4 down to .1 to .2, and then the active
                    // file becomes .1, so at most four old files remain.
                    for (var index = 3; index >= 1; index--)
                        if (File.Exists(active + "." + index)) File.Move(active + "." + index, active + "." + (index + 1), true);
                    File.Move(active, active + ".1", true);
                }
                File.AppendAllText(active, $"{DateTimeOffset.UtcNow:O}\t{code}\t{error?.GetType().Name}\t{error?.HResult:X8}\n");
            }
            catch (IOException) { }
        }
    }
    public void Export(string path)
    {
        lock (gate)
        {
            if (File.Exists(path)) File.Delete(path);
            ZipFile.CreateFromDirectory(root, path);
        }
    }
}
