/*
 * Prints a job delivered as a zip archive of page images, where each image is paired with a JSON
 * PageInfo entry. Image entries are chosen by extension, and each one's sidecar JSON is read and
 * deserialised. The resulting streams go to an ImagePrintDocument, which prints them to the
 * printer the request names. Failures inside the processing step end in a PrintJobResult whose
 * Success is false and whose message says what went wrong; they are not rethrown.
 */
using Microsoft.Extensions.Logging;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Text.Json;
using Talrenia.Printing.DTO;

namespace Talrenia.Printing.Executor.Services;

public class ImagePrintProcessor(ILogger<ImagePrintProcessor> logger) : PrintProcessor(logger)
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
            _logger.LogInformation("Processing image print job for {JobId} to printer {PrinterName}",
                request.IDPrintQueue, request.PrinterName);

            using (var zip = ZipFile.OpenRead(filePath))
            {
                // Only .png, .jpg and .jpeg entries count, and the match ignores case. Pages print
                // in the order the entries appear in the archive.
                var imageEntries = zip.Entries.Where(a => a.FullName.EndsWith(".png", StringComparison.InvariantCultureIgnoreCase)
                || a.FullName.EndsWith(".jpg", StringComparison.InvariantCultureIgnoreCase)
                || a.FullName.EndsWith(".jpeg", StringComparison.InvariantCultureIgnoreCase)).ToList();

                if (imageEntries.Count == 0)
                {
                    result.Message = "No images found in zip file";
                    _logger.LogWarning("No images found in zip file for job {JobId}", request.IDPrintQueue);
                    return result;
                }

                var pageInfos = zip.Entries.Where(a => a.FullName.EndsWith(".json", StringComparison.InvariantCultureIgnoreCase)).ToList();
                var imageStreams = new List<ImagePage>();
                foreach (var img in imageEntries)
                {
                    // ChangeExtension keeps the folder and the stem, so scans/p1.PNG looks for
                    // scans/p1.json. The == match is case-sensitive, so an entry named
                    // scans/p1.JSON would not be found.
                    var pageInfoName = Path.ChangeExtension(img.FullName, ".json");
                    var pageInfoReport = pageInfos.FirstOrDefault(a => a.FullName == pageInfoName);

                    // A missing sidecar fails the whole job before anything prints. The entry
                    // streams already opened are closed first, and the failure is returned, not
                    // thrown.
                    if (pageInfoReport == null)
                    {
                        result.Message = "No page info found for " + img.FullName;
                        _logger.LogWarning("No page info found for {ImageName} in job {JobId}", img.FullName, request.IDPrintQueue);
                        foreach (var item in imageStreams)
                        {
                            item.Stream.Dispose();
                        }
                        return result;
                    }

                    using (var pageInfoStream = pageInfoReport.Open())
                    {
                        var pageInfo = JsonSerializer.Deserialize<PageInfo>(
                            await new StreamReader(pageInfoStream).ReadToEndAsync())
                            ?? throw new Exception("Error deserializing page info for " + img.FullName);

                        // The entry stream is still tied to the open archive. ImagePrintDocument
                        // reads it in its constructor, so the document must be built before the
                        // using block closes the zip.
                        imageStreams.Add(new ImagePage(img.Open(), pageInfo));
                    }
                }
                var printerSettings = CreatePrinterSettings(request);
                using ImagePrintDocument printDocument = new(imageStreams, printerSettings.PrinterSettings, printerSettings.PageSettings.PaperSource);
                printDocument.Print();
                // During construction the document already copied these streams into its own temp
                // files, so closing them here only releases the archive entries.
                foreach (var image in imageStreams)
                {
                    image.Stream.Dispose();
                }

                result.Success = true;
                // The message also names the paper source from the settings that
                // CreatePrinterSettings returned, not only the printer.
                result.Message = "Successfully printed to " + request.PrinterName + " " + printerSettings.PageSettings.PaperSource.SourceName;

                _logger.LogInformation("Successfully printed job {JobId} to printer {PrinterName}",
                    request.IDPrintQueue, request.PrinterName);
            }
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
