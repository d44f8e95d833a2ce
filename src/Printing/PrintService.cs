/*
 * Renders order HTML to an A4 PDF in one shared headless Chromium and, per the configured print
 * mode, saves it, sends it to the system print verb, or both. The browser is downloaded and
 * launched once, on first use if not earlier. Each order gets a fresh page; printing reuses the
 * saved PDF or a temporary file deleted afterwards. Failures are logged and rethrown.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OrderPrint.Configuration;
using PuppeteerSharp;

namespace OrderPrint.Printing;

public class PrintService : IDisposable
{
    private readonly ILogger<PrintService> _logger;
    private readonly PrinterSettings _settings;
    private IBrowser? _browser;
    /// <summary>
    /// Serializes InitializeAsync so concurrent first prints do not download or launch Chromium
    /// twice.
    /// </summary>
    private readonly SemaphoreSlim _initLock = new(1, 1);
    private bool _initialized;

    public PrintService(ILogger<PrintService> logger, IOptions<PrinterSettings> settings)
    {
        _logger = logger;
        _settings = settings.Value;
    }

    public async Task InitializeAsync()
    {
        await _initLock.WaitAsync();
        try
        {
            // Checked inside the lock, so callers that waited behind a completed initialization
            // return without relaunching.
            if (_initialized) return;

            _logger.LogInformation("Downloading Chromium browser...");
            var browserFetcher = new BrowserFetcher();
            await browserFetcher.DownloadAsync();

            _logger.LogInformation("Launching browser...");
            _browser = await Puppeteer.LaunchAsync(new LaunchOptions
            {
                Headless = true,
                Args = ["--no-sandbox", "--disable-setuid-sandbox", "--disable-dev-shm-usage"]
            });

            _initialized = true;
            _logger.LogInformation("Print service initialized");
        }
        finally
        {
            _initLock.Release();
        }
    }

    public async Task<bool> PrintHtmlAsync(string html, int orderNumber)
    {
        // The unlocked check is only a shortcut; InitializeAsync rechecks under the lock.
        if (!_initialized || _browser is null)
            await InitializeAsync();

        try
        {
            _logger.LogInformation("Rendering order #{OrderNumber} to PDF...", orderNumber);

            // A new page per order, disposed at scope end, keeps one order's content from mixing
            // with another's in the shared browser.
            await using var page = await _browser!.NewPageAsync();

            await page.SetContentAsync(html);

            var pdfBytes = await page.PdfDataAsync(new PdfOptions
            {
                Format = PuppeteerSharp.Media.PaperFormat.A4,
                PrintBackground = true,
                MarginOptions = new PuppeteerSharp.Media.MarginOptions
                {
                    Top = "15mm",
                    Bottom = "15mm",
                    Left = "15mm",
                    Right = "15mm"
                }
            });

            var printMode = _settings.PrintMode;
            string? savedPdfPath = null;

            // PrintOnly skips saving; with Both the saved file is later reused as the print
            // source.
            if (printMode is PrintMode.SavePdfOnly or PrintMode.Both)
            {
                savedPdfPath = await SavePdfAsync(pdfBytes, orderNumber);
            }

            if (printMode is PrintMode.PrintOnly or PrintMode.Both)
            {
                // The GUID suffix keeps temp names unique when one order number prints
                // concurrently, e.g. order_42_ followed by 32 hex digits and .pdf.
                var printPath = savedPdfPath ?? Path.Combine(Path.GetTempPath(), $"order_{orderNumber}_{Guid.NewGuid():N}.pdf");
                if (savedPdfPath is null)
                    await Task.Run(() => File.WriteAllBytes(printPath, pdfBytes));

                try
                {
                    await PrintPdfAsync(printPath, orderNumber);
                }
                finally
                {
                    // Only the temporary copy is removed; a PDF written by SavePdfAsync stays on
                    // disk.
                    if (savedPdfPath is null && File.Exists(printPath))
                        File.Delete(printPath);
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to print order #{OrderNumber}", orderNumber);
            throw;
        }
    }

    private async Task<string> SavePdfAsync(byte[] pdfBytes, int orderNumber)
    {
        var savePath = _settings.PdfSavePath;
        // A blank or whitespace path falls back to an OrderPrint folder under the user's
        // Documents.
        if (string.IsNullOrWhiteSpace(savePath))
            savePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "OrderPrint");

        Directory.CreateDirectory(savePath);

        var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        var fileName = $"Order_{orderNumber}_{timestamp}.pdf";
        var fullPath = Path.Combine(savePath, fileName);

        await Task.Run(() => File.WriteAllBytes(fullPath, pdfBytes));
        _logger.LogInformation("Order #{OrderNumber} saved to {Path}", orderNumber, fullPath);

        return fullPath;
    }

    private Task PrintPdfAsync(string pdfPath, int orderNumber)
    {
        return Task.Run(() =>
        {
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = pdfPath,
                    Verb = "print",
                    UseShellExecute = true,
                    CreateNoWindow = true
                };

                using var process = Process.Start(startInfo);
                if (process != null)
                {
                    // Waits at most 30 seconds for the handling process; after that, the success
                    // log runs whether or not it finished.
                    process.WaitForExit(30000);
                }
                _logger.LogInformation("Order #{OrderNumber} sent to printer", orderNumber);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to send order #{OrderNumber} to printer", orderNumber);
                throw;
            }
        });
    }

    public string GetDefaultPrinterName()
    {
        // Any failure reading system printer settings yields "Unknown" instead of an exception.
        try { return new System.Drawing.Printing.PrinterSettings().PrinterName; }
        catch { return "Unknown"; }
    }

    public bool IsPrinterAvailable()
    {
        try { return new System.Drawing.Printing.PrinterSettings().IsValid; }
        catch { return false; }
    }

    public void Dispose()
    {
        // Blocks on closing because Dispose is synchronous; both calls are skipped when the
        // browser was never launched.
        _browser?.CloseAsync().GetAwaiter().GetResult();
        _browser?.Dispose();
    }
}
