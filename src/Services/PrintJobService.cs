/*
 * Runs one queued job from start to finish and turns the outcome into a process exit code, 0 for
 * success and 1 for failure. A single mutable PrintJobResult is reused for the whole run, and
 * StatusReporter rewrites its status file on each report, so only the latest state remains. The
 * run reports progress, downloads the request and its content to a temp file, and picks a
 * processor from the document type. The processor then runs, the temp file is deleted and the
 * final status is reported. Any exception along the way is caught and reported as a failure
 * instead.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using Talrenia.Printing.DTO;
using Talrenia.Printing.Executor.Models;

namespace Talrenia.Printing.Executor.Services;

/// <summary>
/// Service responsible for orchestrating the print job workflow
/// </summary>
public class PrintJobService
{
    private readonly ILogger<PrintJobService> _logger;
    private readonly ExecutorOptions _options;
    private readonly DocumentDownloader _downloader;
    private readonly ImagePrintProcessor _imagePrintProcessor;
    private readonly StatusReporter _statusReporter;
    private readonly SaveFileProcessor _saveFileProcessor;
    private readonly PdfPrintProcessor _pdfPrintProcessor;

    public PrintJobService(
        ILogger<PrintJobService> logger,
        IOptions<ExecutorOptions> options,
        DocumentDownloader downloader,
        ImagePrintProcessor imagePrintProcessor,
        StatusReporter statusReporter,
        SaveFileProcessor saveFileProcessor,
        PdfPrintProcessor pdfPrintProcessor)
    {
        _logger = logger;
        _options = options.Value;
        _downloader = downloader;
        _imagePrintProcessor = imagePrintProcessor;
        _statusReporter = statusReporter;
        _saveFileProcessor = saveFileProcessor;
        _pdfPrintProcessor = pdfPrintProcessor;
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so a value such as "pdf" or "Pdf" returns null and the
    /// job ends as "Unsupported document type".
    /// </summary>
    public PrintProcessor? GetProcessor(string documentType)
    {
        return documentType switch
        {
            "ImageZip" => _imagePrintProcessor,
            "SaveFile" => _saveFileProcessor,
            "PDF" => _pdfPrintProcessor,
            _ => null
        };
    }


    /// <summary>
    /// Executes the print job workflow
    /// </summary>
    public async Task<int> ExecuteAsync()
    {
        _logger.LogInformation("Starting print job execution for job {JobId}", _options.IDPrintQueue);

        // Create initial status
        var status = new PrintJobResult
        {
            IDPrintQueue = _options.IDPrintQueue,
            Success = false,
            Message = "Initializing"
        };

        // Exceptions from the download, a processor or the file delete all land in the catch
        // below, where they become a failed status and exit code 1.
        try
        {
            // Download content
            _logger.LogInformation("Downloading print job content");
            status.Message = "Downloading content";
            await _statusReporter.ReportStatusAsync(status);

            // Returns both the parsed request and the path of the local content file that the
            // chosen processor reads.
            var (jobRequest, tempFilePath) = await _downloader.DownloadJobContentAsync(_options.IDPrintQueue);

            // This is set before processing, so every later report carries the printer name,
            // including the one from the catch block.
            status.PrinterName = jobRequest.PrinterName;

            // Process the print job
            _logger.LogInformation("Processing print job");
            status.Message = $"Printing to {jobRequest.PrinterName}";
            await _statusReporter.ReportStatusAsync(status);

            var processor = GetProcessor(jobRequest.DocumentType);

            if (processor != null)
            {
                // Only Success and Message are copied from the processor's result, and its other
                // fields are dropped.
                var result = await processor.ProcessPrintJobAsync(jobRequest, tempFilePath);
                status.Success = result.Success;
                status.Message = result.Message;
            }
            else
            {
                status.Success = false;
                status.Message = "Unsupported document type";
                _logger.LogError("Unsupported document type: {DocumentType}", jobRequest.DocumentType);
            }
            // Clean up temp files
            _logger.LogInformation("Cleaning up resources");
            // The existence check keeps this step from throwing if the file is already gone.
            if (File.Exists(tempFilePath)) File.Delete(tempFilePath);

            await _statusReporter.ReportStatusAsync(status);
            _logger.LogInformation("Print job execution completed with status: {Success}", status.Success);

            return status.Success ? 0 : 1; // Return 0 for success, 1 for failure
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error executing print job");
            status.Success = false;
            status.Message = "Print job failed";
            // ErrorDetails is filled only on this path and holds the full exception text,
            // including the stack trace.
            status.ErrorDetails = ex.ToString();
            await _statusReporter.ReportStatusAsync(status);

            return 1; // Return error code
        }
    }
}
