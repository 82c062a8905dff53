using System.IO;

/// <summary>
/// Save-file helpers shared by every system that writes to disk.
/// </summary>
public static class DorsatorSave
{
    /// <summary>
    /// The save format this build writes (lamps.json carries it as its version).
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// Writes the whole text to a temporary file beside the target, then swaps it in, so an
    /// interrupted save never leaves a half-written file. Throws on failure; callers report it.
    /// </summary>
    public static void WriteAtomic(string path, string contents)
    {
        string directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, contents ?? string.Empty);
        try
        {
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
        catch
        {
            // The old file stays as it was; only the temporary copy is cleaned up.
            if (File.Exists(temporary)) File.Delete(temporary);
            throw;
        }
    }

    /// <summary>
    /// True for a file written by a newer build, which this build must neither read nor overwrite.
    /// </summary>
    public static bool IsFromTheFuture(int version)
    {
        return version > CurrentVersion;
    }
}
