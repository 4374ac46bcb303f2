using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LorneRo.Teacher.Tests;

/// <summary>Serves one package file and takes update reports on a loopback port.</summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly byte[] _package;

    public LoopbackServer(byte[] package)
    {
        _package = package;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    public List<string> Requests { get; } = [];

    public List<string> Reports { get; } = [];

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            lock (Requests) Requests.Add(context.Request.Url!.AbsolutePath);
            if (context.Request.HttpMethod == "POST")
            {
                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                var body = await reader.ReadToEndAsync();
                lock (Reports) Reports.Add(body);
            }
            else
            {
                await context.Response.OutputStream.WriteAsync(_package);
            }

            context.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Close();
    }
}
