/*
 * Holds connection, reconnect, ping and output settings; PrintService reads PrintMode to choose
 * printing, PDF saving or both.
 */
namespace OrderPrint.Configuration;

public enum PrintMode { PrintOnly, SavePdfOnly, Both }

public class PrinterSettings
{
    public string WebSocketUrl { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public int ReconnectDelaySeconds { get; set; } = 5;
    public int MaxReconnectDelaySeconds { get; set; } = 60;
    public int PingIntervalSeconds { get; set; } = 30;
    public PrintMode PrintMode { get; set; } = PrintMode.PrintOnly;
    /// <summary>
    /// Blank means an OrderPrint folder under Documents.
    /// </summary>
    public string PdfSavePath { get; set; } = string.Empty;
}
