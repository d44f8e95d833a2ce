/*
 * Runs the tray icon on the UI thread and starts the host on a pool thread. A 2-second WinForms
 * timer polls Worker and copies its connection state, printer name and queue count into disabled
 * menu items. The same poll swaps between two pre-drawn icons on each connection change. The menu
 * opens settings, the log folder and exit. Exit stops the host before ending the message loop, and
 * Dispose releases the timer, menu and icons.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using OrderPrint.Configuration;
using OrderPrint.Printing;
using OrderPrint.WebSocket;

namespace OrderPrint.UI;

/// <summary>
/// Manages the Windows Form-based system tray interface for OrderPrint using WPF settings window.
/// </summary>
public partial class TrayApplicationContext : ApplicationContext
{
    private readonly NotifyIcon _trayIcon;
    private readonly ContextMenuStrip _contextMenu;
    private readonly ToolStripMenuItem _statusItem;
    private readonly ToolStripMenuItem _printerItem;
    private readonly ToolStripMenuItem _queueItem;
    private readonly IHost _host;
    private readonly CancellationTokenSource _cts;
    /// <summary>
    /// A WinForms timer, so Tick runs on the UI thread and UpdateStatus may touch menu items and
    /// the tray icon directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _statusTimer;
    private readonly Icon _connectedIcon;
    private readonly Icon _disconnectedIcon;
    /// <summary>
    /// Loaded by the first CreateIconInternal call and reused by the second; it stays null when
    /// Assets/icon.ico is missing, which selects the plain fallback drawing.
    /// </summary>
    private Icon? _baseIcon;

    /// <summary>
    /// Starts false to match the disconnected icon set below, so the icon changes only on a real
    /// transition.
    /// </summary>
    private bool _isConnected;
    /// <summary>
    /// Set in Dispose and checked by UpdateStatus so a late tick leaves disposed controls alone.
    /// </summary>
    private bool _disposed;

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    private static extern bool DestroyIcon(IntPtr handle);

    public TrayApplicationContext(IHost host)
    {
        _host = host;
        _cts = new CancellationTokenSource();

        // Initialize icons
        _disconnectedIcon = CreateIconInternal(false);
        _connectedIcon = CreateIconInternal(true);

        // Create menu items
        _statusItem = new ToolStripMenuItem("Status: Starting...") { Enabled = false };
        _printerItem = new ToolStripMenuItem("Printer: Checking...") { Enabled = false };
        _queueItem = new ToolStripMenuItem("Queue: 0 pending") { Enabled = false };

        // Build context menu
        _contextMenu = new ContextMenuStrip();
        _contextMenu.Items.Add(_statusItem);
        _contextMenu.Items.Add(_printerItem);
        _contextMenu.Items.Add(_queueItem);
        _contextMenu.Items.Add(new ToolStripSeparator());
        _contextMenu.Items.Add("View Status", null, ShowStatus);
        _contextMenu.Items.Add("Settings...", null, OnSettings);
        _contextMenu.Items.Add("Open Log Folder", null, OnOpenLogs);
        _contextMenu.Items.Add(new ToolStripSeparator());
        _contextMenu.Items.Add("Exit", null, OnExit);

        // Create tray icon
        _trayIcon = new NotifyIcon
        {
            Icon = _disconnectedIcon,
            Text = "OrderPrint - Starting...",
            ContextMenuStrip = _contextMenu,
            Visible = true
        };
        _trayIcon.DoubleClick += OnSettings;

        // Start the host service
        _ = Task.Run(StartServiceAsync);

        _statusTimer = new System.Windows.Forms.Timer
        {
            Interval = 2000 // Update every 2 seconds
        };
        _statusTimer.Tick += (s, e) => UpdateStatus();
        _statusTimer.Start();
    }

    private async Task StartServiceAsync()
    {
        try
        {
            // The host resolves its hosted services during start, so a Worker constructor that
            // throws on a missing WebSocketUrl or Token ends up in the catch below.
            await _host.StartAsync(_cts.Token);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to start service: {ex.Message}", "OrderPrint Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private Icon CreateIconInternal(bool connected)
    {
        try
        {
            // Load the base icon from file
            if (_baseIcon == null)
            {
                var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "icon.ico");
                if (File.Exists(iconPath))
                {
                    _baseIcon = new Icon(iconPath, 32, 32);
                }
            }

            if (_baseIcon != null)
            {
                // Create a composite icon with status indicator
                var bitmap = new Bitmap(32, 32);
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);
                    
                    // Draw the base icon
                    g.DrawIcon(_baseIcon, new Rectangle(0, 0, 32, 32));
                    
                    // Draw status indicator (green/red dot in bottom-right corner)
                    var statusColor = connected ? Color.FromArgb(34, 197, 94) : Color.FromArgb(239, 68, 68);
                    using var brush = new SolidBrush(statusColor);
                    using var pen = new Pen(Color.White, 1.5f);
                    
                    // Draw status dot
                    g.FillEllipse(brush, 20, 20, 11, 11);
                    g.DrawEllipse(pen, 20, 20, 11, 11);
                }
                
                var hIcon = bitmap.GetHicon();
                // GetHicon returns an unmanaged handle that Icon.FromHandle does not own; the
                // clone has its own copy, so the handle can be destroyed at once.
                var icon = (Icon)Icon.FromHandle(hIcon).Clone();
                DestroyIcon(hIcon);
                bitmap.Dispose();
                return icon;
            }
            
            // Fallback: create icon from scratch
            var fallbackBitmap = new Bitmap(32, 32);
            using (var g = Graphics.FromImage(fallbackBitmap))
            {
                g.Clear(Color.Transparent);
                
                // Draw simple order icon
                using var brush = new SolidBrush(connected ? Color.LimeGreen : Color.Orange);
                g.FillEllipse(brush, 4, 4, 24, 24);
            }
            
            var hIconFallback = fallbackBitmap.GetHicon();
            var fallbackIcon = (Icon)Icon.FromHandle(hIconFallback).Clone();
            DestroyIcon(hIconFallback);
            fallbackBitmap.Dispose();
            return fallbackIcon;
        }
        catch
        {
            // Any failure while loading or drawing falls back to the stock application icon.
            return SystemIcons.Application;
        }
    }

    /// <summary>
    /// Errors, including a Worker that fails to resolve, are swallowed so the timer keeps ticking;
    /// menu texts refresh on every tick, the icon and tooltip only on a change.
    /// </summary>
    private void UpdateStatus()
    {
        if (_disposed) return;
        
        try
        {
            var worker = _host.Services.GetService<Worker>();
            if (worker != null && !_disposed)
            {
                var connected = worker.IsConnected;
                var printerName = worker.PrinterName ?? "Unknown";
                var queueCount = worker.QueueCount;

                if (!_disposed && _statusItem != null)
                {
                    _statusItem.Text = connected ? "Status: Connected" : "Status: Disconnected";
                    _printerItem.Text = $"Printer: {printerName}";
                    _queueItem.Text = $"Queue: {queueCount} pending";
                }

                if (connected != _isConnected && !_disposed)
                {
                    _isConnected = connected;
                    _trayIcon.Icon = connected ? _connectedIcon : _disconnectedIcon;
                    _trayIcon.Text = connected ? "OrderPrint - Connected" : "OrderPrint - Disconnected";
                }
            }
        }
        catch
        {
            // Ignore errors during status update
        }
    }

    private void OnSettings(object? sender, EventArgs e)
    {
        var settingsWindow = new SettingsWindow();
        // Only an explicit true result counts as saved; cancelling or closing returns without a
        // prompt.
        var result = settingsWindow.ShowDialog();
        
        if (result == true)
        {
            var restartResult = MessageBox.Show(
                "Settings saved. Restart OrderPrint to apply changes?", 
                "OrderPrint", 
                MessageBoxButtons.YesNo, 
                MessageBoxIcon.Question);
            
            if (restartResult == DialogResult.Yes)
            {
                // Worker binds its settings only once, when it is created, so saved changes apply
                // only in the new process this starts.
                Application.Restart();
            }
        }
    }

    private void OnOpenLogs(object? sender, EventArgs e)
    {
        // The same folder Worker creates for its data under the common application data directory.
        var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Jalvetra", "OrderPrint");
        if (Directory.Exists(logPath))
        {
            System.Diagnostics.Process.Start("explorer.exe", logPath);
        }
        else
        {
            MessageBox.Show("Log folder not found.", "OrderPrint", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private async void OnExit(object? sender, EventArgs e)
    {
        // Hidden first so the icon leaves the notification area at once, not after the shutdown
        // wait.
        _trayIcon.Visible = false;
        // The token only reaches StartAsync, so this cancels a start still in progress.
        _cts.Cancel();

        try
        {
            // Gives hosted services up to 5 seconds; Worker.StopAsync waits for its connection
            // loop and queue tick within that limit.
            await _host.StopAsync(TimeSpan.FromSeconds(5));
        }
        catch
        {
            // Ignore shutdown errors
        }

        // Ends Application.Run in Main, after which the host and the mutex are disposed.
        Application.Exit();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposed)
        {
            // The timer stops before the icons and menu are disposed so no tick runs against them.
            _disposed = true;
            _statusTimer?.Stop();
            _statusTimer?.Dispose();
            _trayIcon?.Dispose();
            _contextMenu?.Dispose();
            _baseIcon?.Dispose();
            _connectedIcon?.Dispose();
            _disconnectedIcon?.Dispose();
        }

        base.Dispose(disposing);
    }
}
