/*
 * Base class for job processors: subclasses implement ProcessPrintJobAsync, and they can call
 * CreatePrinterSettings to turn a request into System.Drawing.Printing settings. Those settings
 * cover the printer name, copies, duplex and a paper source matched by name. When print-to-file is
 * requested they also set an output file with a unique name under a printfiles folder.
 */
using System.Drawing.Printing;
using Talrenia.Printing.DTO;

namespace Talrenia.Printing.Executor.Services;

public abstract class PrintProcessor
{
    protected readonly ILogger<PrintProcessor> _logger;

    public abstract Task<PrintJobResult> ProcessPrintJobAsync(PrintJobRequest request, string filePath);

    protected PrintProcessor(ILogger<PrintProcessor> logger)
    {
        _logger = logger;
    }

    protected PrintSettings CreatePrinterSettings(PrintJobRequest printData)
    {
        PrinterSettings printerSettings = new PrinterSettings();
        ApplyJobSettings(printerSettings, printData);

        PageSettings pageSettings = new PageSettings(printerSettings);
        // Trimmed names are compared ignoring case and the first match wins. If nothing matches,
        // or the request has no PaperSource, the printer's default source stays.
        foreach (PaperSource ps in printerSettings.PaperSources)
        {
            if (string.Equals(ps.SourceName.Trim(), printData.PaperSource?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                pageSettings.PaperSource = ps;
                break;
            }
        }

        if (printData.PrintToFile)
        {

            // The timestamp follows the job ID directly with no separator; for example, job "A7"
            // gives "A7" followed by the local time in yyyy-MM-dd-HH-mm-ss form.
            string baseFileName = printData.IDPrintQueue + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss");
            // This relative path resolves against the process's current directory.
            string folder = "printfiles";
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            int count = 0;
            string fileName;
            // Counter suffixes are tried from -0 upward until a name is found that does not exist
            // yet.
            do
            {
                fileName = Path.Combine(folder, $"{baseFileName}-{count}.pdf");
                count++;
            } while (File.Exists(fileName));

            printerSettings.PrintToFile = true;
            printerSettings.PrintFileName = fileName;
        }


        return new PrintSettings
        {
            PrinterSettings = printerSettings,
            PageSettings = pageSettings
        };
    }

    /// <summary>
    /// Applies the job-level settings (name, copies, duplex) from the request
    /// onto a freshly created printer settings instance.
    /// </summary>
    public static void ApplyJobSettings(PrinterSettings printerSettings, PrintJobRequest printData)
    {
        printerSettings.PrinterName = printData.PrinterName;
        printerSettings.Copies = printData.Copies;

        // A null here means the request's value has no mapping, and the printer's default duplex
        // is kept.
        Duplex? duplex = ToPrinterDuplex(printData.Duplex);
        if (duplex.HasValue)
            printerSettings.Duplex = duplex.Value;
    }

    public static Duplex? ToPrinterDuplex(PrintDuplex duplex) => duplex switch
    {
        PrintDuplex.Simplex => Duplex.Simplex,
        PrintDuplex.Vertical => Duplex.Vertical,
        PrintDuplex.Horizontal => Duplex.Horizontal,
        _ => null,
    };

    /// <summary>
    /// Pairs the printer and page settings, and both must be set when it is created.
    /// </summary>
    public class PrintSettings
    {
        public required PrinterSettings PrinterSettings { get; set; }
        public required PageSettings PageSettings { get; set; }
    }
}
