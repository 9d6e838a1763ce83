/*
 * Converts one local HTML file to a PDF by opening it in headless Chromium through Playwright and
 * printing the page. Main parses arguments into a ConvertOptions with TryParseArguments and
 * resolves both paths. It then calls ConfigureChromiumRuntime before starting Playwright, because
 * that step sets the process environment variables that Playwright and the browser read.
 * BuildPdfOptions turns the chosen size name into either a named Playwright format or an explicit
 * width and height from SupportedPaperSizes. Exit codes are 0 for help or success, 1 for bad
 * arguments, 2 for a missing input and 10 for any failure during conversion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Playwright;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        // A help flag leaves error null, so only the usage text prints and the exit code is 0. A
        // parse error prints its message first and exits with 1.
        if (!TryParseArguments(args, out ConvertOptions options, out string? error))
        {
            if (!string.IsNullOrWhiteSpace(error))
            {
                Console.Error.WriteLine(error);
                Console.Error.WriteLine();
            }

            PrintUsage();
            return string.IsNullOrWhiteSpace(error) ? 0 : 1;
        }

        // Relative paths resolve against the executable's directory, not the current working
        // directory, so "out.pdf" becomes BaseDirectory plus "out.pdf". Absolute paths pass
        // through unchanged.
        string htmlFile = Path.GetFullPath(options.InputFile, AppContext.BaseDirectory);
        string pdfFile = Path.GetFullPath(options.OutputFile, AppContext.BaseDirectory);

        if (!File.Exists(htmlFile))
        {
            Console.Error.WriteLine($"Input file does not exist: {htmlFile}");
            return 2;
        }

        try
        {
            // GetDirectoryName returns null for a root path, and creation is then skipped.
            string? outputDirectory = Path.GetDirectoryName(pdfFile);
            if (!string.IsNullOrEmpty(outputDirectory))
            {
                Directory.CreateDirectory(outputDirectory);
            }

            // Must run before Playwright.CreateAsync so the browsers path and the temp variables
            // are already in place when the driver and browser start.
            ConfigureChromiumRuntime();

            using IPlaywright playwright = await Playwright.CreateAsync();
            // With two using declarations, the browser is disposed before the Playwright instance,
            // because they are released in reverse order.
            await using IBrowser browser = await playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
            {
                Headless = true,
                ChromiumSandbox = false,
                Args = new[]
                {
                    "--disable-gpu",
                    "--no-first-run",
                    "--noerrdialogs",
                    "--disable-background-networking",
                    "--disable-default-apps",
                    "--disable-extensions"
                }
            });

            IPage page = await browser.NewPageAsync();
            string htmlUri = new Uri(htmlFile).AbsoluteUri;

            // Waits for the load event for up to 60000 ms. A timeout throws, lands in the catch
            // below and gives exit code 10.
            await page.GotoAsync(htmlUri, new PageGotoOptions
            {
                WaitUntil = WaitUntilState.Load,
                Timeout = 60000
            });

            // Adds a fixed delay after load so scripts can finish changing the page. A value of 0
            // skips it, and the default is 1000 ms.
            if (options.WaitMs > 0)
            {
                await page.WaitForTimeoutAsync(options.WaitMs);
            }

            PagePdfOptions pdfOptions = BuildPdfOptions(options, pdfFile);

            await page.PdfAsync(pdfOptions);
            Console.WriteLine($"PDF created successfully: {pdfFile}");
            return 0;
        }
        catch (Exception ex)
        {
            // Writes the full exception text, including the stack trace.
            Console.Error.WriteLine(ex.ToString());
            return 10;
        }
    }

    /// <summary>
    /// Scans args left to right. An option takes the next argument as its value through
    /// TryGetNextValue, and any other argument not starting with '-' is positional. Parsing stops
    /// at the first failure. Options may sit anywhere among the positionals, and a repeated option
    /// keeps its last value.
    /// </summary>
    internal static bool TryParseArguments(string[] args, out ConvertOptions options, out string? error)
    {
        options = new ConvertOptions();
        error = null;

        var positional = new List<string>();

        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];

            switch (arg)
            {
                // "/?" has to be matched here, because it does not start with '-' and the default
                // branch would otherwise treat it as a positional path.
                case "-h":
                case "--help":
                case "/?":
                    error = null;
                    return false;

                case "-w":
                    if (!TryGetNextValue(args, ref i, arg, out string? waitValue, out error))
                    {
                        return false;
                    }

                    // The value is taken blindly from the next argument, so "-w -5" reaches this
                    // check and is rejected here as negative. Non-numbers and values outside the
                    // int range also fail TryParse.
                    if (!int.TryParse(waitValue, out int waitMs) || waitMs < 0)
                    {
                        error = "The -w option must be a non-negative integer number of milliseconds.";
                        return false;
                    }

                    options.WaitMs = waitMs;
                    break;

                case "-s":
                    if (!TryGetNextValue(args, ref i, arg, out string? sizeValue, out error))
                    {
                        return false;
                    }

                    // The lookup ignores case, so "a4" matches. The canonical Name "A4" is stored,
                    // which keeps the later lookup in BuildPdfOptions exact.
                    if (!SupportedPaperSizes.Values.TryGetValue(sizeValue, out PaperSize? paperSize))
                    {
                        error = $"Unsupported page size: {sizeValue}. Supported values: {string.Join(", ", SupportedPaperSizes.Values.Keys)}";
                        return false;
                    }

                    options.PageSize = paperSize.Name;
                    break;

                case "-O":
                    if (!TryGetNextValue(args, ref i, arg, out string? orientationValue, out error))
                    {
                        return false;
                    }

                    // Input is compared without regard to case and stored with canonical casing.
                    if (string.Equals(orientationValue, "Portrait", StringComparison.OrdinalIgnoreCase))
                    {
                        options.Orientation = "Portrait";
                    }
                    else if (string.Equals(orientationValue, "Landscape", StringComparison.OrdinalIgnoreCase))
                    {
                        options.Orientation = "Landscape";
                    }
                    else
                    {
                        error = "The -O option must be either Portrait or Landscape.";
                        return false;
                    }

                    break;

                default:
                    // Anything starting with '-', including a lone "-" or a negative number, is
                    // treated as an option. So a path beginning with '-' cannot be given.
                    if (arg.StartsWith('-'))
                    {
                        error = $"Unknown option: {arg}";
                        return false;
                    }

                    positional.Add(arg);
                    break;
            }
        }

        // Zero, one, or three or more positionals all fail with the same message.
        if (positional.Count != 2)
        {
            error = "Expected exactly one input HTML file and one output PDF file.";
            return false;
        }

        options.InputFile = positional[0];
        options.OutputFile = positional[1];
        return true;
    }

    /// <summary>
    /// On success, advances the caller's index onto the consumed value so the loop skips it. For
    /// args ["-w"] at index 0, 0 + 1 &gt;= 1, so the value is reported missing and left empty.
    /// </summary>
    internal static bool TryGetNextValue(string[] args, ref int index, string optionName, out string value, out string? error)
    {
        if (index + 1 >= args.Length)
        {
            value = string.Empty;
            error = $"Missing value for {optionName}.";
            return false;
        }

        value = args[++index];
        error = null;
        return true;
    }

    internal static PagePdfOptions BuildPdfOptions(ConvertOptions options, string pdfFile)
    {
        // The indexer throws if PageSize is not a key. The parser only stores Names taken from
        // this dictionary, and the default "Letter" is a key.
        PaperSize paperSize = SupportedPaperSizes.Values[options.PageSize];
        // The page has no header or footer, prints CSS backgrounds and has half-inch margins on
        // every side. Landscape is matched ignoring case.
        var pdfOptions = new PagePdfOptions
        {
            Path = pdfFile,
            Landscape = string.Equals(options.Orientation, "Landscape", StringComparison.OrdinalIgnoreCase),
            DisplayHeaderFooter = false,
            PrintBackground = true,
            Margin = new Margin
            {
                Top = "0.5in",
                Bottom = "0.5in",
                Left = "0.5in",
                Right = "0.5in"
            }
        };

        // Sizes that Playwright knows by name use Format. The rest get explicit dimension strings
        // in mm or inches.
        if (paperSize.Format is not null)
        {
            pdfOptions.Format = paperSize.Format;
        }
        else
        {
            pdfOptions.Width = paperSize.Width;
            pdfOptions.Height = paperSize.Height;
        }

        return pdfOptions;
    }

    /// <summary>
    /// Points Playwright at an ms-playwright folder next to the executable, unless
    /// PLAYWRIGHT_BROWSERS_PATH is already set to a non-blank value.
    /// </summary>
    internal static void ConfigureChromiumRuntime()
    {
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(Defaults.BrowsersPathEnvironmentVariable)))
        {
            Environment.SetEnvironmentVariable(Defaults.BrowsersPathEnvironmentVariable,
                Path.Combine(AppContext.BaseDirectory, Defaults.BrowsersDirectoryName));
        }

        // HTMLTOPDF_TEMP_ROOT overrides the default temp root under the common application data
        // folder.
        string tempRoot = Environment.GetEnvironmentVariable(Defaults.ProfileRootEnvironmentVariable)
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "HtmlToPdf", "Temp");

        Directory.CreateDirectory(tempRoot);
        CleanupStaleChromiumProfiles(tempRoot);

        // TEMP and TMP are changed for this process only, so child processes started later inherit
        // them, and the Chromium profile folders land under tempRoot.
        Environment.SetEnvironmentVariable("TEMP", tempRoot);
        Environment.SetEnvironmentVariable("TMP", tempRoot);
    }

    /// <summary>
    /// Deletes profile folders directly under root whose last write time is older than
    /// TempProfileMaxAge of one day. A folder last written 25 hours ago is removed, and one written
    /// 23 hours ago is kept. A failure on one folder is swallowed and the loop goes on.
    /// </summary>
    internal static void CleanupStaleChromiumProfiles(string root)
    {
        DateTime cutoffUtc = DateTime.UtcNow - Defaults.TempProfileMaxAge;

        foreach (string directory in Directory.EnumerateDirectories(root, "playwright_chromiumdev_profile-*"))
        {
            try
            {
                var directoryInfo = new DirectoryInfo(directory);
                if (directoryInfo.LastWriteTimeUtc >= cutoffUtc)
                {
                    continue;
                }

                directoryInfo.Delete(recursive: true);
            }
            catch
            {
                // Best effort cleanup only.
            }
        }
    }

    /// <summary>
    /// Lists the defaults and every size key in dictionary order.
    /// </summary>
    internal static void PrintUsage()
    {
        Console.Error.WriteLine("Usage: HtmlToPdf.exe [options] <input.html> <output.pdf>");
        Console.Error.WriteLine();
        Console.Error.WriteLine("Options:");
        Console.Error.WriteLine($"  -w <milliseconds>   Wait after page load before printing. Default: {Defaults.WaitMs}");
        Console.Error.WriteLine($"  -s <page size>      Page size. Default: {Defaults.PageSize}");
        Console.Error.WriteLine($"  -O <orientation>    Portrait or Landscape. Default: {Defaults.Orientation}");
        Console.Error.WriteLine();
        Console.Error.WriteLine("Page sizes: " + string.Join(", ", SupportedPaperSizes.Values.Keys));
    }
}

/// <summary>
/// Parsed settings start from the Defaults values. InputFile and OutputFile stay empty until
/// parsing succeeds.
/// </summary>
internal sealed class ConvertOptions
{
    public string InputFile { get; set; } = string.Empty;
    public string OutputFile { get; set; } = string.Empty;
    public int WaitMs { get; set; } = Defaults.WaitMs;
    public string PageSize { get; set; } = Defaults.PageSize;
    public string Orientation { get; set; } = Defaults.Orientation;
}

/// <summary>
/// Constants shared by the parser, the usage text and the runtime setup.
/// </summary>
internal static class Defaults
{
    public const int WaitMs = 1000;
    public const string PageSize = "Letter";
    public const string Orientation = "Portrait";

    public const string ProfileRootEnvironmentVariable = "HTMLTOPDF_TEMP_ROOT";
    public const string BrowsersPathEnvironmentVariable = "PLAYWRIGHT_BROWSERS_PATH";
    public const string BrowsersDirectoryName = "ms-playwright";
    public static readonly TimeSpan TempProfileMaxAge = TimeSpan.FromDays(1);
}

internal static class SupportedPaperSizes
{
    /// <summary>
    /// Keys ignore case and match each record's Name, so a stored PageSize always finds its entry
    /// again.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, PaperSize> Values = new Dictionary<string, PaperSize>(StringComparer.OrdinalIgnoreCase)
    {
        ["A0"] = new("A0", Format: "A0"),
        ["A1"] = new("A1", Format: "A1"),
        ["A2"] = new("A2", Format: "A2"),
        ["A3"] = new("A3", Format: "A3"),
        ["A4"] = new("A4", Format: "A4"),
        ["A5"] = new("A5", Format: "A5"),
        ["A6"] = new("A6", Format: "A6"),
        ["A7"] = new("A7", Width: "74mm", Height: "105mm"),
        ["A8"] = new("A8", Width: "52mm", Height: "74mm"),
        ["A9"] = new("A9", Width: "37mm", Height: "52mm"),
        ["B0"] = new("B0", Width: "1000mm", Height: "1414mm"),
        ["B1"] = new("B1", Width: "707mm", Height: "1000mm"),
        ["B2"] = new("B2", Width: "500mm", Height: "707mm"),
        ["B3"] = new("B3", Width: "353mm", Height: "500mm"),
        ["B4"] = new("B4", Width: "250mm", Height: "353mm"),
        ["B5"] = new("B5", Width: "176mm", Height: "250mm"),
        ["B6"] = new("B6", Width: "125mm", Height: "176mm"),
        ["B7"] = new("B7", Width: "88mm", Height: "125mm"),
        ["B8"] = new("B8", Width: "62mm", Height: "88mm"),
        ["B9"] = new("B9", Width: "44mm", Height: "62mm"),
        ["B10"] = new("B10", Width: "31mm", Height: "44mm"),
        ["C5E"] = new("C5E", Width: "163mm", Height: "229mm"),
        ["Comm10E"] = new("Comm10E", Width: "105mm", Height: "241mm"),
        ["DLE"] = new("DLE", Width: "110mm", Height: "220mm"),
        ["Executive"] = new("Executive", Width: "7.5in", Height: "10in"),
        ["Folio"] = new("Folio", Width: "210mm", Height: "330mm"),
        ["Ledger"] = new("Ledger", Format: "Ledger"),
        ["Legal"] = new("Legal", Format: "Legal"),
        ["Letter"] = new("Letter", Format: "Letter"),
        ["Tabloid"] = new("Tabloid", Format: "Tabloid")
    };
}

/// <summary>
/// An entry sets either Format or both Width and Height, and BuildPdfOptions checks Format first.
/// </summary>
internal sealed record PaperSize(string Name, string? Format = null, string? Width = null, string? Height = null);
