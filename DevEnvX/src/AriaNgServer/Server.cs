using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace DevEnvX.AriaNgServer;

/// <summary>
/// Serves the files under ../apps on 127.0.0.1 at a free port, so that /ariang/ is the AriaNg front
/// end that the downloader window opens. A TcpListener needs no URL reservation.
/// </summary>
public class Server
{
    public static Server Instance { get; } = new Server();

    private static readonly Dictionary<string, string> contentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { ".html", "text/html; charset=utf-8" },
        { ".js", "application/javascript" },
        { ".css", "text/css" },
        { ".json", "application/json" },
        { ".svg", "image/svg+xml" },
        { ".png", "image/png" },
        { ".ico", "image/x-icon" },
        { ".woff", "font/woff" },
        { ".woff2", "font/woff2" },
    };

    private TcpListener listener;
    private string root;

    public int Port { get; private set; }

    public void Start()
    {
        root = Path.GetFullPath("../apps");
        listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Task.Run(() => AcceptLoop(listener));
    }

    public void Stop()
    {
        listener?.Stop();
        listener = null;
    }

    private async Task AcceptLoop(TcpListener tcpListener)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await tcpListener.AcceptTcpClientAsync();
            }
            catch (Exception)
            {
                // Stop closed the listener.
                return;
            }
            _ = Task.Run(() => Serve(client));
        }
    }

    private void Serve(TcpClient client)
    {
        using (client)
        using (NetworkStream stream = client.GetStream())
        {
            try
            {
                var reader = new StreamReader(stream, Encoding.UTF8);
                string[] request = (reader.ReadLine() ?? "").Split(' ');
                while (!string.IsNullOrEmpty(reader.ReadLine()))
                {
                }
                string path = request.Length > 1 ? Uri.UnescapeDataString(request[1].Split('?', '#')[0]) : "/";
                string file = Path.GetFullPath(Path.Combine(root, path.TrimStart('/')));
                if (file != root && !file.StartsWith(root + Path.DirectorySeparatorChar))
                {
                    Respond(stream, "403 Forbidden", "text/plain", Encoding.UTF8.GetBytes("403 Forbidden"));
                    return;
                }
                if (Directory.Exists(file))
                {
                    file = Path.Combine(file, "index.html");
                }
                if (!File.Exists(file))
                {
                    Respond(stream, "404 Not Found", "text/plain", Encoding.UTF8.GetBytes("404 Not Found"));
                    return;
                }
                contentTypes.TryGetValue(Path.GetExtension(file), out string contentType);
                Respond(stream, "200 OK", contentType ?? "application/octet-stream", File.ReadAllBytes(file));
            }
            catch (Exception)
            {
                // The browser went away or the file could not be read: the connection just closes.
            }
        }
    }

    private static void Respond(Stream stream, string status, string contentType, byte[] body)
    {
        byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: {contentType}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        stream.Write(head, 0, head.Length);
        stream.Write(body, 0, body.Length);
    }
}
