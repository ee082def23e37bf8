// Stand-in for an ION device, which can't be had here: it reads a master station's frames (after
// any padding), acknowledges those that ask for it, checks the message password, executes each
// statement of the program against its own table and answers with a data stream message in reply
// frames. Several statements are answered with their values back to back; an unknown handle or
// method gets an IONException structure.
//
//   IONDevice --tcp PORT   serves TCP on 127.0.0.1 (port 0 takes a free one) and prints
//                          "listening on 127.0.0.1:PORT"
//   IONDevice --stdio      serves its standard input and output (a serial line through a pty
//                          pair); the log goes to standard error
//
// Accepted passwords: none, 1234, and the alphanumeric ION1 with user USER05. The table:
//   numeric registers 0x4000 = 120.5, 0x4001 = 60.01, 0x4002 = 42 (IONFloat)
//   boolean registers 0x5000 = true, 0x5001 = false
//   names and writable labels of the registers; parent of 0x4000-0x4002 = 0x2000
//   the event log at 0x6000 (IONUserGroups.SafeFirst): positions 1-5
//   the feature manager register 0x0010: [0x6000, 0x7000, 0] by IONClassType
//   0x4FFF reads 7 but its first reply goes out with a bad checksum
//   0x4FFE reads 8, its replies sent in two pieces, the second a moment after the first

using System.Net;
using System.Net.Sockets;
using System.Text;
using Gemstone.IONProtocol;
using Gemstone.IONProtocol.IONStructureTypes;
using Gemstone.IONProtocol.IONTransport;
using IONDevice;

DeviceTable table = new();

if (args is ["--stdio"])
{
    new Session(Console.OpenStandardInput(), Console.OpenStandardOutput(), table, Console.Error.WriteLine).Run();
    return 0;
}

if (args is not ["--tcp", string portText])
{
    Console.Error.WriteLine("usage: IONDevice --tcp PORT | --stdio");
    return 2;
}

TcpListener listener = new(IPAddress.Loopback, int.Parse(portText));
listener.Start();
Console.WriteLine($"listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");

while (true)
{
    TcpClient client = await listener.AcceptTcpClientAsync();
    NetworkStream stream = client.GetStream();
    _ = Task.Run(() => new Session(stream, stream, table, Console.WriteLine).Run());
}

namespace IONDevice
{
    /// <summary>
    /// The device's registers, names, labels, parents and log, shared by its connections.
    /// </summary>
    internal sealed class DeviceTable
    {
        public const ushort FeatureManager = (ushort)IONHandle.FeatureManager;
        public const ushort EventLog = (ushort)IONUserGroups.SafeFirst;
        public const ushort CorruptFirstReply = 0x4FFF;
        public const ushort SplitReply = 0x4FFE;

        public readonly Dictionary<ushort, float> Numeric = new() { [0x4000] = 120.5f, [0x4001] = 60.01f, [0x4002] = 42f, [CorruptFirstReply] = 7f, [SplitReply] = 8f };
        public readonly Dictionary<ushort, bool> Boolean = new() { [0x5000] = true, [0x5001] = false };
        public readonly Dictionary<ushort, string> Names = new() { [0x4000] = "Vln a", [0x4001] = "Freq", [0x4002] = "Test", [0x5000] = "Breaker", [0x5001] = "Alarm" };
        public readonly Dictionary<ushort, string> Labels = new() { [0x4000] = "Voltage A", [0x4001] = "Frequency", [0x4002] = "Test", [0x5000] = "Breaker closed", [0x5001] = "Alarm active" };
        public readonly Dictionary<ushort, ushort> Parents = new() { [0x4000] = 0x2000, [0x4001] = 0x2000, [0x4002] = 0x2000 };
        public readonly uint[] ManagerHandles = [EventLog, 0x7000, 0];
        public readonly DateTime LogStart = new(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
        public const uint LogLength = 5;
        public bool Corrupted;

        /// <summary>
        /// The message passwords accepted: none, 1234, and ION1 for USER05 (6 ASCII bytes
        /// right-aligned, the user in bits 48-55, the top bit marking an alphanumeric password).
        /// </summary>
        public readonly HashSet<ulong> Passwords = [0, 1234, 0x8000000000000000 | 5UL << 48 | 0x494F4E31];
    }

    /// <summary>
    /// One connection: frames in, replies out.
    /// </summary>
    internal sealed class Session(Stream input, Stream output, DeviceTable table, Action<string> log)
    {
        private readonly IONFrameParser m_parser = new();

        public void Run()
        {
            m_parser.SendAcknowledgment += (_, e) => Send(e.Argument.BinaryImage);
            m_parser.ReceivedApplicationLayerMessage += (_, e) => Answer(e.Argument);
            m_parser.ParsingException += (_, e) => log($"parsing exception: {e.Argument.Message}");
            m_parser.Start();

            byte[] buffer = new byte[4096];
            int count;

            try
            {
                while ((count = input.Read(buffer)) > 0)
                    m_parser.Write(buffer, 0, count);
            }
            catch (IOException)
            {
            }

            input.Dispose();
        }

        private void Answer(IIONApplicationLayer message)
        {
            if (message is not IONDataStreamMessage { NetworkLayer: { } request, DataStream.KeyData: IONProgram program })
                return;

            byte[] password = request.MessagePassword;
            ulong passwordValue = password.Aggregate(0UL, (value, b) => value << 8 | b);
            IIONValue[] results;

            if (!table.Passwords.Contains(passwordValue))
                results = [Exception(IONExceptionCode.AccessDenied, 0, "Invalid password")];
            else
                lock (table)
                    results = program.Select(Execute).ToArray();

            IIONValue response = results.Length == 1 ? results[0] : new IONList(results) { UseImplicitEncoding = true };
            byte[] reply = new ReplyFrameCollection(request, response).BinaryImage;

            // The first reply for this handle is corrupted once, so the station sees a bad frame and retries.
            if (program.Any(statement => statement.Handle == DeviceTable.CorruptFirstReply) && !table.Corrupted)
            {
                table.Corrupted = true;
                reply[^1] ^= 0xFF;
            }

            // A reply for this handle reaches the station in two chunks, the second without sync bytes.
            if (program.Any(statement => statement.Handle == DeviceTable.SplitReply))
            {
                Send(reply[..(reply.Length / 2)]);
                Thread.Sleep(200);
                reply = reply[(reply.Length / 2)..];
            }

            Send(reply);
        }

        private IIONValue Execute(IONStatement statement)
        {
            ushort handle = statement.Handle;

            return statement.Method switch
            {
                IONMethod.Read when handle == DeviceTable.FeatureManager => new IONUIntArray(table.ManagerHandles),
                IONMethod.Read when table.Numeric.TryGetValue(handle, out float value) => new IONFloat(value),
                IONMethod.Read when table.Boolean.TryGetValue(handle, out bool value) => new IONBool(value),
                IONMethod.ReadName when table.Names.TryGetValue(handle, out string? name) => new IONString(name),
                IONMethod.ReadLabel when table.Labels.TryGetValue(handle, out string? label) => new IONString(label),
                IONMethod.WriteLabel when table.Labels.ContainsKey(handle) && statement.ParameterValue?.KeyData is IONString label => WriteLabel(handle, label),
                IONMethod.ReadParent when table.Names.ContainsKey(handle) => new IONUInt(table.Parents.GetValueOrDefault(handle)),
                IONMethod.ReadLogPosition when handle == DeviceTable.EventLog => new IONUInt(DeviceTable.LogLength + 1),
                IONMethod.Access when handle == DeviceTable.EventLog && statement.ParameterValue?.KeyData is IONRange range => ReadLog(range),
                _ when !table.Names.ContainsKey(handle) && handle is not (DeviceTable.FeatureManager or DeviceTable.EventLog) =>
                    Exception(IONExceptionCode.InvalidHandle, handle, $"Unknown handle 0x{handle:X4}"),
                _ => Exception(IONExceptionCode.InvalidMethod, handle, $"Method {statement.Method} not supported by handle 0x{handle:X4}")
            };
        }

        private IONBool WriteLabel(ushort handle, IONString label)
        {
            table.Labels[handle] = label.Value;
            return new IONBool(true);
        }

        private IONLogArray ReadLog(IONRange range)
        {
            uint first = Math.Max(1, (uint)range.Start), last = Math.Min(DeviceTable.LogLength, (uint)range.End);
            List<IONLogRecord> records = [];

            for (uint position = first; position <= last; position++)
            {
                records.Add(new IONLogRecord
                {
                    LogPosition = position,
                    Timestamp = new IONTime(table.LogStart.AddMinutes(position)),
                    LogValue = new IONEvent { Priority = (byte)(position * 10), EventState = IONEventState.Active, CauseHandle = 0x5000, CauseValue = new IONBool(position % 2 == 1) }
                });
            }

            return new IONLogArray(records);
        }

        private static IONException Exception(IONExceptionCode code, ushort handle, string reason) =>
            new() { ExceptionCode = code, ExceptionValue = new IONUInt(handle), Reason = new IONString(reason) };

        private void Send(byte[] bytes)
        {
            lock (output)
            {
                output.Write(bytes);
                output.Flush();
            }
        }
    }

    /// <summary>
    /// The reply to a request: the same message ID, addressed back, as a response.
    /// </summary>
    internal sealed class ReplyFrameCollection : IONFrameCollection
    {
        public ReplyFrameCollection(IONNetworkLayer request, IIONValue response)
        {
            FrameControlType = IONFrameControlType.Data;
            NetworkLayer.MessageID = request.MessageID;
            NetworkLayer.MessageSource = request.MessageDestination;
            NetworkLayer.MessageDestination = request.MessageSource;
            NetworkLayer.MessageDescriptorType = IONMessageDescriptorType.Response;
            NetworkLayer.MessageDescriptorResponse = IONMessageDescriptorResponse.Yes;
            NetworkLayer.MessageDescriptorStatus = response is IONException ? IONMessageDescriptorStatus.Abnormal : IONMessageDescriptorStatus.Normal;
            NetworkLayer.ApplicationLayer = new IONDataStreamMessage { DataStream = new IONDataStream { KeyData = response } };

            GenerateFrames();
        }
    }
}
