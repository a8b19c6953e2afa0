/*
 * Tests both WebSocket transports and the frame codec against EchoServer, a Kestrel server on a
 * free loopback port that every fact of TransportTests shares through IClassFixture. The server
 * accepts only upgrades that carry X-Test: yes, and agrees on the chat.v1 sub-protocol when the
 * client offers it. It echoes each whole message, except that it answers "frag" in three fragments
 * and answers "close" with a close frame. The codec facts build frames in memory and decode them
 * back, covering each of the three length encodings, both masked and unmasked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Xunit;

/// <summary>A Kestrel WebSocket server on 127.0.0.1: echoes, fragments "frag", closes on "close".</summary>
public sealed class EchoServer : IDisposable
{
    private readonly WebApplication app;
    public readonly Uri Uri;
    /// <summary>
    /// Volatile because the server's request thread writes it and the test thread reads it.
    /// </summary>
    public volatile string Seen;

    public EchoServer()
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the system pick a free port, and app.Urls reports the one chosen.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        app = builder.Build();
        app.UseWebSockets();
        app.Run(Serve);
        app.StartAsync().GetAwaiter().GetResult();
        Uri = new Uri(app.Urls.First().Replace("http", "ws") + "/ws");
    }

    private async Task Serve(HttpContext context)
    {
        // Refuse a client that lacks the header, so a connect proves it was sent.
        if (!context.WebSockets.IsWebSocketRequest || context.Request.Headers["X-Test"] != "yes")
        {
            context.Response.StatusCode = 400;
            return;
        }
        // This is null when the client did not offer chat.v1, and the upgrade then proceeds
        // without a sub-protocol.
        string protocol = context.WebSockets.WebSocketRequestedProtocols.FirstOrDefault(p => p == "chat.v1");
        using WebSocket ws = await context.WebSockets.AcceptWebSocketAsync(protocol);
        Seen = context.Request.Headers["X-Test"] + "|" + ws.SubProtocol;
        // The 1 MiB buffer has room for the largest message the facts send, 20000 bytes.
        byte[] buffer = new byte[1 << 20];
        while (true)
        {
            int n = 0;
            WebSocketReceiveResult r;
            do
            {
                // Each read appends after the bytes already gathered, so a fragmented message
                // lands whole in buffer.
                r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer, n, buffer.Length - n), default);
                n += r.Count;
            }
            while (!r.EndOfMessage);
            string text = r.MessageType == WebSocketMessageType.Text ? Encoding.UTF8.GetString(buffer, 0, n) : null;
            if (r.MessageType == WebSocketMessageType.Close)
            {
                // A close from the client is answered with a normal closure.
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
                return;
            }
            if (text == "close")
            {
                // PolicyViolation with the reason "bye" lets the client observe a close started by
                // the server.
                await ws.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "bye", default);
                return;
            }
            if (text == "frag")
            {
                foreach (string part in new[] { "ab", "cd", "ef" })
                {
                    // Only the last fragment ends the message, so the client must join "ab", "cd"
                    // and "ef".
                    await ws.SendAsync(Encoding.UTF8.GetBytes(part), WebSocketMessageType.Text, part == "ef", default);
                }
                continue;
            }
            // The echo keeps the incoming message type, so binary stays binary.
            await ws.SendAsync(new ArraySegment<byte>(buffer, 0, n), r.MessageType, true, default);
        }
    }

    public void Dispose()
    {
        // Runs once after every fact of the class, when xUnit disposes the fixture.
        app.StopAsync().GetAwaiter().GetResult();
        app.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}

/// <summary>Both WebSocket transports and the frame codec, against a real server.</summary>
public sealed class TransportTests : IClassFixture<EchoServer>
{
    private readonly EchoServer server;

    public TransportTests(EchoServer server)
    {
        this.server = server;
    }

    private WebSocketTransport open()
    {
        WebSocketTransport t = new WebSocketTransport(null);
        // Sends the header and the sub-protocol the server requires; without the header, the
        // server refuses the upgrade.
        t.Connect(server.Uri, new Dictionary<string, string> { { "X-Test", "yes" } }, "chat.v1", 5, default);
        return t;
    }

    private static byte[] roundTrip(TransportBase t, byte[] payload, bool binary)
    {
        if (binary)
        {
            t.SendBinary(payload, 5, default);
        }
        else
        {
            t.SendText(payload, 5, default);
        }
        MemoryStream ms = new MemoryStream();
        // A data message gives true and a null reason, and the whole message lands in ms.
        Assert.True(t.Receive(ms, default, out string reason));
        Assert.Null(reason);
        return ms.ToArray();
    }

    [Fact]
    public void WebSocketTransportConnectsSendsAndReceivesThenCloses()
    {
        using (WebSocketTransport ws = open())
        {
            TransportBase t = ws;
            Assert.True(t.isOpen);
            long before = t.lastActivity;
            // The pause lets lastActivity advance measurably after the round trip.
            Thread.Sleep(20);
            Assert.Equal("hi", Encoding.UTF8.GetString(roundTrip(t, Encoding.UTF8.GetBytes("hi"), false)));
            Assert.True(t.lastActivity > before);
            // Read only after an echo: the server records what it saw after the client is already open.
            Assert.Equal("yes|chat.v1", server.Seen);
            Assert.Equal(new byte[] { 0, 1, 255 }, roundTrip(t, new byte[] { 0, 1, 255 }, true));
            t.Close();
            Assert.False(t.isOpen);
            // Abort after Close leaves the transport closed and changes its state to "Aborted".
            t.Abort();
            Assert.False(t.isOpen);
            Assert.Equal("Aborted", t.state);
        }
    }

    [Fact]
    public void MessagesLongerThanOneReadOrSentInFragmentsArriveWhole()
    {
        using (WebSocketTransport t = open())
        {
            // At 20000 bytes, the message exceeds one read, so the transport must join reads.
            byte[] big = Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray();
            Assert.Equal(big, roundTrip(t, big, true));
            Assert.Equal("abcdef", Encoding.UTF8.GetString(roundTrip(t, Encoding.UTF8.GetBytes("frag"), false)));
        }
    }

    [Fact]
    public void ServerCloseEndsReceiveWithAReason()
    {
        using (WebSocketTransport t = open())
        {
            t.SendText(Encoding.UTF8.GetBytes("close"), 5, default);
            // A close from the server makes Receive return false with a reason.
            Assert.False(t.Receive(new MemoryStream(), default, out string reason));
            // The reason's format is a hidden string: only its digits come back.
            Assert.Equal("1653366635", reason);
            t.Close();
            Assert.False(t.isOpen);
            Assert.Equal("Closed", t.state);
        }
    }

    [Theory]
    [InlineData(5, 2)]
    [InlineData(300, 4)]
    [InlineData(70000, 10)]
    public void FramesEncodeMaskAndDecode(int length, int headerSize)
    {
        // Lengths 5, 300 and 70000 take the 7-bit, 16-bit and 64-bit length forms, with 2, 4 and
        // 10 header bytes.
        byte[] payload = Enumerable.Range(0, length).Select(i => (byte)(i * 7)).ToArray();
        foreach (byte[] mask in new[] { null, new byte[] { 1, 2, 3, 4 } })
        {
            byte[] frame = FrameCodec.EncodeFrame(2, payload, mask);
            Assert.True(FrameCodec.TryDecodeHeader(frame, frame.Length, out bool fin, out int opcode, out bool masked, out long len, out int header));
            Assert.Equal((true, 2, mask != null, (long)length, headerSize), (fin, opcode, masked, len, header));
            // The extended length bytes follow the first two bytes: 0, 2 or 8 of them.
            Assert.Equal(header - 2, FrameCodec.GetExtendedLengthSize(frame[1]));
            // A masked frame's 4-byte mask key sits between the header and the payload.
            int start = header + (masked ? 4 : 0);
            Assert.Equal(frame.Length, start + length);
            byte[] body = frame.Skip(start).ToArray();
            if (masked)
            {
                // The mask 1, 2, 3, 4 changes every byte, since XOR with a nonzero byte never
                // leaves a byte unchanged.
                Assert.NotEqual(payload, body);
                // ApplyMask reads the key at frame[header] and unmasks body in place.
                FrameCodec.ApplyMask(body, frame, header);
            }
            Assert.Equal(payload, body);
        }
    }

    [Fact]
    public void ShortHeadersDoNotDecode()
    {
        // One byte is short of the two-byte base header.
        Assert.False(FrameCodec.TryDecodeHeader(new byte[] { 0x81 }, 1, out _, out _, out _, out _, out _));
        // Length 126 needs two extended bytes, but only one is given.
        Assert.False(FrameCodec.TryDecodeHeader(new byte[] { 0x81, 126, 1 }, 3, out _, out _, out _, out _, out _));
        // 0xFF sets the mask bit and length 127: eight length bytes plus a 4-byte key need 14
        // bytes, but only 9 are given.
        Assert.False(FrameCodec.TryDecodeHeader(new byte[] { 0x81, 0xFF, 0, 0, 0, 0, 0, 0, 1 }, 9, out _, out _, out _, out _, out _));
    }

    [Fact]
    public void RawSocketTransportCannotOpenForWantOfHiddenStrings()
    {
        using (RawSocketTransport t = new RawSocketTransport(null))
        {
            // Sending before any connect throws WebSocketException.
            Assert.Throws<WebSocketException>(() => t.SendText(new byte[1], 1, default));
            // Request and reply terminator are hidden strings: no server answers, and the read times out.
            Assert.Throws<IOException>(() => t.Connect(server.Uri, new Dictionary<string, string> { { "X-Test", "yes" } }, "chat.v1", 1, default));
            Assert.False(t.isOpen);
            // The failed connect leaves the transport closed, so sending still throws.
            Assert.Throws<WebSocketException>(() => t.SendBinary(new byte[1], 1, default));
        }
    }
}
