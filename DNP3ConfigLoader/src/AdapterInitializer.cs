using System.Diagnostics;

namespace DNP3ConfigLoader;

/// <summary>
/// Drives openPDCConsole.exe through its redirected standard input, sending one "init" command per
/// processed acronym, then kills the console.
/// </summary>
public static class AdapterInitializer
{
    /// <summary>
    /// Initializes adapters in openPDC for each device defined in the processed acronyms list.
    /// </summary>
    /// <param name="processParams"> The current process parameters. </param>
    public static void InitializeAdapters(ProcessParameters processParams)
    {
        // Check if openPDCConsole.exe is configured
        if (string.IsNullOrWhiteSpace(processParams.Settings.OpenPDCConsolePath) ||
            !File.Exists(processParams.Settings.OpenPDCConsolePath))
        {
            Console.WriteLine("     WARNING: openPDCConsole.exe not found. Skipping adapter initialization.");
            return;
        }

        const int flushInterval = 20;
        const int sleepTimeBetweenFlushesMilliseconds = 1000;
        const int initialConnectionDelayMilliseconds = 100;
        // Waiting polls every 100 ms for up to 50 attempts, so at most about 5 seconds pass before
        // giving up on the connection message.
        const int maxConnectionAttempts = 50;

        Console.WriteLine();
        Console.WriteLine("Initializing adapters...");

        ProcessStartInfo processStartInfo = new ProcessStartInfo
        {
            FileName = processParams.Settings.OpenPDCConsolePath,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(processParams.Settings.OpenPDCConsolePath) 
                               ?? Environment.CurrentDirectory
        };

        // Any failure to start, write to or stop the console is reported here and does not
        // propagate to the caller.
        try
        {
            using Process? process = Process.Start(processStartInfo);

            if (process is null)
            {
                Console.WriteLine("       ERROR: Failed to start openPDCConsole.exe, check the path and permissions.");
                return;
            }

            bool connected = false;
            // Guards stdin writes, stdin flushes and echoed console output, so a command write
            // never interleaves with a flush or a close from another path.
            object ioLock = new();

            // Start background threads for stdout and stderr... 
            Thread stdoutThread = new(() => ReadOutput(process.StandardOutput, Console.Out, ref connected, ioLock))
            {
                IsBackground = true
            };

            // Stderr is drained on its own thread as well; an unread redirected pipe can fill and
            // stall the child process.
            Thread stderrThread = new(() => ReadOutput(process.StandardError, Console.Error, ref connected, ioLock))
            {
                IsBackground = true
            };

            stdoutThread.Start();
            stderrThread.Start();

            Console.WriteLine("Waiting for connection to openPDC...");

            // Wait for connection message before proceeding
            for (int i = 0; i < maxConnectionAttempts && !connected; i++)
            {
                Thread.Sleep(initialConnectionDelayMilliseconds);
            }

            // Commands are only sent once some output line told of the connection; otherwise none
            // are sent and only a warning is printed.
            if (connected)
            {
                int commandCount = 0;

                foreach (string acronym in processParams.ProcessedAcronyms)
                {
                    Console.WriteLine();
                    Console.WriteLine($"    Initializing adapter for device: {acronym}...");
                    Console.WriteLine();

                    try
                    {
                        lock (ioLock)
                        {
                            process.StandardInput.WriteLine($"init {acronym}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"    WARNING: Failed to send command: {ex.Message}");
                        // A failed write means stdin is unusable, so the remaining acronyms are
                        // skipped instead of failing one by one.
                        break;
                    }

                    commandCount++;

                    // Every 20 commands, flush and wait to ensure we don't overwhelm openPDC
                    if (commandCount % flushInterval == 0)
                    {
                        FlushCommands(process, ioLock);
                        Thread.Sleep(sleepTimeBetweenFlushesMilliseconds);
                    }
                }

                // Final flush for any remaining commands
                if (commandCount % flushInterval != 0)
                {
                    FlushCommands(process, ioLock);
                    Thread.Sleep(sleepTimeBetweenFlushesMilliseconds);
                }
                
                Console.WriteLine();
                // Reports the number of commands sent, fewer than the acronyms when the loop stopped
                // early after a failed write.
                Console.WriteLine($"Initialized {commandCount:N0} adapters.");
            }
            else
            {
                Console.WriteLine("WARNING: Never detected connection to openPDC, adapter initializations may not have succeeded.");
            }

            // Close stdin and kill the process
            try
            {
                // Closing stdin under the lock keeps it from racing a flush or write still holding
                // the writer.
                lock (ioLock)
                {
                    process.StandardInput.Close();
                }
            }
            catch
            {
                // Ignore errors during cleanup
            }

            // The console is killed after the last pause rather than waiting for it to exit by
            // itself.
            process.Kill();
            process.WaitForExit(processParams.Settings.ProcessTimeoutMilliseconds);

            // Wait for reader threads to finish reading remaining output
            stdoutThread.Join(1000);
            stderrThread.Join(1000);

            process.StandardOutput.Close();
            process.StandardError.Close();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"       ERROR: Failed to initialize adapters: {ex.Message}");
        }

        Console.WriteLine();
    }
    
    /// <summary>
    /// Reads output from the specified stream and monitors for connection messages.
    /// </summary>
    /// <param name="pipe"> The stream to read from. </param>
    /// <param name="output"> The output TextWriter to write lines to. </param>
    /// <param name="connected"> Reference to connection state flag. </param>
    /// <param name="ioLock"> Lock object for thread-safe output writing. </param>
    private static void ReadOutput(StreamReader pipe, TextWriter output, ref bool connected, object ioLock)
    {
        try
        {
            string? line;

            // ReadLine returns null only when the pipe closes, which ends the thread once the
            // console exits or is killed.
            while ((line = pipe.ReadLine()) is not null)
            {
                // Echo output with filtering
                if (!connected)
                {
                    string trimmed = line.Trim().ToLowerInvariant();

                    // Only lines that mention DNP3 or a connection are echoed before the
                    // connection is detected; the rest are dropped.
                    if (trimmed.Contains("dnp3") ||
                        trimmed.Contains("connect"))
                    {
                        lock (ioLock)
                        {
                            output.WriteLine($"        {line}");
                            output.Flush();
                        }
                    }

                    // Look for connection confirmation, which a disconnected or not connected
                    // notice isn't
                    if (trimmed.Contains("connected") && !trimmed.Contains("disconnected") && !trimmed.Contains("not connected"))
                    {
                        connected = true;
                    }
                }
            }
        }
        catch
        {
            // Stream closed or process terminated, thread will exit
        }
    }
    
    /// <summary>
    /// Flushes the stdin buffer to ensure commands are sent.
    /// </summary>
    /// <param name="process"> The openPDCConsole process. </param>
    /// <param name="ioLock"> Lock object for thread-safe flushing. </param>
    private static void FlushCommands(Process process, object ioLock)
    {
        try
        {
            lock (ioLock)
            { 
                process.StandardInput.Flush();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"    WARNING: Failed to flush stdin: {ex.Message}");
        }
    }
}
