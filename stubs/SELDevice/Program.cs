// Stand-in for a SEL device, which can't be had here: a relay at the ASCII level, with a prompt per
// access level, the access commands and their passwords, ID, a compressed event history (HIS C) and
// transparent connections (PORT n) to nested devices.
//
//   SELDevice --telnet PORT   serves telnet on 127.0.0.1 (port 0 takes a free one), a fresh device
//                             per connection; prints "listening on 127.0.0.1:PORT", then one line
//                             per transparent connection opened or closed
//   SELDevice --stdio         serves its standard input and output; the log goes to standard error
//   SELDevice --stdio --modem [--busy NUMBER]
//                             the same behind a Hayes modem: echo off, OK to each AT command,
//                             BUSY to ATDT of the busy number, CONNECT 9600 to any other, then the
//                             device
//
// The devices: RELAY (passwords ACC OTTER, BAC BREAKER, PAC PROTECT, AAC AUTO, OAC OUTPUT, 2AC TAIL,
// CAL CALIBRATE) with port 2 to FEEDER and port 3 blocked by its NOCONN bit; FEEDER (ACC FEED, 2AC
// FEED2) with port 4 to METER (ACC METER). A transparent connection through port n ends on the
// termination string "<ENDn>".

using System.Net;
using System.Net.Sockets;
using System.Text;
using SELDevice;

Profile meter = new("METER", new() { ["ACC"] = "METER" }, []);
Profile feeder = new("FEEDER", new() { ["ACC"] = "FEED", ["2AC"] = "FEED2" }, new() { [4] = meter });
Profile relay = new("RELAY", new()
{
    ["ACC"] = "OTTER", ["BAC"] = "BREAKER", ["PAC"] = "PROTECT", ["AAC"] = "AUTO",
    ["OAC"] = "OUTPUT", ["2AC"] = "TAIL", ["CAL"] = "CALIBRATE"
}, new() { [2] = feeder, [3] = null });

if (args is ["--stdio", ..])
{
    Stream input = Console.OpenStandardInput();
    Stream output = Console.OpenStandardOutput();
    Device device = new(relay, text => Write(output, text), Console.Error.WriteLine);
    Action<char> receive = args is [_, "--modem", ..] ? new Modem(device, text => Write(output, text), args is [_, _, "--busy", string busy] ? busy : null).Receive : device.Receive;
    int value;

    while ((value = input.ReadByte()) >= 0)
        receive((char)value);

    return 0;
}

if (args is ["--telnet", string portText])
{
    TcpListener listener = new(IPAddress.Loopback, int.Parse(portText));
    listener.Start();
    Console.WriteLine($"listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");

    while (true)
    {
        TcpClient client = await listener.AcceptTcpClientAsync();
        _ = Task.Run(() => Telnet.Serve(client, relay));
    }
}

Console.Error.WriteLine("usage: SELDevice --telnet PORT | --stdio");
return 2;

static void Write(Stream output, string text)
{
    lock (output)
    {
        output.Write(Encoding.ASCII.GetBytes(text));
        output.Flush();
    }
}

namespace SELDevice
{
    /// <summary>
    /// A device's ID, its passwords by access command, and its ports (null: blocked by NOCONN).
    /// </summary>
    internal sealed record Profile(string ID, Dictionary<string, string> Passwords, Dictionary<int, Profile?> Ports);

    /// <summary>
    /// One device's session: takes the characters received and writes its echo and replies.
    /// </summary>
    internal sealed class Device(Profile profile, Action<string> output, Action<string> log)
    {
        private static readonly Dictionary<string, string> s_levels = new()
        {
            ["ACC"] = "=>", ["BAC"] = "==>", ["PAC"] = "P=>", ["AAC"] = "A=>",
            ["OAC"] = "O=>", ["2AC"] = "=>>", ["CAL"] = "==>>"
        };

        private static readonly (int Number, DateTime Time, string Type, string Location, string Frequency)[] s_events =
        [
            (3, new DateTime(2026, 11, 2, 8, 15, 30, 125), "AG T", "12.34", "60.01"),
            (2, new DateTime(2026, 10, 28, 23, 59, 1, 7), "BC", "3.5", "59.98"),
            (1, new DateTime(2026, 9, 1, 0, 0, 0, 500), "TRIP", "$$$$$$", "60.00")
        ];

        private readonly StringBuilder m_line = new();
        private readonly StringBuilder m_pending = new();
        private string m_prompt = "=";
        private string? m_passwordCommand;
        private Device? m_remote;
        private int m_remotePort;

        private string Terminator => $"<END{m_remotePort}>";

        public void Receive(char c)
        {
            if (m_remote is not null)
            {
                ForwardTransparent(c);
                return;
            }

            if (c == '\n')
                return;

            if (c == '\r')
            {
                output("\r\n");
                string line = m_line.ToString();
                m_line.Clear();

                if (m_passwordCommand is not null)
                    EnterPassword(line);
                else
                    Execute(line.Trim().ToUpperInvariant());

                return;
            }

            // No echo while a password is typed.
            if (m_passwordCommand is null)
                output(c.ToString());

            m_line.Append(c);
        }

        private void Execute(string command)
        {
            string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            switch (words)
            {
                case []:
                    output(m_prompt);
                    break;
                case [string access] when s_levels.ContainsKey(access):
                    if (access != "ACC" && m_prompt == "=")
                    {
                        Respond("Invalid Access Level");
                    }
                    else
                    {
                        m_passwordCommand = access;
                        output("Password: ? ");
                    }
                    break;
                case ["QUIT"]:
                    m_prompt = "=";
                    output(m_prompt);
                    break;
                case ["ID"]:
                    Respond(Checksummed($"\"FID=SEL-STANDIN-{profile.ID}-R100\""), Checksummed($"\"DEVID={profile.ID}\""));
                    break;
                case ["HIS", "C"] when m_prompt != "=":
                    Respond([Checksummed("\"EVENT_NUM\",\"YEAR\",\"MONTH\",\"DAY\",\"HOUR\",\"MIN\",\"SEC\",\"MSEC\",\"EVENT\",\"LOCATION\",\"FREQ\""),
                        .. s_events.Select(e => Checksummed($"{e.Number},{e.Time.Year},{e.Time.Month},{e.Time.Day},{e.Time.Hour},{e.Time.Minute},{e.Time.Second},{e.Time.Millisecond},\"{e.Type}\",{e.Location},{e.Frequency}"))]);
                    break;
                case ["PORT", string portText] when m_prompt != "=" && int.TryParse(portText, out int port) && profile.Ports.TryGetValue(port, out Profile? remote):
                    if (remote is null)
                    {
                        Respond($"Unable to connect, Port {port} blocked by NOCONN bit.");
                        break;
                    }

                    m_remotePort = port;
                    m_remote = new Device(remote, output, log);
                    log($"{profile.ID}: port {port} open");
                    break;
                case ["HIS" or "PORT", ..] when m_prompt == "=":
                    Respond("Invalid Access Level");
                    break;
                case ["PORT", ..]:
                    Respond("Invalid Parameter");
                    break;
                default:
                    Respond("Invalid Command");
                    break;
            }
        }

        private void EnterPassword(string password)
        {
            string command = m_passwordCommand!;
            m_passwordCommand = null;

            if (profile.Passwords.GetValueOrDefault(command) != password)
            {
                Respond("Invalid Password");
                return;
            }

            m_prompt = s_levels[command];
            output(m_prompt);
        }

        private void ForwardTransparent(char c)
        {
            m_pending.Append(c);

            while (m_pending.Length > 0 && !Terminator.StartsWith(m_pending.ToString(), StringComparison.Ordinal))
            {
                m_remote!.Receive(m_pending[0]);
                m_pending.Remove(0, 1);
            }

            if (m_pending.ToString() != Terminator)
                return;

            m_pending.Clear();
            m_remote = null;
            log($"{profile.ID}: port {m_remotePort} closed");
            output($"\r\n{m_prompt}");
        }

        private void Respond(params string[] lines)
        {
            foreach (string line in lines)
                output($"{line}\r\n");

            output(m_prompt);
        }

        /// <summary>
        /// Appends the SEL CSV checksum: the sum of the line's characters and the comma before it, as four hex digits.
        /// </summary>
        private static string Checksummed(string line) =>
            $"{line},\"{(ushort)(line + ",").Sum(c => c):X4}\"";
    }

    /// <summary>
    /// A Hayes modem in front of the device: answers AT command lines with verbose result codes
    /// until a dial connects, then hands every character to the device.
    /// </summary>
    internal sealed class Modem(Device device, Action<string> output, string? busyNumber)
    {
        private readonly StringBuilder m_line = new();
        private bool m_connected;

        public void Receive(char c)
        {
            if (m_connected)
            {
                device.Receive(c);
                return;
            }

            if (c != '\r')
            {
                m_line.Append(c);
                return;
            }

            string command = m_line.ToString().Trim().ToUpperInvariant();
            m_line.Clear();

            if (!command.StartsWith("ATDT", StringComparison.Ordinal))
            {
                output(command.StartsWith("AT", StringComparison.Ordinal) ? "\r\nOK\r\n" : "\r\nERROR\r\n");
                return;
            }

            m_connected = command[4..] != busyNumber;
            output(m_connected ? "\r\nCONNECT 9600\r\n" : "\r\nBUSY\r\n");
        }
    }

    /// <summary>
    /// Telnet framing: offers echo and suppress-go-ahead, and strips the client's commands.
    /// </summary>
    internal static class Telnet
    {
        private const byte IAC = 255, WILL = 251, DO = 253, SB = 250, SE = 240;

        public static void Serve(TcpClient client, Profile profile)
        {
            using TcpClient _ = client;
            NetworkStream stream = client.GetStream();
            Device device = new(profile, text => Send(stream, Encoding.ASCII.GetBytes(text)), Console.WriteLine);
            byte[] buffer = new byte[1024];
            int state = 0, count;

            Send(stream, [IAC, WILL, 1, IAC, WILL, 3]);

            try
            {
                while ((count = stream.Read(buffer)) > 0)
                {
                    foreach (byte b in buffer.AsSpan(0, count))
                    {
                        // 0: data; IAC: a command byte follows; WILL..DONT: an option byte follows; SB: inside subnegotiation.
                        state = (state, b) switch
                        {
                            (0, IAC) => IAC,
                            (0, _) => Data(device, b),
                            (IAC, IAC) => Data(device, b),
                            (IAC, >= WILL) => b,
                            (IAC, SB) => SB,
                            (SB, SE) => 0,
                            (SB, _) => SB,
                            _ => 0
                        };
                    }
                }
            }
            catch (IOException)
            {
            }
        }

        private static int Data(Device device, byte b)
        {
            device.Receive((char)b);
            return 0;
        }

        private static void Send(NetworkStream stream, byte[] bytes)
        {
            lock (stream)
                stream.Write(bytes);
        }
    }
}
