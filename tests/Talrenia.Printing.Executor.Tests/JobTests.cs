/*
 * Each test runs one job end to end through the fixture's RunAsync, which clears the job's status
 * file before the run and reads it afterwards. The tests then check the exit code (0 on success, 1
 * on failure) and the status message. Print jobs are checked further through the PostScript that
 * the queue writes under printfiles, and save jobs through the folder they write into.
 */
namespace Talrenia.Printing.Executor.Tests;

/// <summary>
/// Each job through Program.Main against the print server's stand-in and the CUPS queue FilePrinter.
/// </summary>
public class JobTests(JobServerFixture server) : IClassFixture<JobServerFixture>
{
    [Fact]
    public async Task UnsupportedDocumentTypeFails()
    {
        // Job 106 comes from the copied sample jobs, and its document type matches none of the
        // processors.
        var (exitCode, status) = await server.RunAsync("106");

        Assert.Equal(1, exitCode);
        Assert.Equal("Unsupported document type", status.Message);
    }

    [Theory]
    [InlineData("105", "wrong-token", "401")]
    [InlineData("999", JobServerFixture.Token, "404")]
    public async Task RefusedDownloadFailsAndLeavesNoTempFile(string jobId, string token, string statusCode)
    {
        // Taking a snapshot of the tmp*.tmp names first means only files created during this run
        // can fail the final assertion.
        string[] tempFilesBefore = Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp");

        // The wrong token gets 401 from the server's Authorization check, and job 999 gets 404
        // because no 999.json exists.
        var (exitCode, status) = await server.RunAsync(jobId, token);

        Assert.Equal(1, exitCode);
        Assert.Equal("Print job failed", status.Message);
        Assert.Contains(statusCode, status.ErrorDetails);
        Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp").Except(tempFilesBefore));
    }

    [Fact]
    public async Task SaveFileJobSavesIntoTheAllowListedFolder()
    {
        // A new empty folder for each run, so the saved file cannot be left over from an earlier
        // run.
        string folder = Directory.CreateTempSubdirectory().FullName;

        // The job's target is "docs": names are matched case-insensitively.
        var (exitCode, status) = await server.RunAsync("105", moreArgs: ["--save-folder", "Docs=" + folder]);

        string saved = Path.Combine(folder, "hello.txt");
        Assert.Equal(0, exitCode);
        Assert.Equal("Saved " + saved, status.Message);
        // The saved bytes must match the job's content file, hello.txt, in the fixture's jobs
        // folder.
        Assert.Equal(File.ReadAllBytes(Path.Combine(server.JobsFolder, "hello.txt")), File.ReadAllBytes(saved));
    }

    [Theory]
    [InlineData("105", "other", "Unknown save target: docs")]
    [InlineData("107", "docs", "Invalid file name: ../escaped.txt")]
    public async Task SaveFileJobRefusalsWriteNothing(string jobId, string folderName, string message)
    {
        // 107.json is written on every run of this theory, because the fixture's jobs folder is
        // shared by all tests of the class; only the 107 case reads it.
        File.WriteAllText(Path.Combine(server.JobsFolder, "107.json"),
            """{ "Content": "hello.txt", "X-ID-Print-Queue": "107", "X-Document-Type": "SaveFile", "X-File-Name": "../escaped.txt", "X-Save-Target": "docs" }""");
        string root = Directory.CreateTempSubdirectory().FullName;

        // The target folder is a child of root that does not exist yet.
        var (exitCode, status) = await server.RunAsync(jobId, moreArgs: ["--save-folder", folderName + "=" + Path.Combine(root, "folder")]);

        Assert.Equal(1, exitCode);
        Assert.Equal(message, status.Message);
        // Root must stay empty because SaveFileWriter refuses before it reaches CreateDirectory,
        // so not even the target folder appears.
        Assert.Empty(Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories));
    }

    /// <summary>
    /// The sample jobs 102 (a zip of two page images) and 104 (a PDF of two pages) print to a file.
    /// </summary>
    [Theory]
    [InlineData("102", "Successfully printed to FilePrinter Cassette")]
    [InlineData("104", "Successfully printed to FilePrinter Manual Feed")]
    public async Task PrintJobPrintsEveryPageToTheFile(string jobId, string message)
    {
        // printfiles is relative to the current directory; clearing it lets Assert.Single see only
        // this run's output.
        if (Directory.Exists("printfiles"))
            Directory.Delete("printfiles", recursive: true);

        var (exitCode, status) = await server.RunAsync(jobId);

        Assert.Equal(0, exitCode);
        Assert.Equal(message, status.Message);
        string[] postScript = File.ReadAllLines(Assert.Single(Directory.GetFiles("printfiles")));
        // %%Page: comments count pages and /ImageType lines count images, so each of the two pages
        // must carry one image.
        Assert.Equal(2, postScript.Count(line => line.StartsWith("%%Page:")));
        Assert.Equal(2, postScript.Count(line => line.Contains("/ImageType")));
    }
}
