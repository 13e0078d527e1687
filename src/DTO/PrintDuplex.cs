namespace Talrenia.Printing.DTO;

/// <summary>
/// Duplex mode requested for a print job.
/// </summary>
public enum PrintDuplex
{
    /// <summary>
    /// Leaves the printer's own duplex default as it is.
    /// </summary>
    Default,
    Simplex,
    Vertical,
    Horizontal
}
