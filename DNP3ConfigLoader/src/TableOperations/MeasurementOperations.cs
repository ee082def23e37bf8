/*
 * Keeps the Measurement table in step with a device's configured points. GetMeasurementRecord
 * finds a row by signal reference and returns it untouched when every configured field already
 * matches; otherwise it creates or updates the row. RemoveUnreferencedMeasurements deletes the
 * device's rows of one signal type whose reference index, read by ParseSignalReferenceIndex, is
 * above the highest configured index.
 */
using Gemstone.Data;
using Gemstone.Data.Model;

namespace DNP3ConfigLoader.TableOperations;

public static class MeasurementOperations
{
    public static Measurement? GetMeasurementRecord(AdoDataConnection connection, int deviceID, int? historianID, int signalTypeID, string pointTag, string alternateTag, string signalReference, double scale, string description)
    {
        try
        {
            TableOperations<Measurement> measurementTable = new TableOperations<Measurement>(connection);

            Measurement? measurement = measurementTable.QueryRecordWhere("SignalReference = {0}", signalReference);

            if (measurement is not null)
            {
                // A full match returns the row with no write; the multiplier is compared within
                // 0.0001 rather than exactly.
                if (measurement.DeviceID == deviceID && measurement.HistorianID == historianID && measurement.SignalTypeID == signalTypeID && measurement.PointTag == pointTag && measurement.AlternateTag == alternateTag && Math.Abs(measurement.Multiplier - scale) < 0.0001 && measurement.Description == description)
                    return measurement;
            }
            else
            {
                // A fresh row gets its own signal ID here, and the shared assignments below fill
                // in the rest.
                measurement = new Measurement { SignalID = Guid.NewGuid() };
            }

            measurement.HistorianID = historianID;
            measurement.DeviceID = deviceID;
            measurement.PointTag = pointTag;
            measurement.AlternateTag = alternateTag;
            measurement.SignalReference = signalReference;
            measurement.SignalTypeID = signalTypeID;
            measurement.Multiplier = scale;
            measurement.Adder = 0.0D;
            measurement.Description = description;
            measurement.Internal = true;
            measurement.Subscribed = false;
            measurement.Enabled = true;
            measurement.UpdatedOn = DateTime.UtcNow;
            measurement.UpdatedBy = Environment.UserName;

            // A PointID of zero is taken as a row not yet stored, so it is inserted rather than
            // updated.
            if (measurement.PointID == 0)
            {
                measurement.CreatedOn = DateTime.UtcNow;
                measurement.CreatedBy = Environment.UserName;

                measurementTable.AddNewRecord(measurement);

                // Re-query record to get new point ID
                measurement = measurementTable.QueryRecordWhere("SignalReference = {0}", signalReference);
            }
            else
            {
                measurementTable.UpdateRecord(measurement);
            }

            return measurement;
        }
        catch (Exception ex)
        {
            // Any failure is logged and yields null, so callers must handle a null result.
            Console.WriteLine($"Error occurred while reading or creating Measurement record for \"{pointTag}: {description}\": {ex.Message}");
            return null;
        }
    }

    public static void RemoveUnreferencedMeasurements(AdoDataConnection connection, int lastIndex, int deviceID, int signalTypeID, string signalType)
    {
        // A zero or negative last index skips cleanup, so nothing is deleted.
        if (lastIndex <= 0)
            return;

        TableOperations<Measurement> measurementTable = new TableOperations<Measurement>(connection);
        IEnumerable<Measurement> measurements = measurementTable.QueryRecordsWhere("DeviceID = {0} AND SignalTypeID = {1}", deviceID, signalTypeID)
            .Where(m => m is not null);

        int count = 0;
        int removed = 0;
        DateTime lastMessage = DateTime.Now;

        foreach (Measurement measurement in measurements)
        {
            // Unparseable references give -1, which never exceeds a positive lastIndex, so those
            // rows are kept.
            if (ParseSignalReferenceIndex(measurement.SignalReference) > lastIndex)
            {
                measurementTable.DeleteRecord(measurement);
                removed++;
            }

            count++;

            // Progress is printed at most once every two seconds.
            if ((DateTime.Now - lastMessage).TotalSeconds < 2.0D)
                continue;

            Console.WriteLine($"        >> Checked {count:N0} {signalType} measurements so far...");
            lastMessage = DateTime.Now;
        }

        Console.WriteLine($"        Done! Checked {count:N0} {signalType} measurements, {removed:N0} removed");
    }

    /// <summary>
    /// Returns -1 for any reference it cannot read. For example, "AB-XY7" splits to "XY7", drops
    /// two characters and gives 7.
    /// </summary>
    public static int ParseSignalReferenceIndex(string? signalReference)
    {
        if (string.IsNullOrEmpty(signalReference))
            return -1;

        string[] parts = signalReference.Split('-');

        if (parts.Length < 2)
            return -1;

        string lastPart = parts[^1];

        // At least three characters are required: two skipped characters plus one digit.
        if (lastPart.Length < 3)
            return -1;

        return !int.TryParse(lastPart[2..], out int index) ? -1 : index;
    }
}
