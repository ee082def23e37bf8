// Stand-in for the maker's data library (Gemstone.Data.Model), which no registry serves: the record
// operations the parts call, on the table named for the model, with the model's public read/write
// properties as its columns.

using System.Data.Common;
using System.Reflection;

namespace Gemstone.Data.Model;

/// <summary>
/// Queries, adds, updates and deletes records of the table named for <typeparamref name="T"/>.
/// </summary>
public class TableOperations<T>(AdoDataConnection connection) where T : class, new()
{
    private static readonly PropertyInfo[] s_columns = typeof(T)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(property => property.CanRead && property.CanWrite)
        .ToArray();

    private static readonly PropertyInfo[] s_keys = s_columns
        .Where(property => property.GetCustomAttribute<PrimaryKeyAttribute>() is not null)
        .ToArray();

    private static readonly string s_selectSql = $"SELECT {string.Join(", ", s_columns.Select(property => property.Name))} FROM {typeof(T).Name}";

    /// <summary>
    /// Gives the first record that matches the filter, or null.
    /// </summary>
    public T? QueryRecordWhere(string filterExpression, params object?[] parameters) =>
        QueryRecordsWhere(filterExpression, parameters).FirstOrDefault();

    /// <summary>
    /// Gives every record that matches the filter, read into a list.
    /// </summary>
    public IEnumerable<T?> QueryRecordsWhere(string filterExpression, params object?[] parameters)
    {
        using DbCommand command = connection.CreateCommand($"{s_selectSql} WHERE {filterExpression}", parameters);
        using DbDataReader reader = command.ExecuteReader();
        List<T?> records = [];

        while (reader.Read())
        {
            T record = new();

            for (int i = 0; i < s_columns.Length; i++)
                s_columns[i].SetValue(record, AdoDataConnection.ConvertField(reader.GetValue(i), s_columns[i].PropertyType));

            records.Add(record);
        }

        return records;
    }

    /// <summary>
    /// Inserts the record, leaving identity keys to the database.
    /// </summary>
    public int AddNewRecord(T record)
    {
        PropertyInfo[] columns = s_columns.Where(property => property.GetCustomAttribute<PrimaryKeyAttribute>() is not { IsIdentity: true }).ToArray();
        string names = string.Join(", ", columns.Select(property => property.Name));
        string values = string.Join(", ", columns.Select((_, index) => $"{{{index}}}"));

        return connection.ExecuteNonQuery($"INSERT INTO {typeof(T).Name} ({names}) VALUES ({values})", columns.Select(property => property.GetValue(record)).ToArray());
    }

    /// <summary>
    /// Updates the record's columns by its primary key.
    /// </summary>
    public int UpdateRecord(T record)
    {
        PropertyInfo[] columns = s_columns.Except(s_keys).ToArray();
        string assignments = string.Join(", ", columns.Select((property, index) => $"{property.Name} = {{{index}}}"));

        return connection.ExecuteNonQuery($"UPDATE {typeof(T).Name} SET {assignments} WHERE {KeyFilter(columns.Length)}", columns.Concat(s_keys).Select(property => property.GetValue(record)).ToArray());
    }

    /// <summary>
    /// Deletes the record by its primary key.
    /// </summary>
    public int DeleteRecord(T record) =>
        connection.ExecuteNonQuery($"DELETE FROM {typeof(T).Name} WHERE {KeyFilter(0)}", s_keys.Select(property => property.GetValue(record)).ToArray());

    private static string KeyFilter(int firstIndex) =>
        string.Join(" AND ", s_keys.Select((property, index) => $"{property.Name} = {{{firstIndex + index}}}"));
}
