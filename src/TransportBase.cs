using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

/// <summary>
/// What both WebSocket transports offer their caller: one over ClientWebSocket, one over a raw socket.
/// </summary>
internal interface TransportBase
{
    bool isOpen { get; }

    string state { get; }

    long lastActivity { get; }

    void SendPing(int timeoutSeconds);

    void Connect(Uri uri, Dictionary<string, string> headers, string subProtocol, int timeoutSeconds, CancellationToken cancellationToken);

    void SendText(byte[] payload, int timeoutSeconds, CancellationToken cancellationToken);

    void SendBinary(byte[] payload, int timeoutSeconds, CancellationToken cancellationToken);

    bool Receive(MemoryStream ms, CancellationToken cancellationToken, out string reason);

    void Close();

    void Abort();
}
