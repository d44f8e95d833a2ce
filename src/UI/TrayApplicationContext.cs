using System.Drawing;
using System.Windows.Forms;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace OrderPrint.UI;

/// <summary>
/// Tray-only UI with no main window. It reads the Worker's status through the host's service
/// provider.
/// </summary>
public class TrayApplicationContext : ApplicationContext
{
    private readonly NotifyIcon _trayIcon;
    private readonly IHost _host;

    public TrayApplicationContext(IHost host)
    {
        _host = host;

        // Create tray icon
        _trayIcon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            ContextMenuStrip = CreateContextMenu(),
            Visible = true,
            Text = "OrderPrint - Disconnected"
        };

        // Start background updates
        _ = UpdateTrayStatusAsync();
    }

    private ContextMenuStrip CreateContextMenu()
    {
        var menu = new ContextMenuStrip();

        menu.Items.Add("View Status", null, ShowStatus);
        menu.Items.Add("-");
        menu.Items.Add("Exit", null, Exit);

        return menu;
    }

    private void ShowStatus(object? sender, EventArgs e)
    {
        // Worker is registered as a singleton, so this is the instance the host runs. Its fields
        // are written on other threads without locking, so the box shows a snapshot.
        var worker = _host.Services.GetService<Worker>();
        var status = $"Status: {(worker?.IsConnected == true ? "Connected" : "Disconnected")}\n" +
                     $"Printer: {worker?.PrinterName ?? "Unknown"}\n" +
                     $"Queue: {worker?.QueueCount ?? 0} pending";

        MessageBox.Show(status, "OrderPrint Status", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void Exit(object? sender, EventArgs e)
    {
        // Hidden first so the icon does not linger in the tray. StopAsync().Wait() blocks the UI
        // thread until the Worker has disposed its connection, printer and queue.
        _trayIcon.Visible = false;
        _host.StopAsync().Wait();
        _host.Dispose();
        Application.Exit();
    }

    private async Task UpdateTrayStatusAsync()
    {
        while (true)
        {
            // The tooltip lags the real connection state by up to 5 seconds.
            await Task.Delay(5000);

            var worker = _host.Services.GetService<Worker>();
            if (worker != null)
            {
                _trayIcon.Text = $"OrderPrint - {(worker.IsConnected ? "Connected" : "Disconnected")}";
            }
        }
    }
}
