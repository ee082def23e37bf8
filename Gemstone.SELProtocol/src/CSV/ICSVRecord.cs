/*
 * Read-only access to one CSV record's values, by position or header label.
 */
namespace Gemstone.SELProtocol.CSV;

public interface ICSVRecord
{
    string this[int index] { get; }
    /// <summary>
    /// Resolves the label to a position; unknown labels give null in CSVDocument.
    /// </summary>
    string this[string name] { get; }
}
