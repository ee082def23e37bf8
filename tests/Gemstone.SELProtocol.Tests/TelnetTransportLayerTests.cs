/*
 * Pairs the telnet transport with a raw loopback socket that plays the remote side, so each test
 * can send exact byte sequences and check what the transport reads, traces and answers back. The
 * constructor connects the pair fresh for every test and Dispose closes both ends. ReadData
 * gathers payload through the transport until enough bytes arrive, while Receive gathers the raw
 * bytes the transport sent to the peer.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Gemstone.SELProtocol.TELNET;

namespace Gemstone.SELProtocol.Tests;

/// <summary>
/// The telnet transport against a raw socket peer on 127.0.0.1.
/// </summary>
public sealed class TelnetTransportLayerTests : IDisposable
{
    /// <summary>
    /// Telnet command byte values for building raw negotiation sequences by hand.
    /// </summary>
    private const byte IAC = 255, WILL = 251, WONT = 252, DO = 253, DONT = 254;
    private static readonly TimeSpan s_timeout = TimeSpan.FromSeconds(5);

    private readonly Socket m_peer;
    private readonly TelnetTransportLayer m_transport;

    public TelnetTransportLayerTests()
    {
        using TcpListener listener = new(IPAddress.Loopback, 0);
        // Port 0 lets the system pick a free port; the listener is disposed after the single
        // accept, but the accepted socket stays open.
        listener.Start();
        TcpClient client = new();
        client.Connect((IPEndPoint)listener.LocalEndpoint);
        m_peer = listener.AcceptSocket();
        // A 5000 ms receive timeout makes Receive throw instead of hanging when the transport
        // sends nothing.
        m_peer.ReceiveTimeout = 5000;
        m_transport = new TelnetTransportLayer(client);
    }

    public void Dispose()
    {
        m_transport.Dispose();
        m_peer.Dispose();
    }

    [Fact]
    public void AnswersNegotiationStripsCommandsAndTracesTheData()
    {
        List<byte> traced = [];
        m_transport.TraceHandler = bytes => traced.AddRange(bytes.ToArray());

        // Traced: WILL 1 and DO 3 are negotiation, IAC IAC is one escaped 255, and IAC NOP is
        // dropped, leaving A, 255, B, C as data.
        m_peer.Send([IAC, WILL, 1, IAC, DO, 3, (byte)'A', IAC, IAC, (byte)'B', IAC, (byte)TelnetCommand.NOP, (byte)'C']);

        Assert.Equal([(byte)'A', IAC, (byte)'B', (byte)'C'], ReadData(4));
        Assert.Equal([(byte)'A', IAC, (byte)'B', (byte)'C'], traced);
        Assert.Equal([IAC, DONT, 1, IAC, WILL, 3], Receive(6));
    }

    [Fact]
    public void DoublesIACWhenWriting()
    {
        m_transport.Write([(byte)'A', IAC, (byte)'B']);

        Assert.Equal([(byte)'A', IAC, IAC, (byte)'B'], Receive(4));
    }

    [Fact]
    public void DataAfterARepeatedOptionIsNotEatenAsOptions()
    {
        m_peer.Send([IAC, WILL, 1, IAC, WILL, 1, (byte)'A', (byte)'B', (byte)'C']);

        Assert.Equal("ABC", Encoding.ASCII.GetString(ReadData(3)));

        // The repeat leaves the option's state as it was, so it is answered once, not twice.
        Assert.Equal([IAC, DONT, 1], Receive(3));
        // Poll returning false after 200 ms means no second reply arrived.
        Assert.False(m_peer.Poll(TimeSpan.FromMilliseconds(200), SelectMode.SelectRead));
    }

    [Fact]
    public void AClosedPeerIsAnEndOfStream()
    {
        m_peer.Shutdown(SocketShutdown.Both);
        m_peer.Close();

        Assert.Equal(ITransportLayer.EndOfStream, m_transport.Read(new byte[16], s_timeout));
    }

    [Fact]
    public void ASilentPeerIsATimeout()
    {
        Assert.Equal(ITransportLayer.Timeout, m_transport.Read(new byte[16], TimeSpan.FromMilliseconds(100)));
    }

    private byte[] ReadData(int length)
    {
        List<byte> data = [];
        byte[] buffer = new byte[64];

        while (data.Count < length)
        {
            int count = m_transport.Read(buffer, s_timeout);
            // A negative count fails the test here rather than being used as a length.
            Assert.True(count >= 0, $"Read returned {count}");
            data.AddRange(buffer.AsSpan(0, count).ToArray());
        }

        return [.. data];
    }

    private byte[] Receive(int length)
    {
        byte[] buffer = new byte[length];

        // Socket.Receive may return fewer bytes than asked, so it loops until the whole length has
        // arrived.
        for (int received = 0; received < length;)
            received += m_peer.Receive(buffer, received, length - received, SocketFlags.None);

        return buffer;
    }
}
