/*
 * Holds the shared list of connected web sockets and sends one JSON text message to each open one.
 * BroadcastAsync serializes the object once, then walks a copy of Clients so the list can change
 * during the sends. A socket whose send fails is skipped.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

public static class WebSocketService
{
    public static List<WebSocket> Clients = new();

    public static async Task BroadcastAsync(object message)
    {
        var json = JsonSerializer.Serialize(message);
        var bytes = Encoding.UTF8.GetBytes(json);

        foreach (var socket in Clients.ToList())
        {
            if (socket.State == WebSocketState.Open)
            {
                try
                {
                    // Passing true sends the whole JSON as one complete message.
                    await socket.SendAsync(
                        new ArraySegment<byte>(bytes),
                        WebSocketMessageType.Text,
                        true,
                        CancellationToken.None
                    );
                }
                catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException)
                {
                    // socket tertutup setelah dicek: lewati, client lain tetap dikirimi
                }
            }
        }
    }
}
