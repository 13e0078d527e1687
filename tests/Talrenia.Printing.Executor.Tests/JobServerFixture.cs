using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Talrenia.Printing.DTO;
using Talrenia.Printing.JobServer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Talrenia.Printing.Executor.Tests;

/// <summary>
/// Serves a copy of the sample jobs from the print server's stand-in on a free port of 127.0.0.1
/// and runs the executor against it as the launcher starts it.
/// </summary>
public sealed class JobServerFixture : IAsyncLifetime
{
    public const string Token = "test-token";

    private WebApplication? _server;

    public string JobsFolder { get; } = Directory.CreateTempSubdirectory("jobs-").FullName;

    public async Task InitializeAsync()
    {
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "jobs")))
            File.Copy(file, Path.Combine(JobsFolder, Path.GetFileName(file)));

        _server = JobServerApp.Create(0, Token, JobsFolder);
        await _server.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _server!.DisposeAsync();
        Directory.Delete(JobsFolder, recursive: true);
    }

    /// <summary>
    /// Runs Program.Main for the job and returns its exit code and the status file it left.
    /// </summary>
    public async Task<(int ExitCode, PrintJobResult Status)> RunAsync(string jobId, string token = Token, params string[] moreArgs)
    {
        string statusPath = Path.Combine(Path.GetTempPath(), $"printjob_{jobId}_status.json");
        File.Delete(statusPath);

        int exitCode = await Program.Main(["--job-id", jobId, "--token", token, "--server-url", _server!.Urls.First(), .. moreArgs]);

        return (exitCode, JsonSerializer.Deserialize<PrintJobResult>(await File.ReadAllTextAsync(statusPath))!);
    }
}
