using Gemstone.Diagnostics;
using Gemstone.Security.AccessControl;
using Gemstone.Timeseries.Model;

// Builds a UI log message and an access level, the one type of each model library, and prints them.
UILogMessage message = new()
{
    Source = "ModelExample",
    Message = "Configuration loaded",
    TimeStamp = DateTime.UtcNow,
    Level = MessageLevel.Info
};

ResourceAccessLevel accessLevel = ResourceAccessLevel.Edit;

Console.WriteLine($"[{message.TimeStamp:u}] {message.Level} {message.Source}: {message.Message}");
Console.WriteLine($"Access level: {accessLevel} ({(int)accessLevel})");
