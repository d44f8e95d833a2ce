using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace OrderPrint.Tests;

/// <summary>
/// Runs the order-server stand-in (stubs/OrderServer) on a free port and keeps what it prints.
/// </summary>
public sealed class OrderServerProcess : IDisposable
{
#if DEBUG
    private const string Configuration = "Debug";
#else
    private const string Configuration = "Release";
#endif
    private readonly Process _process;
    private readonly List<string> _lines = new();
    private readonly int _port;

    public OrderServerProcess(string token)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs")))
            root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
        var dll = Path.Combine(root, "stubs", "OrderServer", "bin", Configuration, "net10.0", "OrderServer.dll");

        _process = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{dll}\" --urls http://127.0.0.1:{_port} --token {token} --shop \"Test Shop\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        })!;
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data != null) lock (_lines) _lines.Add(e.Data);
        };
        _process.BeginOutputReadLine();

        WaitUntil(() =>
        {
            try { using var client = new TcpClient("127.0.0.1", _port); return true; }
            catch (SocketException) { return false; }
        });
    }

    public string WebSocketUrl => $"ws://127.0.0.1:{_port}/ws";

    public int CountLines(string text)
    {
        lock (_lines) return _lines.Count(line => line.Contains(text));
    }

    public bool WaitForLine(string text, int seconds = 30) => WaitUntil(() => CountLines(text) > 0, seconds);

    /// <summary>
    /// Has the stand-in send a message of this type, with the JSON as its payload.
    /// </summary>
    public void Send(string type, string json = "")
    {
        using var client = new WebClient();
        client.Headers[HttpRequestHeader.ContentType] = "application/json";
        client.UploadString($"http://127.0.0.1:{_port}/send/{type}", json);
    }

    public static bool WaitUntil(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) return false;
            Thread.Sleep(100);
        }
        return true;
    }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}
