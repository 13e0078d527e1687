using System.Text.Json;
using Microsoft.Extensions.Options;
using Talrenia.Printing.DTO;
using Talrenia.Printing.Executor.Models;

namespace Talrenia.Printing.Executor.Services;

/// <summary>
/// Service responsible for reporting task status back to the launcher
/// </summary>
public class StatusReporter
{
    private readonly ILogger<StatusReporter> _logger;
    private readonly ExecutorOptions _options;
    /// <summary>
    /// One status file per job in the temp folder, so concurrent executors with different job IDs
    /// do not overwrite each other.
    /// </summary>
    private readonly string _statusFilePath;

    public StatusReporter(ILogger<StatusReporter> logger, IOptions<ExecutorOptions> options)
    {
        _logger = logger;
        _options = options.Value;

        // Path of the local file that stores status
        _statusFilePath = Path.Combine(
            Path.GetTempPath(),
            $"printjob_{_options.IDPrintQueue}_status.json");

        _logger.LogDebug("Status will be reported to file: {StatusFilePath}", _statusFilePath);
    }

    /// <summary>
    /// Reports task status to the local file
    /// </summary>
    public async Task ReportStatusAsync(PrintJobResult status)
    {
        // Reporting failures are logged and swallowed, so a status write can never abort the print
        // job itself.
        try
        {
            string json = JsonSerializer.Serialize(status, new JsonSerializerOptions { WriteIndented = true });
            // The whole file is replaced on each report, so only the latest status survives.
            await File.WriteAllTextAsync(_statusFilePath, json);

            _logger.LogDebug("Reported status: {Status}", status.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to report status");
        }
    }
}
