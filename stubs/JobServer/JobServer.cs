// Stand-in for the print server, which is not on these machines. It answers the executor's
// POST /api/Print/DownloadPrintJob from a folder of jobs: for job ID, the file ID.json holds the
// job's response headers and, under "Content", the name of its content file in the same folder.
// Start: dotnet run --project stubs/JobServer -- --port 5080 --token TOKEN --jobs "$PWD/stubs/jobs"
// (--jobs absolute: dotnet run starts it in its own project folder)
using System.Text.Json;

namespace Talrenia.Printing.JobServer;

public static class JobServerApp
{
    public static async Task Main(string[] args)
    {
        IConfiguration settings = new ConfigurationBuilder().AddCommandLine(args).Build();
        await using WebApplication app = Create(
            int.Parse(settings["port"] ?? "5080"),
            settings["token"] ?? throw new ArgumentException("--token is required"),
            settings["jobs"] ?? throw new ArgumentException("--jobs is required"));
        await app.RunAsync();
    }

    /// <summary>
    /// Builds the server, bound to 127.0.0.1 only; port 0 takes a free port, which app.Urls
    /// gives once it has started.
    /// </summary>
    public static WebApplication Create(int port, string token, string jobsFolder)
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        WebApplication app = builder.Build();

        app.MapPost("/api/Print/DownloadPrintJob", (HttpContext context, DownloadRequest request) =>
        {
            if (context.Request.Headers.Authorization != "Bearer " + token)
                return Results.Unauthorized();

            // Only a plain name is looked up, so a request cannot reach outside the jobs folder.
            string settingsPath = Path.Combine(jobsFolder, Path.GetFileName(request.IDPrintQueue ?? "") + ".json");
            if (!File.Exists(settingsPath))
                return Results.NotFound();

            Dictionary<string, string> job = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(settingsPath))!;
            foreach ((string name, string value) in job.Where(setting => setting.Key != "Content"))
                context.Response.Headers[name] = value;

            return Results.File(Path.GetFullPath(Path.Combine(jobsFolder, job["Content"])), "application/octet-stream");
        });

        return app;
    }

    /// <summary>
    /// The executor's DownloadPrintJobData.
    /// </summary>
    public record DownloadRequest(string? IDPrintQueue);
}
