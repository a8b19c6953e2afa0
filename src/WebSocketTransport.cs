/*
 * Offers the same connect, send, receive and close members as RawSocketTransport but hands the
 * protocol to ClientWebSocket. Each async call is blocked on with GetAwaiter().GetResult(), so
 * exceptions surface unwrapped. Connect and each send link the caller's token with a timeout, and
 * the connection state is read straight from the socket. A ClientWebSocket connects only once, so
 * each connection needs a new transport.
 */
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Threading;

internal sealed class WebSocketTransport : TransportBase, IDisposable
{
    private readonly Func<Action<string>> _getConsole;

    private readonly ClientWebSocket ws = new ClientWebSocket();

    /// <summary>
    /// A reused receive buffer: messages larger than 8192 bytes arrive over several ReceiveAsync
    /// calls.
    /// </summary>
    private readonly byte[] rx = new byte[8192];

    private long _lastActivity = MonotonicClock.GetElapsedMilliseconds();

    public WebSocketTransport(Func<Action<string>> getConsole)
    {
        _getConsole = getConsole;
    }

    private Action<string> onConsole => _getConsole?.Invoke();

    public bool isOpen => ws.State == WebSocketState.Open;

    public string state => ws.State.ToString();

    public long lastActivity => Interlocked.Read(ref _lastActivity);

    /// <summary>
    /// The body is empty, so a ping through this transport writes nothing.
    /// </summary>
    public void SendPing(int timeoutSeconds)
    {
    }

    public void Connect(Uri uri, Dictionary<string, string> headers, string subProtocol, int timeoutSeconds, CancellationToken cancellationToken)
    {
        onConsole?.Invoke(string.Format(StringLookup.od(1653463098), uri, subProtocol));
        // Headers and subprotocol are set before ConnectAsync, because ClientWebSocket options
        // cannot change after connecting.
        foreach (KeyValuePair<string, string> item in headers)
        {
            ws.Options.SetRequestHeader(item.Key, item.Value);
        }
        if (!string.IsNullOrEmpty(subProtocol))
        {
            ws.Options.AddSubProtocol(subProtocol);
        }
        using (CancellationTokenSource cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            // Caller cancellation or the timeout, whichever comes first, cancels the connect.
            cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            ws.ConnectAsync(uri, cancellationTokenSource.Token).GetAwaiter().GetResult();
        }
    }

    public void SendText(byte[] payload, int timeoutSeconds, CancellationToken cancellationToken)
    {
        onConsole?.Invoke(string.Format(StringLookup.od(1653464036), payload.Length));
        using (CancellationTokenSource cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            ws.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Text, true, cancellationTokenSource.Token).GetAwaiter().GetResult();
        }
    }

    public void SendBinary(byte[] payload, int timeoutSeconds, CancellationToken cancellationToken)
    {
        onConsole?.Invoke(string.Format(StringLookup.od(1653463962), payload.Length));
        using (CancellationTokenSource cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            ws.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Binary, true, cancellationTokenSource.Token).GetAwaiter().GetResult();
        }
    }

    public bool Receive(MemoryStream m, CancellationToken cancellationToken, out string reason)
    {
        onConsole?.Invoke(StringLookup.od(1653463886));
        reason = null;
        WebSocketReceiveResult result;
        // Appends each chunk to m until EndOfMessage and stamps lastActivity for every chunk. A
        // close message returns false with the close status and description as reason, and any
        // earlier chunks stay in m.
        do
        {
            result = ws.ReceiveAsync(new ArraySegment<byte>(rx), cancellationToken).GetAwaiter().GetResult();
            Interlocked.Exchange(ref _lastActivity, MonotonicClock.GetElapsedMilliseconds());
            if (result.MessageType == WebSocketMessageType.Close)
            {
                reason = string.Format(StringLookup.od(1653366635), result.CloseStatus, result.CloseStatusDescription);
                return false;
            }
            m.Write(rx, 0, result.Count);
        }
        while (!result.EndOfMessage);
        return true;
    }

    public void Close()
    {
        onConsole?.Invoke(string.Format(StringLookup.od(1653463915), ws.State));
        try
        {
            // Sends a close only from Open or CloseReceived and waits at most 2 seconds. It does
            // not wait for the server's reply, and errors are swallowed.
            if (ws.State != WebSocketState.Open && ws.State != WebSocketState.CloseReceived)
            {
                return;
            }
            using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(2.0)))
            {
                ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, cancellationTokenSource.Token).GetAwaiter().GetResult();
            }
        }
        catch
        {
        }
    }

    public void Abort()
    {
        onConsole?.Invoke(StringLookup.od(1653463836));
        try
        {
            // Drops the connection without a close handshake, and ignores any failure.
            ws.Abort();
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        onConsole?.Invoke(StringLookup.od(1653463867));
        try
        {
            ws.Dispose();
        }
        catch
        {
        }
    }
}
