// net48's WebSocket takes ArraySegment<byte> only; RustWebRconClient passes byte arrays.
namespace System.Net.WebSockets
{
    internal static class WebSocketCompat
    {
        public static Task SendAsync(this WebSocket socket, byte[] buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken) =>
            socket.SendAsync(new ArraySegment<byte>(buffer), messageType, endOfMessage, cancellationToken);

        public static Task<WebSocketReceiveResult> ReceiveAsync(this WebSocket socket, byte[] buffer, CancellationToken cancellationToken) =>
            socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
    }
}
