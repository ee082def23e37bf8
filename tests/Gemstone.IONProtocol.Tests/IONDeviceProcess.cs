using System.Diagnostics;

namespace Gemstone.IONProtocol.Tests;

/// <summary>
/// The stand-in ION device, started as its own process serving TCP on 127.0.0.1.
/// </summary>
public sealed class IONDeviceProcess : IDisposable
{
    private readonly Process m_process;

    public IONDeviceProcess()
    {
        m_process = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "IONDevice.dll"), "--tcp", "0"])
        {
            RedirectStandardOutput = true
        })!;

        Port = int.Parse(m_process.StandardOutput.ReadLine()!.Split(':')[^1]);
        // The device's log is drained so it never blocks on a full pipe.
        Task.Run(() => m_process.StandardOutput.ReadToEnd());
    }

    public int Port { get; }

    /// <summary>
    /// Connects a master station with the given credentials and waits until its feature manager is read.
    /// </summary>
    public Task<IONMasterStation> ConnectAsync(string credentials = "password=1234") =>
        ConnectAsync(new IONMasterStation { ConnectionString = $"server=127.0.0.1:{Port}; {credentials}", ResponseFrameTimeout = 5000 });

    /// <summary>
    /// Connects the master station and waits until its feature manager is read.
    /// </summary>
    public static async Task<IONMasterStation> ConnectAsync(IONMasterStation station)
    {
        TaskCompletionSource connected = new(TaskCreationOptions.RunContinuationsAsynchronously);

        station.ConnectionEstablished += (_, _) => connected.TrySetResult();
        station.ProcessException += (_, e) => connected.TrySetException(e.Argument);
        station.Connect();

        await connected.Task.WaitAsync(TimeSpan.FromSeconds(15));
        return station;
    }

    public void Dispose()
    {
        m_process.Kill();
        m_process.Dispose();
    }
}
