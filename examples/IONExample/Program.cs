using Gemstone.IONProtocol;
using Gemstone.IONProtocol.IONStructureTypes;

// Connects to the ION device named by the connection string given on the command line, reads a
// numeric register, its name and label, writes the label and reads it back, then reads the event
// log's records and prints them.
if (args is not [string connectionString])
{
    Console.Error.WriteLine("usage: IONExample \"server=HOST:PORT[; password=…; user=USER##]\"");
    return 2;
}

const ushort Register = 0x4000;
const ushort EventLog = (ushort)IONUserGroups.SafeFirst;

using IONMasterStation station = new() { ConnectionString = connectionString };
TaskCompletionSource connected = new(TaskCreationOptions.RunContinuationsAsynchronously);

station.ConnectionEstablished += (_, _) => connected.TrySetResult();
station.ProcessException += (_, e) => connected.TrySetException(e.Argument);
station.Connect();

await connected.Task.WaitAsync(TimeSpan.FromSeconds(15));

Console.WriteLine($"Register 0x{Register:X4}: {await station.ReadNumericRegisterAsync(Register)}");
Console.WriteLine($"  name:  {await station.ReadNameAsync(Register)}");
Console.WriteLine($"  label: {await station.ReadLabelAsync(Register)}");

await station.WriteLabelAsync(Register, new IONString("Phase A volts"));
Console.WriteLine($"  label written, read back: {await station.ReadLabelAsync(Register)}");

IONUInt position = (await station.ReadLogPositionAsync(EventLog))!.Value;
Console.WriteLine($"Event log 0x{EventLog:X4}, next position {position}:");

foreach (IONLogRecord record in (await station.ReadLogRecordsAsync(EventLog, new IONRange(1, position - 1)))!)
{
    IONEvent? logEvent = record.LogValue as IONEvent;
    Console.WriteLine($"  #{record.LogPosition} {record.Timestamp} priority {logEvent?.Priority} {logEvent?.EventState} cause 0x{(uint)(logEvent?.CauseHandle ?? 0):X4} = {logEvent?.CauseValue?.Value}");
}

station.Disconnect();
return 0;
