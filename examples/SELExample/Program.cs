using Gemstone.SELProtocol;
using Gemstone.SELProtocol.CSV;
using Gemstone.SELProtocol.Events;

// Connects to the SEL device named by the connection string given on the command line, logs in,
// sends a command and prints its response, then reads the event history and prints its records.
if (args is not [string connectionString, ..])
{
    Console.Error.WriteLine("usage: SELExample \"CONNECTION STRING\" [COMMAND]");
    return 2;
}

string command = args.Length > 1 ? args[1] : "ID";

using SELConnection connection = new SELConnectionBuilder()
    .UseConnectionString(connectionString)
    .Build();

Console.WriteLine($"Logged in at {connection.AccessLevel}");
Console.WriteLine($"{command}:");
Console.WriteLine(connection.SendCommand(command));

Console.WriteLine("Event history:");

foreach (SELEventHistoryRecord record in SELEventHistoryRecord.ReadHistoryRecords(new CSVDocument(connection.SendCommand("HIS C"))))
    Console.WriteLine($"  #{record.EventNumber} {record.Timestamp:yyyy-MM-dd HH:mm:ss.fff} {record.EventType,-6} location {record.Location} frequency {record.Frequency}");

return 0;
