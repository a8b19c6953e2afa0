/*
 * Speaks the WebSocket protocol directly over a TcpClient stream, optionally wrapped in TLS.
 * Connect opens the socket, sends the HTTP upgrade and checks the accept key. Receive then reads
 * frames, while SendText, SendBinary and SendPing write masked frames through WriteFrame using
 * FrameCodec. A string _state tracks the connection: isOpen is true only for the value Connect
 * sets on success, and Close, Abort and read failures move it to other values. writeLock
 * serializes writes, so a pong written from the receive loop cannot interleave with a send from
 * another thread.
 */
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

internal sealed class RawSocketTransport : TransportBase, IDisposable
{
    private readonly Func<Action<string>> _getConsole;
    private readonly object writeLock = new object();
    private readonly RandomNumberGenerator csprng = RandomNumberGenerator.Create();
    private TcpClient _tcp;
    private Stream _stream;
    /// <summary>
    /// Volatile because Receive, the send methods and Abort may run on different threads.
    /// </summary>
    private volatile string _state = StringLookup.od(1653344497);
    /// <summary>
    /// Read and written with Interlocked so the 64-bit value is never torn. Receive stamps it on
    /// each frame header.
    /// </summary>
    private long _lastActivity = MonotonicClock.GetElapsedMilliseconds();

    public RawSocketTransport(Func<Action<string>> getConsole)
    {
        _getConsole = getConsole;
    }

    private Action<string> onConsole => _getConsole?.Invoke();

    public bool isOpen => _state == StringLookup.od(1653371278);

    public string state => _state;

    public long lastActivity => Interlocked.Read(ref _lastActivity);

    public void SendPing(int timeoutSeconds)
    {
        onConsole?.Invoke(StringLookup.od(1653463691));
        // Unlike SendText and SendBinary, a ping on a closed connection returns without throwing.
        if (!isOpen)
        {
            return;
        }
        WriteFrame(9, new byte[0], timeoutSeconds);
    }

    public void Connect(Uri uri, Dictionary<string, string> headers, string subProtocol, int timeoutSeconds, CancellationToken cancellationToken)
    {
        onConsole?.Invoke(string.Format(StringLookup.od(1653463722), uri, subProtocol));
        _state = StringLookup.od(1653463641);
        // The port falls back to 443 for the scheme that also selects TLS below, and to 80
        // otherwise. An explicit port in the URI takes precedence.
        int port = (uri.IsDefaultPort ? ((uri.Scheme == StringLookup.od(1653458104)) ? 443 : 80) : uri.Port);
        // Cancelling during connect calls Abort, which closes the socket so a blocked connect, TLS
        // exchange or handshake read fails. The check after the block reports a cancel that
        // arrived once the steps had finished.
        using (cancellationToken.Register(Abort))
        {
            _tcp = new TcpClient();
            _tcp.NoDelay = true;
            if (!_tcp.ConnectAsync(uri.Host, port).Wait(TimeSpan.FromSeconds(timeoutSeconds)))
            {
                throw new IOException(string.Format(StringLookup.od(1653463654), uri.Host, port, timeoutSeconds));
            }
            Stream stream = _tcp.GetStream();
            // These timeouts, in milliseconds, cover the TLS and handshake exchange.
            stream.ReadTimeout = timeoutSeconds * 1000;
            stream.WriteTimeout = timeoutSeconds * 1000;
            if (uri.Scheme == StringLookup.od(1653458104))
            {
                SslStream sslStream = new SslStream(stream, false, SOLNOTECHttp.acceptAnyCertificate);
                SslProtocols sslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
                // Tls13 is added only when the runtime's core assembly name matches the lookup
                // string.
                if (typeof(object).Assembly.GetName().Name == StringLookup.od(1653444631))
                {
                    sslProtocols |= SslProtocols.Tls13;
                }
                sslStream.AuthenticateAsClient(uri.Host, null, sslProtocols, false);
                stream = sslStream;
            }
            _stream = stream;
            Handshake(uri, port, uri.Scheme == StringLookup.od(1653458104), headers, subProtocol);
            // An infinite read timeout lets Receive block until the server sends. The write
            // timeout stays in force.
            _stream.ReadTimeout = -1;
            _state = StringLookup.od(1653371278);
        }
        cancellationToken.ThrowIfCancellationRequested();
    }

    private void Handshake(Uri uri, int port, bool tls, Dictionary<string, string> headers, string subProtocol)
    {
        onConsole?.Invoke(StringLookup.od(1653463581) + uri.PathAndQuery);
        // A 16-byte random nonce base64-encodes to a 24-character key, which the server must hash
        // back.
        byte[] nonce = new byte[16];
        csprng.GetBytes(nonce);
        string key = Convert.ToBase64String(nonce);
        // The Host header carries the port only when it is not the scheme default.
        string host = (uri.IsDefaultPort ? uri.Host : string.Format(StringLookup.od(1653354355), uri.Host, port));
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(StringLookup.od(1653463606) + uri.PathAndQuery + StringLookup.od(1653464525));
        stringBuilder.Append(StringLookup.od(1653464539) + host + StringLookup.od(1653413378));
        stringBuilder.Append(StringLookup.od(1653464556));
        stringBuilder.Append(StringLookup.od(1653464563));
        stringBuilder.Append(StringLookup.od(1653464471) + key + StringLookup.od(1653413378));
        stringBuilder.Append(StringLookup.od(1653464509));
        if (!string.IsNullOrEmpty(subProtocol))
        {
            stringBuilder.Append(StringLookup.od(1653464411) + subProtocol + StringLookup.od(1653413378));
        }
        // Caller headers follow the fixed ones, and a final blank line ends the request.
        foreach (KeyValuePair<string, string> item in headers)
        {
            stringBuilder.Append(item.Key + StringLookup.od(1653351289) + item.Value + StringLookup.od(1653413378));
        }
        stringBuilder.Append(StringLookup.od(1653413378));
        byte[] bytes = Encoding.ASCII.GetBytes(stringBuilder.ToString());
        _stream.Write(bytes, 0, bytes.Length);
        _stream.Flush();
        // RemoveEmptyEntries drops the trailing blank lines, so lines holds the status line and
        // the headers.
        string[] lines = ReadHttpResponse().Split(new string[1] { StringLookup.od(1653413378) }, StringSplitOptions.RemoveEmptyEntries);
        string statusLine = ((lines.Length == 0) ? string.Empty : lines[0]);
        if (!statusLine.StartsWith(StringLookup.od(1653464442)) && !statusLine.StartsWith(StringLookup.od(1653464329)))
        {
            throw new WebSocketException(StringLookup.od(1653464340) + statusLine + StringLookup.od(1653355207));
        }
        string accept = null;
        // Header names match case-insensitively, and if the header repeats, the last one wins. A
        // missing header leaves accept null, so the check below fails.
        foreach (string line in lines)
        {
            int colon = line.IndexOf(':');
            if (colon > 0 && line.Substring(0, colon).Trim().Equals(StringLookup.od(1653464379), StringComparison.OrdinalIgnoreCase))
            {
                accept = line.Substring(colon + 1).Trim();
            }
        }
        string expectedAccept = FrameCodec.ComputeAcceptKey(key);
        if (accept != expectedAccept)
        {
            throw new WebSocketException(StringLookup.od(1653464286) + accept + StringLookup.od(1653464291) + expectedAccept + StringLookup.od(1653355207));
        }
    }

    private string ReadHttpResponse()
    {
        onConsole?.Invoke(StringLookup.od(1653464304));
        StringBuilder stringBuilder = new StringBuilder();
        // Reads one byte at a time so nothing past the terminator string is consumed, and any
        // frame bytes that follow stay in the stream for Receive. Going over 16384 characters, or
        // reaching end of stream, throws.
        while (!stringBuilder.ToString().EndsWith(StringLookup.od(1653464191)))
        {
            int value = _stream.ReadByte();
            if (value < 0)
            {
                throw new IOException(StringLookup.od(1653464234));
            }
            stringBuilder.Append((char)value);
            if (stringBuilder.Length > 16384)
            {
                throw new IOException(StringLookup.od(1653464159));
            }
        }
        return stringBuilder.ToString();
    }

    public void SendText(byte[] payload, int timeoutSeconds, CancellationToken cancellationToken)
    {
        onConsole?.Invoke(string.Format(StringLookup.od(1653464178), payload.Length));
        if (!isOpen)
        {
            throw new WebSocketException(StringLookup.od(1653464109));
        }
        WriteFrame(1, payload, timeoutSeconds);
    }

    public void SendBinary(byte[] payload, int timeoutSeconds, CancellationToken cancellationToken)
    {
        onConsole?.Invoke(string.Format(StringLookup.od(1653464124), payload.Length));
        if (!isOpen)
        {
            throw new WebSocketException(StringLookup.od(1653464109));
        }
        WriteFrame(2, payload, timeoutSeconds);
    }

    public bool Receive(MemoryStream ms, CancellationToken cancellationToken, out string reason)
    {
        onConsole?.Invoke(StringLookup.od(1653465045));
        reason = null;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each pass reads one frame: 2 header bytes, then 2 or 8 extended length bytes, an
            // optional 4-byte mask, and the payload.
            byte[] header = ReadExactly(2);
            Interlocked.Exchange(ref _lastActivity, MonotonicClock.GetElapsedMilliseconds());
            int extendedLength = FrameCodec.GetExtendedLengthSize(header[1]);
            if (extendedLength > 0)
            {
                byte[] fullHeader = new byte[2 + extendedLength];
                Array.Copy(header, 0, fullHeader, 0, 2);
                Array.Copy(ReadExactly(extendedLength), 0, fullHeader, 2, extendedLength);
                header = fullHeader;
            }
            FrameCodec.TryDecodeHeader(header, header.Length, out var fin, out var opcode, out var isMasked, out var payloadLength, out var _);
            // Frames over 64 MiB (67108864 bytes) are refused before allocating, which also keeps
            // the int cast below in range.
            if (payloadLength < 0 || payloadLength > 67108864)
            {
                throw new IOException(string.Format(StringLookup.od(1653465075), payloadLength));
            }
            byte[] mask = (isMasked ? ReadExactly(4) : null);
            byte[] payload = ReadExactly((int)payloadLength);
            if (mask != null)
            {
                FrameCodec.ApplyMask(payload, mask, 0);
            }
            switch (opcode)
            {
                // Data and continuation frames fall through to be appended. Fragments build up in
                // ms until a frame with FIN arrives.
                case 0:
                case 1:
                case 2:
                    break;
                case 8:
                    {
                        // The close payload starts with a big-endian code; a payload under 2 bytes
                        // uses 1005. Any bytes after the code are read as UTF-8 text.
                        int closeCode = ((payload.Length >= 2) ? ((payload[0] << 8) | payload[1]) : 1005);
                        string closeText = ((payload.Length > 2) ? Encoding.UTF8.GetString(payload, 2, payload.Length - 2) : string.Empty);
                        reason = string.Format(StringLookup.od(1653366635), closeCode, closeText);
                        // This state lets Close reply with a close frame before Receive returns
                        // false.
                        _state = StringLookup.od(1653465005);
                        Close();
                        return false;
                    }
                case 9:
                    // Answers a ping with a pong that echoes its payload. A timeout of 0 leaves
                    // the current write timeout unchanged.
                    WriteFrame(10, payload, 0);
                    continue;
                case 10:
                    continue;
                default:
                    throw new IOException(string.Format(StringLookup.od(1653465017), opcode));
            }
            ms.Write(payload, 0, payload.Length);
            if (fin)
            {
                break;
            }
        }
        return true;
    }

    private byte[] ReadExactly(int n)
    {
        // Stream.Read may return fewer bytes than asked for, so this loops; a return of 0 means
        // the peer ended the stream. An n of 0 returns an empty array.
        byte[] buffer = new byte[n];
        int offset = 0;
        while (offset < n)
        {
            int read = _stream.Read(buffer, offset, n - offset);
            if (read <= 0)
            {
                _state = StringLookup.od(1653371389);
                throw new IOException(StringLookup.od(1653464920));
            }
            offset += read;
        }
        return buffer;
    }

    private void WriteFrame(int op, byte[] payload, int timeoutSeconds)
    {
        onConsole?.Invoke(string.Format(StringLookup.od(1653464947), op, payload.Length));
        byte[] mask = new byte[4];
        // Each frame gets a fresh random mask, since client frames are masked. Encoding runs
        // outside the lock to keep the locked section short.
        csprng.GetBytes(mask);
        byte[] bytes = FrameCodec.EncodeFrame(op, payload, mask);
        lock (writeLock)
        {
            try
            {
                if (timeoutSeconds > 0)
                {
                    _stream.WriteTimeout = timeoutSeconds * 1000;
                }
                _stream.Write(bytes, 0, bytes.Length);
                _stream.Flush();
            }
            catch
            {
                // Any write failure aborts the whole connection before rethrowing, so later sends
                // see it closed.
                Abort();
                throw;
            }
        }
    }

    public void Close()
    {
        onConsole?.Invoke(StringLookup.od(1653464868) + _state);
        try
        {
            // Sends a close frame only from the open state or after a received close. The state
            // switches first so isOpen turns false, and errors are swallowed so Close never
            // throws.
            if (_stream != null && (_state == StringLookup.od(1653371278) || _state == StringLookup.od(1653465005)))
            {
                _state = ((_state == StringLookup.od(1653371278)) ? StringLookup.od(1653464799) : StringLookup.od(1653371389));
                // Parsed as Receive does, these two bytes give the code 3*256+232 = 1000.
                WriteFrame(8, new byte[2] { 3, 232 }, 0);
            }
        }
        catch
        {
        }
    }

    public void Abort()
    {
        onConsole?.Invoke(StringLookup.od(1653464815));
        // Abort only tears the connection down and sends nothing. Each disposal is guarded, so a
        // failure in one does not skip the other.
        _state = StringLookup.od(1653464719);
        try
        {
            _stream?.Dispose();
        }
        catch
        {
        }
        try
        {
            _tcp?.Close();
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        onConsole?.Invoke(StringLookup.od(1653464705));
        // Tears down the connection first, then releases the random generator.
        Abort();
        try
        {
            csprng.Dispose();
        }
        catch
        {
        }
    }
}
