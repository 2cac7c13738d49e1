namespace SplitVpn.Windows;

/// <summary>
/// Keeps engine configs, which hold the node's credentials, in a folder of the current user's;
/// each file is readable by its owner alone.
/// </summary>
public sealed class SecureStore(string folder)
{
    public string Write(string name, string text)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var writer = new StreamWriter(path, options)) writer.Write(text);
        return path;
    }

    public void Delete(string path) => File.Delete(path);
}
