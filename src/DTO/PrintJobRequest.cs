using System.Globalization;
using System.Net.Http.Headers;

namespace Talrenia.Printing.DTO;

/// <summary>
/// Settings of one queued print job, sent by the server as headers of the download response.
/// </summary>
public class PrintJobRequest
{
    public string IDPrintQueue { get; set; } = string.Empty;
    public string PrinterName { get; set; } = string.Empty;

    /// <summary>
    /// Selects the processor: "ImageZip", "PDF" or "SaveFile".
    /// </summary>
    public string DocumentType { get; set; } = string.Empty;
    public short Copies { get; set; } = 1;
    public PrintDuplex Duplex { get; set; }

    /// <summary>
    /// Tray name; null keeps the printer's default paper source.
    /// </summary>
    public string? PaperSource { get; set; }
    public bool PrintToFile { get; set; }

    /// <summary>
    /// Name of the saved file for SaveFile jobs.
    /// </summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// Name of the allow-listed folder for SaveFile jobs.
    /// </summary>
    public string SaveTarget { get; set; } = string.Empty;

    /// <summary>
    /// Reads the job from the download response's headers, one header per property. The job ID
    /// and document type are required; a missing required header or a value that does not parse
    /// throws InvalidDataException, and the other headers fall back to their defaults.
    /// </summary>
    public static PrintJobRequest FromHeaders(HttpResponseHeaders headers)
    {
        return new PrintJobRequest
        {
            IDPrintQueue = Get(headers, "X-ID-Print-Queue") ?? throw Missing("X-ID-Print-Queue"),
            DocumentType = Get(headers, "X-Document-Type") ?? throw Missing("X-Document-Type"),
            PrinterName = Get(headers, "X-Printer-Name") ?? string.Empty,
            Copies = Parse(headers, "X-Copies", (short)1, value => short.Parse(value, CultureInfo.InvariantCulture)),
            Duplex = Parse(headers, "X-Duplex", PrintDuplex.Default, value =>
                Enum.TryParse(value, ignoreCase: true, out PrintDuplex duplex) && Enum.IsDefined(duplex) ? duplex : throw new FormatException()),
            PaperSource = Get(headers, "X-Paper-Source"),
            PrintToFile = Parse(headers, "X-Print-To-File", false, bool.Parse),
            FileName = Get(headers, "X-File-Name") ?? string.Empty,
            SaveTarget = Get(headers, "X-Save-Target") ?? string.Empty,
        };
    }

    private static string? Get(HttpResponseHeaders headers, string name)
    {
        string? value = headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static T Parse<T>(HttpResponseHeaders headers, string name, T defaultValue, Func<string, T> parse)
    {
        string? value = Get(headers, name);
        if (value is null)
            return defaultValue;

        try
        {
            return parse(value);
        }
        catch (Exception ex) when (ex is FormatException or OverflowException)
        {
            throw new InvalidDataException($"Header {name} has an invalid value '{value}'.", ex);
        }
    }

    private static InvalidDataException Missing(string name) => new($"Header {name} is missing.");
}
