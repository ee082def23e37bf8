namespace Gemstone.IONProtocol;

/// <summary>
/// Identifies the type of an <see cref="IIONValue"/>.
/// </summary>
public enum IONType
{
    /// <summary>Boolean.</summary>
    Bool,
    /// <summary>Character.</summary>
    Char,
    /// <summary>Floating point.</summary>
    Float,
    /// <summary>Signed integer.</summary>
    Int,
    /// <summary>Time.</summary>
    Time,
    /// <summary>Unsigned integer.</summary>
    UInt,
    /// <summary>ASCII string.</summary>
    String,
    /// <summary>Program of statements.</summary>
    Program,
    /// <summary>Any of the numeric base types.</summary>
    Numeric,
    /// <summary>Array of booleans.</summary>
    BoolArray,
    /// <summary>Array of floats.</summary>
    FloatArray,
    /// <summary>Array of signed integers.</summary>
    IntArray,
    /// <summary>Array of unsigned integers.</summary>
    UIntArray,
    /// <summary>Array of any of the numeric base types.</summary>
    NumericArray,
    /// <summary>Structure.</summary>
    Structure,
    /// <summary>Array of structures.</summary>
    StructureArray
}

/// <summary>
/// Identifies an ION structure type.
/// </summary>
public enum IONStructureType
{
    LogRecord,
    Alarm,
    Event,
    Range,
    List,
    Exception,
    Waveform,
    Date,
    Calendar,
    Profile,
    StringArray,
    LogArray,
    AlarmArray,
    MultiArray
}

/// <summary>
/// Identifies the class of an <see cref="IONDataStream"/>: the high nibble of its key flags byte.
/// </summary>
/// <remarks>
/// The values are chosen here; none has the high nibble 0xF, so no key byte equals the 0xF3 and
/// 0xF9 terminators.
/// </remarks>
public enum IONDataStreamClass : byte
{
    /// <summary>Signed integer.</summary>
    Int = 0x10,
    /// <summary>Unsigned integer.</summary>
    UInt = 0x20,
    /// <summary>Floating point.</summary>
    Float = 0x30,
    /// <summary>Character.</summary>
    Char = 0x40,
    /// <summary>Time.</summary>
    Time = 0x50,
    /// <summary>Variable-sized values: booleans, arrays, strings and programs.</summary>
    VariableSize = 0x60,
    /// <summary>Structure, closed by 0xF3.</summary>
    Structure = 0x70,
    /// <summary>Array of structures, closed by 0xF9.</summary>
    StructureArray = 0x80
}

/// <summary>
/// Qualifies the class of an <see cref="IONDataStream"/>: the low nibble of its key flags byte.
/// </summary>
/// <remarks>
/// For fixed-size classes the nibble is the length itself up to <see cref="DirectLengthMaxValue"/>,
/// then a 1-byte (<see cref="ByteLengthValue"/>) or 4-byte (<see cref="UIntLengthValue"/>) length
/// follows. The other values are chosen here and distinct.
/// </remarks>
public enum IONDataStreamClassDescriptor : byte
{
    LogRecord = 0x0,
    Alarm = 0x1,
    Event = 0x2,
    Range = 0x3,
    List = 0x4,
    Exception = 0x5,
    Waveform = 0x6,
    Date = 0x7,
    Calendar = 0x8,
    StringArray = 0x9,
    IONProgram = 0xA,
    DirectLengthMaxValue = 0xC,
    ByteLengthValue = 0xD,
    UIntLengthValue = 0xE
}

/// <summary>
/// ION methods a statement applies to a handle; the byte is the value sent (chosen here).
/// </summary>
public enum IONMethod : byte
{
    /// <summary>Reads the value of a register.</summary>
    Read = 0x01,
    /// <summary>Reads the name string of an object.</summary>
    ReadName = 0x02,
    /// <summary>Reads the label string of an object.</summary>
    ReadLabel = 0x03,
    /// <summary>Writes the label string of an object.</summary>
    WriteLabel = 0x04,
    /// <summary>Reads the handle of an object's manager.</summary>
    ReadParent = 0x05,
    /// <summary>Reads the next position beyond the end of a log.</summary>
    ReadLogPosition = 0x06,
    /// <summary>Reads the records of a log over a range.</summary>
    Access = 0x07
}

/// <summary>
/// Well-known handles (chosen here).
/// </summary>
public enum IONHandle : ushort
{
    /// <summary>The feature manager register: the handles of the manager modules, indexed by <see cref="IONClassType"/>.</summary>
    FeatureManager = 0x0010
}

/// <summary>
/// Manager module classes, the index into the feature manager register.
/// </summary>
public enum IONClassType
{
    EventLog,
    DataRecorder,
    WaveformRecorder
}

/// <summary>
/// Handles of the standard user groups (chosen here).
/// </summary>
public enum IONUserGroups : ushort
{
    /// <summary>The first handle of the safe group: the event log.</summary>
    SafeFirst = 0x6000
}
