// Stand-in for the maker's data library (Gemstone.Data), which no registry serves: only the members
// that the parts call, over a plain ADO.NET provider loaded by name.

using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Text.RegularExpressions;
using Gemstone.StringExtensions;

namespace Gemstone.Data;

/// <summary>
/// Kinds of database an <see cref="AdoDataConnection"/> can be open on.
/// </summary>
public enum DatabaseType
{
    /// <summary>Microsoft SQL Server.</summary>
    SQLServer,
    /// <summary>SQLite.</summary>
    SQLite,
    /// <summary>Any other provider.</summary>
    Other
}

/// <summary>
/// An open ADO.NET connection created from a connection string and a provider string of the form
/// <c>AssemblyName=…; ConnectionType=…</c>.
/// </summary>
public class AdoDataConnection : IDisposable
{
    private static readonly Regex s_parameterToken = new(@"\{(\d+)\}", RegexOptions.Compiled);

    /// <summary>
    /// Loads the provider's assembly by name, creates its connection type and opens it.
    /// </summary>
    public AdoDataConnection(string connectionString, string dataProviderString)
    {
        Dictionary<string, string> settings = dataProviderString.ParseKeyValuePairs();
        Assembly assembly = Assembly.Load(new AssemblyName(settings["AssemblyName"]));
        Type connectionType = assembly.GetType(settings["ConnectionType"], true)!;

        Connection = (DbConnection)Activator.CreateInstance(connectionType)!;
        Connection.ConnectionString = connectionString;
        Connection.Open();

        DatabaseType = connectionType.Name switch
        {
            "SqlConnection" => DatabaseType.SQLServer,
            "SqliteConnection" or "SQLiteConnection" => DatabaseType.SQLite,
            _ => DatabaseType.Other
        };
    }

    /// <summary>
    /// Gets the open connection.
    /// </summary>
    private DbConnection Connection { get; }

    /// <summary>
    /// Gets the kind of database, from the connection's type.
    /// </summary>
    public DatabaseType DatabaseType { get; }

    /// <summary>
    /// Runs the query and gives its first value as <typeparamref name="T"/>; no value gives the default.
    /// </summary>
    public T ExecuteScalar<T>(string sqlFormat, params object?[] parameters)
    {
        using DbCommand command = CreateCommand(sqlFormat, parameters);
        return ConvertField<T>(command.ExecuteScalar());
    }

    /// <summary>
    /// Runs the statement and gives the number of rows it touched.
    /// </summary>
    public int ExecuteNonQuery(string sqlFormat, params object?[] parameters)
    {
        using DbCommand command = CreateCommand(sqlFormat, parameters);
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Makes a command where each <c>{n}</c> of <paramref name="sqlFormat"/> is a parameter holding <c>parameters[n]</c>.
    /// </summary>
    internal DbCommand CreateCommand(string sqlFormat, object?[] parameters)
    {
        DbCommand command = Connection.CreateCommand();

        command.CommandText = s_parameterToken.Replace(sqlFormat, match => $"@p{match.Groups[1].Value}");

        for (int i = 0; i < parameters.Length; i++)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = $"@p{i}";
            parameter.Value = ToDatabaseValue(parameters[i]);
            command.Parameters.Add(parameter);
        }

        return command;
    }

    /// <summary>
    /// SQLite keeps GUIDs as text, as the configuration schema declares them.
    /// </summary>
    private object ToDatabaseValue(object? value) => value switch
    {
        null => DBNull.Value,
        Guid guid when DatabaseType == DatabaseType.SQLite => guid.ToString(),
        _ => value
    };

    /// <summary>
    /// Converts a database value to <typeparamref name="T"/>, through the underlying type of a nullable one.
    /// </summary>
    internal static T ConvertField<T>(object? value) => (T)ConvertField(value, typeof(T))!;

    internal static object? ConvertField(object? value, Type type)
    {
        if (value is null or DBNull)
            return type.IsValueType && Nullable.GetUnderlyingType(type) is null ? Activator.CreateInstance(type) : null;

        Type target = Nullable.GetUnderlyingType(type) ?? type;

        if (target.IsInstanceOfType(value))
            return value;

        if (target == typeof(Guid))
            return value is byte[] bytes ? new Guid(bytes) : Guid.Parse(value.ToString()!);

        return Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Closes the connection.
    /// </summary>
    public void Dispose()
    {
        Connection.Dispose();
        GC.SuppressFinalize(this);
    }
}
