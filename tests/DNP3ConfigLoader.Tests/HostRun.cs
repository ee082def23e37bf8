using System.Diagnostics;
using System.Reflection;
using Microsoft.Data.Sqlite;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DNP3ConfigLoader.Tests;

/// <summary>
/// A working directory laid out by the stand-in host's layout script, in which the loader's
/// <c>Main</c> runs as the program itself does.
/// </summary>
public sealed class HostRun : IDisposable
{
    public HostRun()
    {
        Directory = System.IO.Directory.CreateTempSubdirectory("dnp3loader-").FullName;
        string script = Path.Combine(RepositoryRoot, "stubs", "host", "layout.sh");
        using Process layout = Process.Start("bash", [script, Directory])!;
        layout.WaitForExit();
        Assert.Equal(0, layout.ExitCode);
    }

    public string Directory { get; }

    public static string RepositoryRoot { get; } = FindRepositoryRoot();

    /// <summary>
    /// Runs the program in the working directory and gives what it printed.
    /// </summary>
    public string Run()
    {
        string previousDirectory = Environment.CurrentDirectory;
        TextWriter previousOut = Console.Out;
        StringWriter output = new();

        try
        {
            Environment.CurrentDirectory = Directory;
            Console.SetOut(output);
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            throw ex.InnerException;
        }
        finally
        {
            // The provider pools by connection string, and the host's "Data Source=host.db" is
            // relative to each run's directory.
            SqliteConnection.ClearAllPools();
            Console.SetOut(previousOut);
            Environment.CurrentDirectory = previousDirectory;
        }

        return output.ToString();
    }

    public string ReadFile(string path) => File.ReadAllText(Path.Combine(Directory, path));

    public long Count(string sql) => Query(sql, reader => reader.GetInt64(0)).Single();

    public List<T> Query<T>(string sql, Func<SqliteDataReader, T> read)
    {
        using SqliteConnection connection = new($"Data Source={Path.Combine(Directory, "host.db")}; Pooling=false");
        connection.Open();
        using SqliteCommand command = new(sql, connection);
        using SqliteDataReader reader = command.ExecuteReader();
        List<T> rows = [];

        while (reader.Read())
            rows.Add(read(reader));

        return rows;
    }

    public void Dispose() => System.IO.Directory.Delete(Directory, true);

    private static string FindRepositoryRoot()
    {
        DirectoryInfo? directory = new(AppContext.BaseDirectory);

        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "Gemstone.slnx")))
            directory = directory.Parent;

        return directory?.FullName ?? throw new DirectoryNotFoundException("Repository root not found");
    }
}
