/*
 * These tests check the executor's rules directly, without the job server. They build
 * HttpResponseHeaders by hand to cover how FromHeaders reads, defaults and refuses job headers.
 * They give ParseSaveFolders a mix of valid and broken entries, and feed the two processors files
 * they must refuse. They also trace GetDrawBounds of both layouts with concrete numbers.
 */
using System.Drawing;
using System.IO.Compression;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging.Abstractions;
using Talrenia.Printing.DTO;
using Talrenia.Printing.Executor.Models;
using Talrenia.Printing.Executor.Services;

namespace Talrenia.Printing.Executor.Tests;

/// <summary>
/// The rules that the jobs rest on: the job headers, the save folders, the processors' refusals and
/// the page layout.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// The two headers FromHeaders requires; each test copies them with new(RequiredHeaders), so
    /// this shared dictionary is never changed.
    /// </summary>
    private static readonly Dictionary<string, string> RequiredHeaders = new()
    {
        ["X-ID-Print-Queue"] = "7",
        ["X-Document-Type"] = "PDF",
    };

    private static HttpResponseHeaders Headers(Dictionary<string, string> values)
    {
        // Taking the headers from a new HttpResponseMessage gives the same type the executor reads
        // from a download response.
        HttpResponseHeaders headers = new HttpResponseMessage().Headers;
        foreach ((string name, string value) in values)
            headers.Add(name, value);
        return headers;
    }

    [Fact]
    public void FromHeadersReadsTheJobAndDefaultsTheOptionalHeaders()
    {
        // "vertical" parses because Duplex is read with ignoreCase, and "True" is accepted by
        // bool.Parse.
        PrintJobRequest request = PrintJobRequest.FromHeaders(Headers(new(RequiredHeaders)
        {
            ["X-Printer-Name"] = "FilePrinter",
            ["X-Copies"] = "3",
            ["X-Duplex"] = "vertical",
            ["X-Paper-Source"] = "Cassette",
            ["X-Print-To-File"] = "True",
            ["X-File-Name"] = "a.txt",
            ["X-Save-Target"] = "docs",
        }));
        PrintJobRequest minimal = PrintJobRequest.FromHeaders(Headers(RequiredHeaders));

        Assert.Equal(("7", "PDF", "FilePrinter", (short)3, PrintDuplex.Vertical, "Cassette", true, "a.txt", "docs"),
            (request.IDPrintQueue, request.DocumentType, request.PrinterName, request.Copies, request.Duplex,
             request.PaperSource, request.PrintToFile, request.FileName, request.SaveTarget));
        // With only the required headers, Copies falls back to 1, Duplex to Default, PaperSource
        // to null and PrintToFile to false.
        Assert.Equal(((short)1, PrintDuplex.Default, (string?)null, false),
            (minimal.Copies, minimal.Duplex, minimal.PaperSource, minimal.PrintToFile));
    }

    /// <summary>
    /// A null value means the header is left out. " " counts as missing because Get treats
    /// whitespace as absent. "70000" is above short.MaxValue (32767) and overflows. "two",
    /// "Sideways" and "yes" fail to parse. All of these must come out as InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData("X-ID-Print-Queue", null)]
    [InlineData("X-Document-Type", " ")]
    [InlineData("X-Copies", "two")]
    [InlineData("X-Copies", "70000")]
    [InlineData("X-Duplex", "Sideways")]
    [InlineData("X-Print-To-File", "yes")]
    public void FromHeadersRefusesAMissingRequiredOrMalformedHeader(string name, string? value)
    {
        Dictionary<string, string> values = new(RequiredHeaders);
        // Removing first and then re-adding replaces a required header or drops it entirely when
        // value is null.
        values.Remove(name);
        if (value is not null)
            values[name] = value;

        Assert.Throws<InvalidDataException>(() => PrintJobRequest.FromHeaders(Headers(values)));
    }

    [Fact]
    public void ParseSaveFoldersKeepsWellFormedEntriesByCaseInsensitiveName()
    {
        // The expected result drops entries with an empty name, no '=' or a blank folder. It trims
        // " Scans = /c=d " at its first '=' to the name Scans and the folder /c=d. It lets the
        // later DOCS=/e replace docs=/a.
        var folders = ExecutorOptions.ParseSaveFolders(["docs=/a", "=/b", "no-separator", "empty= ", " Scans = /c=d ", "DOCS=/e"]);

        Assert.Equal(["/c=d", "/e"], folders.Values.Order());
        Assert.Equal("/e", folders["Docs"]);
        Assert.Equal("/c=d", folders["scans"]);
        // A null argument must give an empty dictionary, not an exception.
        Assert.Empty(ExecutorOptions.ParseSaveFolders(null));
    }

    [Theory]
    [InlineData(new[] { "readme.txt" }, "No images found in zip file")]
    [InlineData(new[] { "p1.png", "p1.json", "P2.PNG", "p2.json" }, "No page info found for P2.PNG")]
    public async Task ImageZipWithoutImagesOrPageInfoFails(string[] entries, string message)
    {
        // A Guid name keeps parallel or repeated runs from sharing a zip.
        string zipPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
        using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            // The page info is matched by exact name, so "P2.PNG" has none beside "p2.json".
            foreach (string entry in entries)
            {
                using StreamWriter writer = new(zip.CreateEntry(entry).Open());
                // Each entry holds "{}", so the only thing that differs between the cases is the
                // entry names.
                writer.Write("{}");
            }
        }

        PrintJobResult result = await new ImagePrintProcessor(NullLogger<ImagePrintProcessor>.Instance)
            .ProcessPrintJobAsync(new PrintJobRequest { IDPrintQueue = "7", PrinterName = "FilePrinter" }, zipPath);

        Assert.False(result.Success);
        Assert.Equal(message, result.Message);
    }

    [Fact]
    public async Task PdfJobWithAFileThatIsNotAPdfFails()
    {
        // GetTempFileName creates the file, which is then overwritten with plain text that PDFium
        // cannot open.
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "not a PDF");

        PrintJobResult result = await new PdfPrintProcessor(NullLogger<PdfPrintProcessor>.Instance)
            .ProcessPrintJobAsync(new PrintJobRequest { IDPrintQueue = "7", PrinterName = "FilePrinter" }, path);
        File.Delete(path);

        Assert.False(result.Success);
        Assert.StartsWith("Error printing: PDFium could not open the PDF", result.Message);
    }

    /// <summary>
    /// The page bounds are (10, 20, 850, 1100): a smaller image keeps its size, a larger one is
    /// scaled down to fit with its aspect ratio, and the hard margins move the origin back.
    /// </summary>
    [Theory]
    [InlineData(400, 300, 0f, 0f, 10f, 20f, 400f, 300f)]
    [InlineData(1700, 2200, 12.5f, 10f, -2.5f, 10f, 850f, 1100f)]
    [InlineData(2000, 1000, 0f, 0f, 10f, 20f, 850f, 425f)]
    public void PageImageLayoutFitsTheImageIntoThePageBounds(int width, int height, float hardMarginX, float hardMarginY,
        float x, float y, float drawWidth, float drawHeight)
    {
        // With bounds 850 x 1100, the second case gives scale min(1, 850/1700, 1100/2200) = 0.5,
        // so 850 x 1100 at (10 - 12.5, 20 - 10). The third case gives min(0.425, 1.1) = 0.425, so
        // 850 x 425. The first case clamps the scale to 1.
        RectangleF bounds = PageImageLayout.GetDrawBounds(new Size(width, height), new Rectangle(10, 20, 850, 1100), hardMarginX, hardMarginY);

        Assert.Equal(new RectangleF(x, y, drawWidth, drawHeight), bounds);
    }

    [Fact]
    public void PdfPageLayoutTurnsPointsInto100DpiPixels()
    {
        // 595 x 842 points at 100/72 gives about 826.4 x 1169.4; the test expects the fractions
        // dropped.
        RectangleF bounds = PdfPageLayout.GetDrawBounds(new SizeF(595, 842), new Rectangle(0, 0, 2000, 2000), 0, 0);

        Assert.Equal(new RectangleF(0, 0, 826, 1169), bounds);
    }
}
