using System.Collections.Concurrent;
using System.Diagnostics;

namespace Gemstone.SELProtocol.Tests;

/// <summary>
/// The stand-in SEL device, started as its own process serving telnet on 127.0.0.1.
/// </summary>
public sealed class SELDeviceProcess : IDisposable
{
    private readonly Process m_process;
    private readonly BlockingCollection<string> m_log = [];

    public SELDeviceProcess()
    {
        m_process = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "SELDevice.dll"), "--telnet", "0"])
        {
            RedirectStandardOutput = true
        })!;

        string address = m_process.StandardOutput.ReadLine()!.Split(' ')[^1];
        Port = int.Parse(address.Split(':')[1]);

        Task.Run(() =>
        {
            while (m_process.StandardOutput.ReadLine() is { } line)
                m_log.Add(line);
        });
    }

    public int Port { get; }

    /// <summary>
    /// Gives the next line the device logged, or null when none comes within five seconds.
    /// </summary>
    public string? NextLogLine() =>
        m_log.TryTake(out string? line, TimeSpan.FromSeconds(5)) ? line : null;

    public void Dispose()
    {
        m_process.Kill();
        m_process.Dispose();
    }
}
