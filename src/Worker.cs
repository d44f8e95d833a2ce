/*
 * Hosted service linking the WebSocket client to printing. An incoming order prints at once when
 * the printer is available, or otherwise goes to the print queue, and the server gets an ack
 * either way. A timer drains the queue in the background while the printer can be reached.
 * ExecuteAsync lasts for the service's lifetime because it awaits the connection loop. StopAsync
 * waits for that loop and the current queue tick before disposing the shared services.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OrderPrint.Configuration;
using OrderPrint.Models;
using OrderPrint.Printing;
using OrderPrint.WebSocket;

namespace OrderPrint;

public class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;
    private readonly PrinterSettings _settings;
    private readonly PrintService _printService;
    private readonly PrintQueue _printQueue;
    private readonly WebSocketClient _webSocketClient;
    private System.Threading.Timer? _queueProcessor;
    /// <summary>
    /// Holds the latest tick's task so StopAsync can wait for it.
    /// </summary>
    private Task _queueTick = Task.CompletedTask;
    /// <summary>
    /// Shown until ExecuteAsync reads the default printer, and not refreshed after that.
    /// </summary>
    private string _cachedPrinterName = "Checking...";

    public bool IsConnected => _webSocketClient.IsConnected;
    public string PrinterName => _cachedPrinterName;
    /// <summary>
    /// Set only at the start of each queue tick, so it shows the count before that tick's prints.
    /// </summary>
    public int QueueCount { get; private set; }

    public Worker(
        ILogger<Worker> logger,
        IConfiguration configuration,
        ILoggerFactory loggerFactory)
    {
        _logger = logger;
        _settings = new PrinterSettings();
        // Bound only here, so later edits to the config file need a new process to take effect.
        configuration.GetSection("PrinterSettings").Bind(_settings);

        // Validate config
        if (string.IsNullOrEmpty(_settings.WebSocketUrl))
        {
            throw new InvalidOperationException("WebSocketUrl is not configured");
        }

        if (string.IsNullOrEmpty(_settings.Token))
        {
            throw new InvalidOperationException("Token is not configured");
        }

        // Setup services
        var dataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Jalvetra",
            "OrderPrint");
        Directory.CreateDirectory(dataDir);

        _printService = new PrintService(
            loggerFactory.CreateLogger<PrintService>(),
            Options.Create(_settings));

        _printQueue = new PrintQueue(
            loggerFactory.CreateLogger<PrintQueue>(),
            dataDir);

        _webSocketClient = new WebSocketClient(
            _settings,
            loggerFactory.CreateLogger<WebSocketClient>());

        _webSocketClient.OnOrderReceived += HandleOrderReceivedAsync;
        _webSocketClient.OnConnectionStateChanged += HandleConnectionStateChanged;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("OrderPrint service starting...");

        // Initialize print service
        await _printService.InitializeAsync();
        _cachedPrinterName = _printService.GetDefaultPrinterName();
        _logger.LogInformation("Default printer: {PrinterName}", _cachedPrinterName);

        // Start queue processor
        _queueProcessor = new System.Threading.Timer(
            _ => _queueTick = ProcessQueueAsync(),
            null,
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(10));

        // Start WebSocket connection
        await _webSocketClient.ConnectAsync(stoppingToken);
    }

    private async Task HandleOrderReceivedAsync(OrderPayload order)
    {
        try
        {
            // Called from the receive loop, which reads no further message until this returns.
            if (_printService.IsPrinterAvailable())
            {
                // Print immediately
                await _printService.PrintHtmlAsync(order.Html, order.OrderNumber);
                await _webSocketClient.SendAckAsync(order.OrderId, "printed");
                _logger.LogInformation("Order #{OrderNumber} printed successfully", order.OrderNumber);
            }
            else
            {
                // Queue the order
                await _printQueue.EnqueueAsync(order.OrderId, order.OrderNumber, order.Html);
                await _webSocketClient.SendAckAsync(order.OrderId, "queued");
                _logger.LogWarning("Printer not available, order #{OrderNumber} queued", order.OrderNumber);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to handle order #{OrderNumber}, queuing for retry", order.OrderNumber);

            // Queue the order on failure
            await _printQueue.EnqueueAsync(order.OrderId, order.OrderNumber, order.Html);
            await _webSocketClient.SendAckAsync(order.OrderId, "queued");
        }
    }

    private void HandleConnectionStateChanged(bool isConnected)
    {
        if (isConnected)
        {
            _logger.LogInformation("Connected to server");
        }
        else
        {
            _logger.LogWarning("Disconnected from server");
        }
    }

    private async Task ProcessQueueAsync()
    {
        try
        {
            var pendingCount = await _printQueue.GetPendingCountAsync();
            QueueCount = pendingCount;

            if (pendingCount == 0)
            {
                return;
            }

            _logger.LogInformation("Processing {Count} queued orders...", pendingCount);

            while (true)
            {
                // Drains the queue until DequeueAsync returns null.
                var order = await _printQueue.DequeueAsync();
                if (order == null)
                {
                    break;
                }

                await _printQueue.MarkAsPrintingAsync(order.Id);

                try
                {
                    if (!_printService.IsPrinterAvailable())
                    {
                        _logger.LogWarning("Printer still not available, keeping orders in queue");
                        // Marks this order failed and stops the loop, leaving the remaining orders
                        // for the next tick.
                        await _printQueue.MarkAsFailedAsync(order.Id, "Printer not available", 3);
                        break;
                    }

                    await _printService.PrintHtmlAsync(order.Html, order.OrderNumber);
                    await _printQueue.MarkAsPrintedAsync(order.Id);
                    _logger.LogInformation("Queued order #{OrderNumber} printed successfully", order.OrderNumber);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to print queued order #{OrderNumber}", order.OrderNumber);
                    // A print failure marks only this order and moves on to the next one.
                    await _printQueue.MarkAsFailedAsync(order.Id, ex.Message, 3);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing print queue");
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("OrderPrint service stopping...");

        // Disposing the timer first stops new ticks from starting while the waits below run.
        _queueProcessor?.Dispose();

        // base.StopAsync cancels stoppingToken, which ends ConnectAsync, and waits for it; a queue
        // tick that is running is waited for too, so neither uses the objects disposed below. Both
        // waits end when the host's stop timeout passes.
        await base.StopAsync(cancellationToken);
        await Task.WhenAny(_queueTick, Task.Delay(Timeout.Infinite, cancellationToken));

        // Disposed only after both waits, the client first, so no new order reaches the print
        // service.
        _webSocketClient.Dispose();
        _printService.Dispose();
        _printQueue.Dispose();
    }
}
