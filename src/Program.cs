/*
 * Enforces a single running instance through a machine-wide named mutex, then builds a generic
 * host with a per-user JSON config file and the Worker service. The host is not started here: it
 * goes to the tray context, whose message loop runs until exit, after which the host and the mutex
 * are disposed.
 */
using System.Windows.Forms;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using OrderPrint.UI;

namespace OrderPrint;

internal static class Program
{
    private const string MutexName = "Global\\OrderPrint_SingleInstance_Jalvetra";

    [STAThread]
    static void Main(string[] args)
    {
        using var mutex = new Mutex(true, MutexName, out bool createdNew);

        // The Global\ prefix puts the mutex in the machine-wide namespace, so a launch from any
        // user session sees createdNew false while this process holds it.
        if (!createdNew)
        {
            MessageBox.Show("OrderPrint is already running.", "OrderPrint",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // These calls must come before any control is created. System-aware DPI is set by
        // app.manifest, since net48 has no Application.SetHighDpiMode.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var builder = Host.CreateApplicationBuilder(args);

        // Load config
        var configDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OrderPrint");
        Directory.CreateDirectory(configDir);

        var configFile = Path.Combine(configDir, "appsettings.json");
        // Added after the builder's default sources, so its keys override theirs. A missing file
        // is not an error, and reloads never reach Worker, which binds its settings once.
        builder.Configuration.AddJsonFile(configFile, optional: true, reloadOnChange: true);

        // Register services
        builder.Services.AddSingleton<Worker>();
        // Resolving through the singleton makes the Worker the host runs the same instance the
        // tray reads status from.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<Worker>());

        using var host = builder.Build();

        // Run tray UI on main thread
        Application.Run(new TrayApplicationContext(host));
    }
}
