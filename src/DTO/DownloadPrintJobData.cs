namespace Talrenia.Printing.DTO;

/// <summary>
/// JSON body of the request that downloads one queued print job.
/// </summary>
public class DownloadPrintJobData
{
    public string IDPrintQueue { get; set; } = string.Empty;
}
