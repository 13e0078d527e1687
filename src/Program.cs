/*
 * Parses the command line into a job ID, token, server URL, debug flag and save-folder map, builds
 * a dependency-injection container from them and hands control to PrintJobService, whose
 * ExecuteAsync result becomes the process exit code. The parsed values reach the services through
 * IOptions<ExecutorOptions>. The container lives for a single handler run and is disposed when
 * that run ends.
 */
using System.CommandLine;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Talrenia.Printing.Executor.Services;
using Talrenia.Printing.Executor.Models;

namespace Talrenia.Printing.Executor;

public class Program
{
    public static async Task<int> Main(string[] args)
    {
        var rootCommand = new RootCommand("Talrenia Print Job Executor");

        // Options left off the command line arrive as null, or false for --debug, and are passed
        // on as they are; none is marked required.
        var jobIdOption = new Option<string>(
            name: "--job-id",
            description: "The ID of the print job to process");

        var tokenOption = new Option<string>(
            name: "--token",
            description: "Authentication token for server communication");

        var serverUrlOption = new Option<string>(
            name: "--server-url",
            description: "URL of the print server");

        var debugOption = new Option<bool>(
            name: "--debug",
            description: "Enable debug mode");

        // --save-folder may be repeated, and every key=folder string lands in this array, which
        // ExecutorOptions.ParseSaveFolders turns into the dictionary stored in the options.
        var saveFolderOption = new Option<string[]>(
            name: "--save-folder",
            description: "Allow-listed folder for SaveFile jobs, as key=folder (repeat for each folder)");

        rootCommand.AddOption(jobIdOption);
        rootCommand.AddOption(tokenOption);
        rootCommand.AddOption(serverUrlOption);
        rootCommand.AddOption(debugOption);
        rootCommand.AddOption(saveFolderOption);

        rootCommand.SetHandler(async context =>
        {
            var jobId = context.ParseResult.GetValueForOption(jobIdOption);
            var token = context.ParseResult.GetValueForOption(tokenOption);
            var serverUrl = context.ParseResult.GetValueForOption(serverUrlOption);
            var debug = context.ParseResult.GetValueForOption(debugOption);
            var saveFolders = ExecutorOptions.ParseSaveFolders(context.ParseResult.GetValueForOption(saveFolderOption));

            // An exception from building the container or running the job is written to stderr and
            // mapped to exit code 1, so the handler itself does not throw.
            try
            {
                var services = new ServiceCollection();
                ConfigureServices(services, jobId, token, serverUrl, debug, saveFolders);

                using var serviceProvider = services.BuildServiceProvider();
                var executor = serviceProvider.GetRequiredService<PrintJobService>();
                context.ExitCode = await executor.ExecuteAsync();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Unhandled exception: {ex}");
                context.ExitCode = 1;
            }
        });

        // InvokeAsync returns the ExitCode set in the handler, or a nonzero parser code when the
        // arguments cannot be parsed.
        return await rootCommand.InvokeAsync(args);
    }

    private static void ConfigureServices(ServiceCollection services, string jobId, string token, string serverUrl, bool debug, Dictionary<string, string> saveFolders)
    {
        // Добавляем логирование
        services.AddLogging(builder =>
        {
            builder.AddConsole();
            // Debug lowers the minimum level so that LogDebug calls, such as the downloader's
            // temp-file message, reach the console.
            if (debug)
                builder.SetMinimumLevel(LogLevel.Debug);
            else
                builder.SetMinimumLevel(LogLevel.Information);
        });

        // Настраиваем опции
        services.Configure<ExecutorOptions>(options =>
        {
            options.IDPrintQueue = jobId;
            options.Token = token;
            options.ServerUrl = serverUrl;
            options.Debug = debug;
            options.SaveFolders = saveFolders;
        });

        // Регистрируем сервисы
        services.AddSingleton<PrintJobService>();
        services.AddSingleton<DocumentDownloader>();
        services.AddSingleton<StatusReporter>();
        services.AddSingleton<ImagePrintProcessor>();
        services.AddSingleton<SaveFileProcessor>();
        services.AddSingleton<PdfPrintProcessor>();
    }
}
