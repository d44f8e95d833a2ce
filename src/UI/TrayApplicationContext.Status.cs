/*
 * Shows a one-off message box with the Worker's connection state, printer name and pending queue
 * count.
 */
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;

namespace OrderPrint.UI;

public partial class TrayApplicationContext
{
    private void ShowStatus(object? sender, EventArgs e)
    {
        var worker = _host.Services.GetService<Worker>();
        // Each null-conditional fallback keeps the box readable when Worker cannot be resolved.
        var status = $"Status: {(worker?.IsConnected == true ? "Connected" : "Disconnected")}\n" +
                     $"Printer: {worker?.PrinterName ?? "Unknown"}\n" +
                     $"Queue: {worker?.QueueCount ?? 0} pending";

        MessageBox.Show(status, "OrderPrint Status", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
