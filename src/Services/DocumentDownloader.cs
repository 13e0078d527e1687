/*
 * Fetches a print job from the server. It posts the job ID, reads the job description from the
 * response headers and streams the response body into a temporary file, then returns that file's
 * path with the request. All calls share one HttpClient whose default headers, set once in the
 * constructor, carry the bearer token, the assembly version and the machine name.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using Talrenia.Printing.DTO;
using Talrenia.Printing.Executor.Models;

namespace Talrenia.Printing.Executor.Services;

public class DocumentDownloader
{
    private readonly ILogger<DocumentDownloader> _logger;
    private readonly ExecutorOptions _options;
    private readonly HttpClient _httpClient;

    public DocumentDownloader(ILogger<DocumentDownloader> logger, IOptions<ExecutorOptions> options)
    {
        _logger = logger;
        _options = options.Value;
        _httpClient = new HttpClient();
        _httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + _options.Token);
        _httpClient.DefaultRequestHeaders.Add("X-Version", GetAssemblyVersion());
        _httpClient.DefaultRequestHeaders.Add("X-Machine-Name", Environment.MachineName);
    }
    public async Task<(PrintJobRequest request, string filePath)> DownloadJobContentAsync(string jobId)
    {
        // GetTempFileName creates an empty file at once, so the path already exists before the
        // request. The catch below deletes the file on failure; on success the caller owns it and
        // must delete it.
        var tempFilePath = Path.GetTempFileName();

        try
        {
            _logger.LogDebug("Downloading print job {JobId} to temp file {TempFilePath}", jobId, tempFilePath);

            var requestData = new DownloadPrintJobData { IDPrintQueue = jobId };
            var response = await _httpClient.PostAsJsonAsync(
                _options.ServerUrl + "/api/Print/DownloadPrintJob",
                requestData);

            // A non-2xx status throws HttpRequestException here, before any header is parsed or
            // any body byte is written.
            response.EnsureSuccessStatusCode();

            var request = PrintJobRequest.FromHeaders(response.Headers);

            // OpenOrCreate opens the empty file that GetTempFileName already created.
            await using (var tempFile = new FileStream(tempFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, bufferSize: 4096, FileOptions.Asynchronous))
            {
                await response.Content.CopyToAsync(tempFile);
                await tempFile.FlushAsync();

                _logger.LogInformation("Successfully downloaded print job {JobId}", jobId);
                return (request, tempFilePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to download print job {JobId}", jobId);

            if (File.Exists(tempFilePath))
            {
                File.Delete(tempFilePath);
            }

            // The exception is rethrown after cleanup, so callers see the original error and no
            // temp file is left behind.
            throw;
        }
    }

    /// <summary>
    /// Falls back to "1.0.0" when the assembly has no version, so the X-Version header always gets
    /// a value.
    /// </summary>
    private string GetAssemblyVersion()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        return version?.ToString() ?? "1.0.0";
    }
}
