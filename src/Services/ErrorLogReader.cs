using System.IO;

namespace BrimeVo.Services;

public sealed class ErrorLogEntry
{
    public string Label { get; init; } = "";
    public string Detail { get; init; } = "";
}

public static class ErrorLogReader
{
    /// <summary>
    /// Reads the launcher's mivalio_*.txt logs in the folder, newest first. Limited is true when
    /// the folder or some file could not be read; unreadable files are left out.
    /// </summary>
    public static (List<ErrorLogEntry> Entries, bool Limited) Read(string folder)
    {
        FileInfo[] files;
        try { files = new DirectoryInfo(folder).GetFiles("mivalio_*.txt"); }
        catch { return (new(), true); }

        var entries = new List<ErrorLogEntry>();
        var limited = false;
        foreach (var file in files.OrderByDescending(f => f.LastWriteTimeUtc))
        {
            try { entries.Add(new ErrorLogEntry { Label = file.Name + " · " + file.LastWriteTime.ToString("dd.MM.yyyy HH:mm:ss"), Detail = File.ReadAllText(file.FullName) }); }
            catch { limited = true; }
        }
        return (entries, limited);
    }
}
