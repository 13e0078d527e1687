/*
 * Prints a job whose file is a PDF. The whole file is read into memory, loaded through
 * PdfiumDocument and printed with PdfPrintDocument, using the printer and paper source from the
 * request's settings. Any exception raised while loading or printing is returned as a failed
 * PrintJobResult instead of being thrown.
 */
using Microsoft.Extensions.Logging;
using System.Drawing.Printing;
using Talrenia.Printing.DTO;

namespace Talrenia.Printing.Executor.Services;

public class PdfPrintProcessor(ILogger<PdfPrintProcessor> logger) : PrintProcessor(logger)
{
    public override async Task<PrintJobResult> ProcessPrintJobAsync(PrintJobRequest request, string filePath)
    {
        var result = new PrintJobResult
        {
            IDPrintQueue = request.IDPrintQueue,
            PrinterName = request.PrinterName,
            Success = false,
            Message = "Printing to " + request.PrinterName
        };

        try
        {
            _logger.LogInformation("Processing PDF print job for {JobId} to printer {PrinterName}",
                request.IDPrintQueue, request.PrinterName);

            // This using keeps the PDFium document open until the print document, declared later,
            // has been disposed.
            using var pdf = PdfiumDocument.Load(await File.ReadAllBytesAsync(filePath));

            // An empty PDF returns a failed result without printing, because a print run always
            // asks for at least one page and page 0 could not be loaded.
            if (pdf.PageCount == 0)
            {
                    result.Message = "No pages found in PDF";
                _logger.LogWarning("No pages found in PDF for job {JobId}", request.IDPrintQueue);
                return result;
            }

                var printerSettings = CreatePrinterSettings(request);
                using PdfPrintDocument printDocument = new(pdf, printerSettings.PrinterSettings, printerSettings.PageSettings.PaperSource);
                printDocument.Print();

                result.Success = true;
                    result.Message = "Successfully printed to " + request.PrinterName + " " + printerSettings.PageSettings.PaperSource.SourceName;

                _logger.LogInformation("Successfully printed job {JobId} ({PageCount} pages) to printer {PrinterName}",
                    request.IDPrintQueue, pdf.PageCount, request.PrinterName);
            
        }
        catch (Exception ex)
        {
            result.Success = false;
                    result.Message = "Error printing: " + ex.Message;

            _logger.LogError(ex, "Error printing job {JobId} to printer {PrinterName}",
                request.IDPrintQueue, request.PrinterName);
        }

        return result;
    }
}
