namespace Talrenia.Printing.DTO;

/// <summary>
/// Outcome of a print job, written as JSON to the status file.
/// </summary>
public class PrintJobResult
{
    public string IDPrintQueue { get; set; } = string.Empty;
    public string? PrinterName { get; set; }
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// The exception text when the job failed with an error.
    /// </summary>
    public string? ErrorDetails { get; set; }
}
