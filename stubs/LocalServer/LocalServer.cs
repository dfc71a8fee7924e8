// Stand-in for the game's local service and for the VroomDash update site: answers every request
// from a folder, nothing canned.
//   GET /<path>            -> <folder>/<path>, else <folder>/<path>.json, else 404
//   ws://.../websocket/ui  -> after {"messageType":"SUB","topic":T}, sends <folder>/websocket/T.json once a second
// Usage: LocalServer <folder> [httpPort=6397] [webSocketPort=6398, 0 for none]
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace LocalServer
{
    public static class Server
    {
        public static async Task Main(string[] args)
        {
            string folder = args.Length > 0 ? args[0] : ".";
            int port = args.Length > 1 ? int.Parse(args[1]) : 6397;
            int webSocketPort = args.Length > 2 ? int.Parse(args[2]) : 6398;
            var app = Create(folder, port, webSocketPort);
            Console.WriteLine($"Serving {Path.GetFullPath(folder)} on http://localhost:{port}" + (webSocketPort > 0 ? $" and ws://localhost:{webSocketPort}/websocket/ui" : ""));
            await app.RunAsync();
        }

        public static WebApplication Create(string folder, int port, int webSocketPort)
        {
            folder = Path.GetFullPath(folder);
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(options =>
            {
                options.ListenLocalhost(port);
                if (webSocketPort > 0 && webSocketPort != port) options.ListenLocalhost(webSocketPort);
            });
            var app = builder.Build();
            app.UseWebSockets();
            app.Run(context => context.WebSockets.IsWebSocketRequest && context.Request.Path == "/websocket/ui"
                ? ServeWebSocket(context, folder, app.Lifetime.ApplicationStopping)
                : ServeFile(context, folder));
            return app;
        }

        private static async Task ServeFile(HttpContext context, string folder)
        {
            string path = Path.Combine(folder, context.Request.Path.Value.TrimStart('/'));
            if (!File.Exists(path)) path += ".json";
            if (!File.Exists(path))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            context.Response.ContentType = path.EndsWith(".json") ? "application/json" : "application/octet-stream";
            context.Response.ContentLength = new FileInfo(path).Length;
            await context.Response.SendFileAsync(path);
        }

        private static async Task ServeWebSocket(HttpContext context, string folder, CancellationToken stopping)
        {
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var topics = new ConcurrentDictionary<string, bool>();
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, stopping);
            var sender = SendTopics(socket, folder, topics, stop.Token);
            var buffer = new byte[8192];
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), stop.Token);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    using var message = JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    if (message.RootElement.TryGetProperty("messageType", out var type) && type.GetString() == "SUB"
                        && message.RootElement.TryGetProperty("topic", out var topic))
                        topics[topic.GetString()] = true;
                }
            }
            catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException || ex is JsonException)
            {
            }
            stop.Cancel();
            try { await sender; } catch (OperationCanceledException) { } catch (WebSocketException) { }
            if (socket.State == WebSocketState.CloseReceived)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }

        private static async Task SendTopics(WebSocket socket, string folder, ConcurrentDictionary<string, bool> topics, CancellationToken token)
        {
            while (!token.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                foreach (var topic in topics.Keys)
                {
                    string file = Path.Combine(folder, "websocket", topic + ".json");
                    if (File.Exists(file))
                        await socket.SendAsync(new ArraySegment<byte>(File.ReadAllBytes(file)), WebSocketMessageType.Text, true, token);
                }
                await Task.Delay(1000, token);
            }
        }
    }
}
