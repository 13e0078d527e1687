namespace Talrenia.Printing.Executor.Services;

/// <summary>
/// Writes the content of a SaveFile job into one of the allow-listed folders.
/// </summary>
public static class SaveFileWriter
{
    /// <summary>
    /// Saves the content as fileName in the folder named by saveTarget and returns the full path.
    /// Throws SaveFileException for an unknown target or a file name that would leave the folder.
    /// A folder that does not exist yet is created, and an existing file of that name is replaced.
    /// </summary>
    public static async Task<string> SaveAsync(Dictionary<string, string> saveFolders, string saveTarget, string fileName, Stream content)
    {
        if (string.IsNullOrWhiteSpace(saveTarget))
            throw new SaveFileException("No save target given");

        if (!saveFolders.TryGetValue(saveTarget, out string? folder))
            throw new SaveFileException("Unknown save target: " + saveTarget);

        // Only a plain name is taken: no directory parts (either separator), no "." or "..", no root.
        if (string.IsNullOrWhiteSpace(fileName) || fileName is "." or ".."
            || fileName.IndexOfAny(['/', '\\']) >= 0 || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || Path.IsPathRooted(fileName))
            throw new SaveFileException("Invalid file name: " + fileName);

        string fullFolder = Path.GetFullPath(folder);
        string path = Path.Combine(fullFolder, fileName);

        Directory.CreateDirectory(fullFolder);
        await using FileStream target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 4096, useAsync: true);
        await content.CopyToAsync(target);

        return path;
    }
}
