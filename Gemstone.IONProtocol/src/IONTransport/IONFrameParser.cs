using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Gemstone.ArrayExtensions;
using Gemstone.EventHandlerExtensions;

namespace Gemstone.IONProtocol.IONTransport;

/// <summary>
/// Collects received bytes into the frames of <see cref="IONFrameCollection"/>, joins the frames of
/// a message, acknowledges the frames that ask for it, and raises each message's application layer.
/// </summary>
public class IONFrameParser : IDisposable
{
    private readonly List<byte> m_received = [];
    private readonly List<byte> m_message = [];
    private readonly object m_lock = new();
    private int m_nextFrameNumber;
    private bool m_started;

    /// <summary>
    /// Raised with the application layer of each message received whole.
    /// </summary>
    public event EventHandler<EventArgs<IIONApplicationLayer>>? ReceivedApplicationLayerMessage;

    /// <summary>
    /// Raised when an acknowledgment frame is received.
    /// </summary>
    public event EventHandler<EventArgs<bool>>? ReceivedAcknowledgmentMessage;

    /// <summary>
    /// Raised with the acknowledgment to send for a frame that asks for one.
    /// </summary>
    public event EventHandler<EventArgs<IONAcknowledgmentMessageFrameCollection>>? SendAcknowledgment;

    /// <summary>
    /// Raised with bytes that are not part of a frame.
    /// </summary>
    public event EventHandler<EventArgs<byte[]>>? DataDiscarded;

    /// <summary>
    /// Raised when a frame or its message can't be parsed; the frame is dropped.
    /// </summary>
    public event EventHandler<EventArgs<Exception>>? ParsingException;

    /// <summary>
    /// Gets the bytes every frame starts with.
    /// </summary>
    public byte[] ProtocolSyncBytes => IONFrameCollection.SyncBytes;

    /// <summary>
    /// Starts accepting data.
    /// </summary>
    public void Start()
    {
        lock (m_lock)
            m_started = true;
    }

    /// <summary>
    /// Stops accepting data and drops what was collected.
    /// </summary>
    public void Stop()
    {
        lock (m_lock)
        {
            m_started = false;
            ResetState();
        }
    }

    /// <summary>
    /// Drops the bytes and partial message collected so far.
    /// </summary>
    public void Reset()
    {
        lock (m_lock)
            ResetState();
    }

    /// <summary>
    /// Takes received bytes and parses the frames they complete.
    /// </summary>
    public void Write(byte[] buffer, int offset, int count)
    {
        buffer.ValidateParameters(offset, count);

        lock (m_lock)
        {
            if (!m_started)
                return;

            m_received.AddRange(buffer.AsSpan(offset, count));

            while (TryTakeFrame(out byte[]? frame))
                ProcessFrame(frame);
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Stop();
        GC.SuppressFinalize(this);
    }

    private void ResetState()
    {
        m_received.Clear();
        m_message.Clear();
        m_nextFrameNumber = 0;
    }

    /// <summary>
    /// Takes the next whole frame from the received bytes, discarding any bytes before its sync.
    /// </summary>
    private bool TryTakeFrame(out byte[]? frame)
    {
        frame = null;
        byte[] sync = ProtocolSyncBytes;
        int start = CollectionsMarshal.AsSpan(m_received).IndexOf(sync);

        if (start != 0)
        {
            // Keeps a last byte that may begin a sync split across writes.
            int discard = start < 0 ? Math.Max(0, m_received.Count - (sync.Length - 1)) : start;

            if (discard > 0)
            {
                byte[] discarded = m_received.GetRange(0, discard).ToArray();
                m_received.RemoveRange(0, discard);
                DataDiscarded.SafeInvoke(this, new EventArgs<byte[]>(discarded));
            }

            if (start < 0)
                return false;
        }

        if (m_received.Count < IONFrameCollection.HeaderLength)
            return false;

        int payloadLength = m_received[6] << 8 | m_received[7];

        if (payloadLength > IONFrameCollection.MaxPayloadLength)
        {
            // Not a frame after all: the sync is dropped so the search moves on.
            DataDiscarded.SafeInvoke(this, new EventArgs<byte[]>(m_received.GetRange(0, sync.Length).ToArray()));
            m_received.RemoveRange(0, sync.Length);
            return true;
        }

        int frameLength = IONFrameCollection.HeaderLength + payloadLength + IONFrameCollection.ChecksumLength;

        if (m_received.Count < frameLength)
            return false;

        frame = m_received.GetRange(0, frameLength).ToArray();
        m_received.RemoveRange(0, frameLength);
        return true;
    }

    private void ProcessFrame(byte[]? frame)
    {
        // A dropped false sync leaves nothing to process.
        if (frame is null)
            return;

        try
        {
            int payloadLength = frame.Length - IONFrameCollection.HeaderLength - IONFrameCollection.ChecksumLength;
            ushort checksum = (ushort)(frame[^2] << 8 | frame[^1]);
            int syncLength = ProtocolSyncBytes.Length;
            ushort computed = IONFrameCollection.Checksum(frame.AsSpan(syncLength, IONFrameCollection.HeaderLength - syncLength + payloadLength));

            if (checksum != computed)
                throw new InvalidDataException($"Frame checksum mismatch - computed: 0x{computed:X4}, received: 0x{checksum:X4}");

            IONFrameControlType controlType = (IONFrameControlType)frame[2];
            int frameNumber = frame[4];
            int frameCount = frame[5];

            if (controlType == IONFrameControlType.Acknowledgment)
            {
                ReceivedAcknowledgmentMessage.SafeInvoke(this, new EventArgs<bool>(true));
                return;
            }

            if (controlType != IONFrameControlType.Data)
                throw new InvalidDataException($"Unexpected frame control type 0x{frame[2]:X2}");

            if ((frame[3] & IONFrameCollection.AcknowledgmentRequested) != 0)
                SendAcknowledgment.SafeInvoke(this, new EventArgs<IONAcknowledgmentMessageFrameCollection>(new IONAcknowledgmentMessageFrameCollection(frameNumber)));

            if (frameNumber == 0)
            {
                m_message.Clear();
                m_nextFrameNumber = 0;
            }

            if (frameNumber != m_nextFrameNumber || frameNumber >= frameCount)
                throw new InvalidDataException($"Unexpected frame {frameNumber + 1} of {frameCount}, expected frame {m_nextFrameNumber + 1}");

            m_message.AddRange(frame.AsSpan(IONFrameCollection.HeaderLength, payloadLength));
            m_nextFrameNumber++;

            if (m_nextFrameNumber < frameCount)
                return;

            byte[] message = m_message.ToArray();
            m_message.Clear();
            m_nextFrameNumber = 0;

            IONNetworkLayer networkLayer = new();
            networkLayer.ParseBinaryImage(message, 0, message.Length);

            ReceivedApplicationLayerMessage.SafeInvoke(this, new EventArgs<IIONApplicationLayer>(networkLayer.ApplicationLayer));
        }
        catch (Exception ex)
        {
            m_message.Clear();
            m_nextFrameNumber = 0;
            ParsingException.SafeInvoke(this, new EventArgs<Exception>(ex));
        }
    }
}
