using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Gemstone.Tests;

/// <summary>
/// Runs a stand-in device program (on its standard input and output) behind real local peers:
/// Debian's sshd and socat.
/// </summary>
public abstract class LocalPeer : IDisposable
{
    protected LocalPeer(string device)
    {
        // World-readable, so the SSH user can run the device from here too.
        Device = device;
        Directory = Path.Combine(Path.GetTempPath(), $"{device.ToLowerInvariant()}-{Guid.NewGuid():N}");
        System.IO.Directory.CreateDirectory(Directory);

        foreach (string file in System.IO.Directory.GetFiles(AppContext.BaseDirectory, $"{device}.*").Concat(System.IO.Directory.GetFiles(AppContext.BaseDirectory, "Gemstone.*.dll")))
            File.Copy(file, Path.Combine(Directory, Path.GetFileName(file)));
    }

    protected string Device { get; }

    protected string Directory { get; }

    protected Process? Peer { get; set; }

    /// <summary>
    /// The stand-in device's command line with the given options.
    /// </summary>
    protected string DeviceCommand(string options) =>
        $"{Environment.ProcessPath ?? "dotnet"} {Path.Combine(Directory, $"{Device}.dll")} --stdio {options}".TrimEnd();

    protected static void Run(string fileName, params string[] arguments)
    {
        using Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { RedirectStandardError = true })!;
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();

        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{fileName} failed: {error}");
    }

    protected static void WaitFor(Func<bool> ready, string what)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();

        while (!ready())
        {
            if (stopwatch.Elapsed > TimeSpan.FromSeconds(10))
                throw new TimeoutException($"{what} did not start");

            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        Peer?.Kill(true);
        Peer?.WaitForExit();
        Peer?.Dispose();
        System.IO.Directory.Delete(Directory, true);
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// An sshd on a free port of 127.0.0.1 with its own config and host key, letting a dedicated local
/// user in by password, whose forced command is the stand-in SEL device on its standard input and output.
/// </summary>
public sealed class SshPeer : LocalPeer
{
    public const string UserName = "seldevice";
    public const string Password = "Relay-Test-7";

    public SshPeer() : base("SELDevice")
    {
        using (TcpListener listener = new(IPAddress.Loopback, 0))
        {
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        try
        {
            Run("id", UserName);
        }
        catch (InvalidOperationException)
        {
            Run("useradd", "--no-create-home", "--shell", "/bin/sh", UserName);
        }

        Run("sh", "-c", $"echo '{UserName}:{Password}' | chpasswd");
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", Path.Combine(Directory, "host_key"));
        System.IO.Directory.CreateDirectory("/run/sshd");

        string config = Path.Combine(Directory, "sshd_config");

        File.WriteAllLines(config,
        [
            $"Port {Port}",
            "ListenAddress 127.0.0.1",
            $"HostKey {Path.Combine(Directory, "host_key")}",
            $"PidFile {Path.Combine(Directory, "sshd.pid")}",
            "UsePAM no",
            "PasswordAuthentication yes",
            "KbdInteractiveAuthentication no",
            "PubkeyAuthentication no",
            "PermitRootLogin no",
            $"AllowUsers {UserName}",
            "PrintMotd no",
            $"ForceCommand {DeviceCommand("")}"
        ]);

        Peer = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", ["-D", "-e", "-f", config]) { RedirectStandardError = true });
        Peer!.ErrorDataReceived += (_, _) => { };
        Peer.BeginErrorReadLine();

        WaitFor(() =>
        {
            using TcpClient client = new();

            try
            {
                client.Connect(IPAddress.Loopback, Port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }, "sshd");
    }

    public int Port { get; }
}

/// <summary>
/// A socat pty pair (raw, no echo) with a stand-in device, with the given options (the SEL device's
/// modem front end), on one end; <see cref="PortName"/> is the other.
/// </summary>
public sealed class SerialPeer : LocalPeer
{
    public SerialPeer(string deviceOptions = "", string device = "SELDevice") : base(device)
    {
        PortName = Path.Combine(Directory, "tty");
        Peer = Process.Start(new ProcessStartInfo("socat", [$"pty,raw,echo=0,link={PortName}", $"EXEC:{DeviceCommand(deviceOptions)}"]));
        WaitFor(() => File.Exists(PortName), "socat");
    }

    public string PortName { get; }
}
