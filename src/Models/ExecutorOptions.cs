namespace Talrenia.Printing.Executor.Models;

/// <summary>
/// Configuration options for the Print Job Executor operation
/// </summary>
public class ExecutorOptions
{
    /// <summary>
    /// The ID of the print queue job to process
    /// </summary>
    public string IDPrintQueue { get; set; } = string.Empty;

    /// <summary>
    /// Authentication token for API requests
    /// </summary>
    public string Token { get; set; } = string.Empty;

    /// <summary>
    /// The base URL of the Talrenia API server
    /// </summary>
    public string ServerUrl { get; set; } = string.Empty;

    /// <summary>
    /// Enable debug mode
    /// </summary>
    public bool Debug { get; set; } = false;

    /// <summary>
    /// Configured saving folders
    /// </summary>
    public Dictionary<string, string> SaveFolders { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Parses sfName=folderPath raw values into a name -> folder dictionary.
    /// Malformed entries (no '=' separator, empty part) are skipped.
    /// </summary>
    public static Dictionary<string, string> ParseSaveFolders(IEnumerable<string>? values)
    {
        // Names are case-insensitive, so "Docs" and "docs" refer to the same entry.
        Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);

        foreach (string value in values ?? Enumerable.Empty<string>())
        {
            // Only the first '=' splits the entry, so a folder path may itself contain '=', for
            // example "a=C:\x=y" gives name "a" and folder "C:\x=y".
            int separatorIndex = value.IndexOf('=');
            // An index of 0 means an empty name and -1 means there is no separator. Both entries
            // are skipped.
            if (separatorIndex <= 0)
                continue;

            string name = value[..separatorIndex].Trim();
            string folder = value[(separatorIndex + 1)..].Trim();

            if (name.Length == 0 || folder.Length == 0)
                continue;

            // When a name appears more than once, the later entry overwrites the earlier one.
            result[name] = folder;
        }

        return result;
    }
}
