using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// Each test starts the built program from this folder, so it goes through the real Main,
/// Playwright and the Chromium linked beside it.
/// </summary>
public sealed class ProgramTests : IDisposable
{
    // The title changes 300 ms after load, so the PDF's title tells whether the wait ran.
    private const string Page = "<html><head><title>Before</title></head><body><p>Hello</p>"
        + "<script>setTimeout(function () { document.title = 'After'; }, 300);</script></body></html>";

    private readonly string work = Directory.CreateTempSubdirectory("htmltopdf-tests-").FullName;
    private readonly string html;

    public ProgramTests()
    {
        html = Path.Combine(work, "page.html");
        File.WriteAllText(html, Page);
    }

    public void Dispose()
    {
        Directory.Delete(work, recursive: true);
    }

    [Fact]
    public void ConvertsWithTheDefaults()
    {
        string folder = "out-" + Guid.NewGuid().ToString("N");

        (int exitCode, string output, _) = Run(new[] { html, folder + "/page.pdf" });

        // The relative output path resolves against the program's folder, and the default wait lets
        // the script change the title.
        Assert.Equal(0, exitCode);
        Assert.Contains("PDF created successfully", output);
        AssertPage(Path.Combine(AppContext.BaseDirectory, folder, "page.pdf"), 612, 792, "After");
        Directory.Delete(Path.Combine(AppContext.BaseDirectory, folder), recursive: true);
    }

    [Fact]
    public void ConvertsWithOptions()
    {
        string a4 = Path.Combine(work, "a4.pdf");
        string b5 = Path.Combine(work, "b5.pdf");

        Assert.Equal(0, Run(new[] { "-s", "a4", "-O", "landscape", "-w", "0", html, a4 }).ExitCode);
        Assert.Equal(0, Run(new[] { "-s", "B5", html, b5 }).ExitCode);

        // Without the wait the title is the one from before the script ran; B5 is given by width
        // and height, 176 x 250 mm.
        AssertPage(a4, 842.88, 595.92, "Before");
        AssertPage(b5, 176 * 72 / 25.4, 250 * 72 / 25.4, "After");
    }

    [Fact]
    public void CleansStaleProfilesOnly()
    {
        string temp = Path.Combine(work, "temp");
        string stale = Directory.CreateDirectory(Path.Combine(temp, "playwright_chromiumdev_profile-stale")).FullName;
        string fresh = Directory.CreateDirectory(Path.Combine(temp, "playwright_chromiumdev_profile-fresh")).FullName;
        string other = Directory.CreateDirectory(Path.Combine(temp, "other")).FullName;
        Directory.SetLastWriteTimeUtc(stale, DateTime.UtcNow.AddHours(-25));
        Directory.SetLastWriteTimeUtc(other, DateTime.UtcNow.AddHours(-25));

        Assert.Equal(0, Run(new[] { "-w", "0", html, Path.Combine(work, "page.pdf") }).ExitCode);

        Assert.False(Directory.Exists(stale));
        Assert.True(Directory.Exists(fresh));
        Assert.True(Directory.Exists(other));
    }

    [Theory]
    [InlineData("-h")]
    [InlineData("--help")]
    [InlineData("/?")]
    public void HelpPrintsTheUsage(string option)
    {
        (int exitCode, _, string error) = Run(new[] { option });

        Assert.Equal(0, exitCode);
        Assert.StartsWith("Usage: ", error);
    }

    [Theory]
    [InlineData("Unknown option: -x", "-x", "a.html", "b.pdf")]
    [InlineData("Missing value for -w.", "a.html", "b.pdf", "-w")]
    [InlineData("The -w option must be a non-negative integer", "-w", "-5", "a.html", "b.pdf")]
    [InlineData("Unsupported page size: Z9.", "-s", "Z9", "a.html", "b.pdf")]
    [InlineData("The -O option must be either Portrait or Landscape.", "-O", "Sideways", "a.html", "b.pdf")]
    [InlineData("Expected exactly one input HTML file and one output PDF file.", "a.html")]
    public void ArgumentErrorsExitWithOne(string message, params string[] args)
    {
        (int exitCode, _, string error) = Run(args);

        Assert.Equal(1, exitCode);
        Assert.StartsWith(message, error);
        Assert.Contains("Usage: ", error);
    }

    [Fact]
    public void MissingInputExitsWithTwo()
    {
        (int exitCode, _, string error) = Run(new[] { Path.Combine(work, "missing.html"), Path.Combine(work, "out.pdf") });

        Assert.Equal(2, exitCode);
        Assert.Contains("Input file does not exist", error);
    }

    [Fact]
    public void BrowserFailureExitsWithTen()
    {
        string pdf = Path.Combine(work, "page.pdf");

        // An empty browsers folder holds no Chromium, so the launch fails.
        (int exitCode, _, _) = Run(new[] { html, pdf }, Directory.CreateDirectory(Path.Combine(work, "empty")).FullName);

        Assert.Equal(10, exitCode);
        Assert.False(File.Exists(pdf));
    }

    private (int ExitCode, string Output, string Error) Run(string[] args, string? browsersPath = null)
    {
        var startInfo = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            // A working folder other than the program's shows which one relative paths resolve against.
            WorkingDirectory = work
        };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "HtmlToPdf.dll"));
        foreach (string arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        startInfo.Environment["HTMLTOPDF_TEMP_ROOT"] = Path.Combine(work, "temp");
        startInfo.Environment.Remove("PLAYWRIGHT_BROWSERS_PATH");
        if (browsersPath is not null)
        {
            startInfo.Environment["PLAYWRIGHT_BROWSERS_PATH"] = browsersPath;
        }

        using Process process = Process.Start(startInfo)!;
        // Both streams are read at once, so a full pipe cannot stall the program.
        Task<string> error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    private static void AssertPage(string pdf, double width, double height, string title)
    {
        // Chromium writes each page's box and the title as plain text; one box means one page.
        string text = File.ReadAllText(pdf, Encoding.Latin1);
        Match box = Assert.Single(Regex.Matches(text, @"/MediaBox \[0 0 ([\d.]+) ([\d.]+)\]"));
        Assert.Equal(width, double.Parse(box.Groups[1].Value, CultureInfo.InvariantCulture), 0.5);
        Assert.Equal(height, double.Parse(box.Groups[2].Value, CultureInfo.InvariantCulture), 0.5);
        Assert.Equal(title, Regex.Match(text, @"/Title \(([^)]*)\)").Groups[1].Value);
    }
}
