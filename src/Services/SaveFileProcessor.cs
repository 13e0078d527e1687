/*
 * Handles "SaveFile" jobs. Instead of printing, it copies the downloaded content through
 * SaveFileWriter.SaveAsync into one of the configured save folders, chosen by the request's
 * SaveTarget. Failures are not thrown: they come back as a result with Success false and a
 * message.
 */
using Microsoft.Extensions.Options;
using Talrenia.Printing.DTO;
using Talrenia.Printing.Executor.Models;

namespace Talrenia.Printing.Executor.Services;

public class SaveFileProcessor : PrintProcessor
{
    private readonly ExecutorOptions _options;

    public SaveFileProcessor(ILogger<SaveFileProcessor> logger, IOptions<ExecutorOptions> options)
        : base(logger)
    {
        _options = options.Value;
    }

    public override async Task<PrintJobResult> ProcessPrintJobAsync(PrintJobRequest request, string filePath)
    {
        PrintJobResult result = new PrintJobResult
        {
            IDPrintQueue = request.IDPrintQueue,
            PrinterName = request.PrinterName,
            Success = false,
            Message = "Saving " + request.FileName + " to " + request.SaveTarget
        };

        try
        {
            // FileShare.ReadWrite lets other handles keep the file open for writing. The stream is
            // disposed before this method returns, so the caller can delete the temp file
            // afterwards.
            await using FileStream content = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufferSize: 4096, useAsync: true);
            string savedPath = await SaveFileWriter.SaveAsync(_options.SaveFolders, request.SaveTarget, request.FileName, content);

            result.Success = true;
            result.Message = "Saved " + savedPath;
            _logger.LogInformation("Saved job {JobId} to {Path}", request.IDPrintQueue, savedPath);
        }
        catch (SaveFileException ex)
        {
            result.Message = ex.Message;
            _logger.LogError("Refused save job {JobId}: {Message}", request.IDPrintQueue, ex.Message);
        }
        catch (Exception ex)
        {
            result.Message = "Error saving file: " + ex.Message;
            _logger.LogError(ex, "Error saving job {JobId} to {SaveTarget}", request.IDPrintQueue, request.SaveTarget);
        }

        return result;
    }
}
