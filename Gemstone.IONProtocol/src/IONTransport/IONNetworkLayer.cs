using System;
using System.Diagnostics.CodeAnalysis;
using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;
using Gemstone.IONProtocol.IONStructureTypes;
using static Gemstone.IONProtocol.IONCommon;

namespace Gemstone.IONProtocol.IONTransport;

/// <summary>
/// Represents the ION network layer.
/// </summary>
public class IONNetworkLayer :
    IIONBinaryImage,
    ISupportBinaryImage
{
    /// <summary>
    /// ION Network layer fixed length (15 bytes).
    /// </summary>
    public const ushort FixedSize = 15;

    /// <summary>
    /// Mask to extract message length from the message length field in the network layer, signaling that the message was sent in big-endian format.
    /// </summary>
    public const ushort MessageLengthMask = 0x7FFF;

    /// <summary>
    /// Mask to extract message address from the message source and destination fields in the network layer, signaling that the message was sent in little-endian format.
    /// </summary>
    /// <remarks>
    /// ION devices can send data in either big-endian or little-endian format.  ION devices differentiate these two encoding types by checking the Extended Addressing field (most significant bit of the
    /// field word specified by the Message Source and Message Destination fields).  If the Extended Addressing field is clear, then the ION device has encoded and sent the message in big-endian format.
    /// If the Extended Addressing field is set by the receiving device, the data will be encoded in little-endian format. The recommended mechanism for determining the sent encoding is to check the
    /// Extended Addressing field in the received message to determine the encoding used in sender's message. The messages are encoded in the same endian order in the Network, Transport, and the
    /// Application Layers.
    /// </remarks>
    public const uint MessageAddressMask = 0xFFFF;

    /// <summary>
    /// ION message service code (1).
    /// </summary>
    public const byte MessageService = 0x01;

    /// <summary>
    /// ION broadcast address (0x8000FFFF).
    /// </summary>
    public const uint BroadcastAddress = 0x8000FFFF;

    /// <summary>
    /// Addresses are held as their low 16 bits only; the getters add bit 31 back, so every
    /// generated source and destination carries that bit.
    /// </summary>
    private ushort m_messageSource;
    private ushort m_messageDestination;
    private byte[]? m_messagePassword;
    private IIONApplicationLayer? m_applicationLayer;

    #region [ Members ]

    /// <summary>
    /// Gets the length of the ION message, which includes the Network layer length and the Application layer length.
    /// </summary>
    public ushort MessageLength => (ushort)(BinaryLength & MessageLengthMask);

    /// <summary>
    /// Gets the length of the ION network layer.
    /// </summary>
    public ushort NetworkLayerLength => (ushort)(FixedSize + PasswordLength);

    /// <summary>
    /// Gets a reference to the <see cref="IIONApplicationLayer"/>.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="value"/> cannot be <c>null</c> when setting.</exception>
    public IIONApplicationLayer ApplicationLayer
    {
        // Never assigned in the constructor, so this returns null until set or until
        // ParseBinaryImage installs a layer.
        get => m_applicationLayer!;
        set
        {
            // The back-reference is set here so the application layer always points at the network
            // layer that owns it; replacing the layer does not clear the old one's reference.
            m_applicationLayer = value ?? throw new ArgumentNullException(nameof(value));
            m_applicationLayer.NetworkLayer = this;
        }
    }

    /// <summary>
    /// Gets/sets the message ID of the network message.
    /// </summary>
    public ushort MessageID { get; set; }

    /// <summary>
    /// Gets or sets the message descriptor flags, which specify whether or not this is a request or a response, the length of the message password
    /// and other protocol specific flags. This flag field is also used to determine the encoding of the
    /// message and should be checked after receiving an ION message to determine how to decode the fields.
    /// </summary>
    /// <remarks>
    /// Data/response messages may specified message password with a length of 0, 2 or 8 bytes.
    /// </remarks>
    public IONMessageDescriptorFlags MessageDescriptorFlags
    {
        get
        {
            // Each descriptor field is a 0/1 or small enum value multiplied into its flag bit,
            // then ORed together.
            byte flags = 0;

            flags |= CalculateMessageDescriptorFlag(MessageDescriptorType, IONMessageDescriptorFlags.Type);
            // The password size enum is ORed in unshifted, so its values must already sit in bits
            // 1-2 (the 0x06 mask used by the setter).
            flags |= (byte)MessageDescriptorPasswordSize;

            // Request and response messages share flag positions: TimeSet is written only for
            // requests, Response and Status only for responses.
            if (MessageDescriptorType == IONMessageDescriptorType.Request)
            {
                flags |= CalculateMessageDescriptorFlag(MessageDescriptorTimeSet, IONMessageDescriptorFlags.TimeSet);
            }
            else
            {
                flags |= CalculateMessageDescriptorFlag(MessageDescriptorResponse, IONMessageDescriptorFlags.Response);
                flags |= CalculateMessageDescriptorFlag(MessageDescriptorStatus, IONMessageDescriptorFlags.Status);
            }

            return (IONMessageDescriptorFlags)flags;
        }
        set
        {
            // Collapses a tested flag bit to 0 or 1 so it can be cast straight to the single-bit
            // descriptor enums.
            byte GetEnumValue(IONMessageDescriptorFlags descriptorFlag) => 
                ((byte)value & (byte)descriptorFlag) > 0 ? (byte)1 : (byte)0;

            MessageDescriptorType = (IONMessageDescriptorType)GetEnumValue(IONMessageDescriptorFlags.Type);
            // Bits 1-2 are kept in place rather than shifted down, matching how the getter ORs the
            // size back in.
            MessageDescriptorPasswordSize = (IONMessageDescriptorPasswordSize)((byte)value & (byte)IONMessageDescriptorFlags.PasswordSize);

            // For a request the response and status properties are left untouched, so values from
            // an earlier parse survive.
            if (MessageDescriptorType == IONMessageDescriptorType.Request)
            {
                MessageDescriptorTimeSet = (IONMessageDescriptorTimeSet)GetEnumValue(IONMessageDescriptorFlags.TimeSet);
                return;
            }

            MessageDescriptorResponse = (IONMessageDescriptorResponse)GetEnumValue(IONMessageDescriptorFlags.Response);
            MessageDescriptorStatus = (IONMessageDescriptorStatus)GetEnumValue(IONMessageDescriptorFlags.Status);
        }
    }

    /// <summary>
    /// Gets or sets the message descriptor type of the network layer.
    /// </summary>
    public IONMessageDescriptorType MessageDescriptorType { get; set; }

    /// <summary>
    /// Gets or sets the message descriptor password size of the network layer.
    /// </summary>
    public IONMessageDescriptorPasswordSize MessageDescriptorPasswordSize { get; set; }

    /// <summary>
    /// Gets or sets the message descriptor time set of the network layer.
    /// </summary>
    public IONMessageDescriptorTimeSet MessageDescriptorTimeSet { get; set; }

    /// <summary>
    /// Gets or sets the message descriptor response of the network layer.
    /// </summary>
    public IONMessageDescriptorResponse MessageDescriptorResponse { get; set; }

    /// <summary>
    /// Gets or sets the message descriptor status of the network layer.
    /// </summary>
    public IONMessageDescriptorStatus MessageDescriptorStatus { get; set; }

    /// <summary>
    /// Gets the length of the message password in bytes, as specified in the <see cref="MessageDescriptorFlags"/>.
    /// </summary>
    public ushort PasswordLength => MessageDescriptorPasswordSize switch
    {
        IONMessageDescriptorPasswordSize.ZeroBytes => 0,
        IONMessageDescriptorPasswordSize.TwoBytes => 2,
        IONMessageDescriptorPasswordSize.EightBytes => 8,
        _ => throw new ArgumentOutOfRangeException()
    };

    /// <summary>
    /// Gets/sets the 32-bit message source address associated with this message. An ION device operating in big-endian mode should enable the most significant bit of the source address field. 
    /// The data will be treated by receiving devices as if it was sent in little-endian order. Values outside of ION protocol range <c>0x00000000 - 0x8000FFFF</c> will be range limited.
    /// </summary>
    public uint MessageSource
    {
        // Bit 31 is always set on read even though only 16 bits are stored; for example a stored
        // 0x0012 reads back as 0x80000012.
        get => m_messageSource | 0x80000000;
        set
        {
            // ION assumes a 31 bit message address as highest most significant bit signals endian order.
            // Anything above 0xFFFF, including bit 31 from a received message, is dropped here.
            m_messageSource = (ushort)(value & MessageAddressMask);
        }
    }

    /// <summary>
    /// Gets/sets the 32-bit message destination address associated with this message. An ION device operating in big-endian mode should enable the
    /// most significant bit of the destination address field. The data will be treated by receiving devices as if it was sent in little-endian order. 
    /// Values outside of ION protocol range <c>0x00000000 - 0x8000FFFF</c> will be range limited.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="value"/> cannot be outside range when setting.</exception>
    public uint MessageDestination
    {
        get => m_messageDestination | 0x80000000;
        set
        {
            // ION assumes a 31 bit message address as highest most significant bit signals endian order
            uint address = value & MessageAddressMask;

            // After the mask the address can never exceed 0xFFFF, so this check never throws.
            if (address > MessageAddressMask)
                throw new ArgumentOutOfRangeException(nameof(value), $"Message destination address value of {address:N0} is outside maximum range of {(ushort)MessageAddressMask:N0}");

            m_messageDestination = (ushort)address;
        }
    }

    /// <summary>
    /// Gets/sets message password provided in parameter "password." This is not necessary when requesting a data stream of real-time
    /// data - this is only necessary when writing to meter registers. Password length will be determined by password size.
    /// </summary>
    /// <remarks>
    /// The Message Password is only used if Message Passwords Enabled is 1. The Message Password is encrypted and does
    /// not ever transmitted in cleartext (unencrypted). In the ION protocol, a Message Password should not be confused
    /// with a User Name / Password combination (used for example to access meter terminal mode or Modbus access).
    /// </remarks>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="value"/> cannot have more bytes than <see cref="PasswordLength"/> when setting.</exception>
    public byte[]? MessagePassword
    {
        // With no stored password a zero-filled array of the current PasswordLength is returned,
        // so callers always get a buffer of the declared size.
        [return: NotNull]
        get => m_messagePassword ?? new byte[PasswordLength];
        set
        {
            // The stored password is sized from the current descriptor size, so
            // MessageDescriptorPasswordSize must be set before this property; a shorter value is
            // zero-padded on the right.
            m_messagePassword = new byte[PasswordLength];

            if (value is null)
                return;

            if (value.Length > m_messagePassword.Length)
                throw new ArgumentOutOfRangeException(nameof(value), $"Cannot assign {value.Length:N0} character message password. MessageDescriptorFlags defines maximum password length as {PasswordLength:N0} characters.");

            Buffer.BlockCopy(value, 0, m_messagePassword, 0, value.Length);
        }
    }

    /// <summary>
    /// A convenience method to set the message password using one of three size options and the <see cref="IONMessageDescriptorPasswordSize"/> field and a big-endian encoded byte array. 
    /// </summary>
    /// <param name="password">A big-endian encoded unsigned password to set the network layer password value.</param>
    /// <remarks>
    /// Note that this method will override the <see cref="IONMessageDescriptorFlags"/> bits indicating the
    /// password size before setting the message password if different from the specified <paramref name="password"/>.
    /// </remarks>
    public void SetMessagePassword(ulong password)
    {
        // The size flag is chosen first so the MessagePassword setter allocates the matching
        // length: 0 gives no password, 1..65535 gives 2 bytes (e.g. 0x1234 gives 12 34), and
        // larger values give 8 bytes.
        if (password == 0UL)
        {
            MessageDescriptorPasswordSize = IONMessageDescriptorPasswordSize.ZeroBytes;
            MessagePassword = null;
        }
        else if (password <= ushort.MaxValue)
        {
            MessageDescriptorPasswordSize = IONMessageDescriptorPasswordSize.TwoBytes;
            MessagePassword = BigEndian.GetBytes((ushort)password);
        }
        else
        {
            MessageDescriptorPasswordSize = IONMessageDescriptorPasswordSize.EightBytes;
            MessagePassword = BigEndian.GetBytes(password);
        }
    }

    /// <summary>
    /// Extracts the message password data.
    /// </summary>
    /// <param name="buffer">Binary image input buffer.</param>
    /// <param name="startIndex">0-based starting index of binary image in the <paramref name="buffer"/> to parse.</param>
    /// <returns>The number of bytes used during extraction of the message password.</returns>
    /// <exception cref="ArgumentOutOfRangeException">startIndex and length cannot exceed bounds of buffer.</exception>
    public int ExtractMessagePassword(byte[] buffer, int startIndex)
    {
        // The byte count comes from the descriptor flags, so MessageDescriptorFlags must be parsed
        // before this call.
        int extractedPasswordSize = PasswordLength;

        buffer.ValidateParameters(startIndex, extractedPasswordSize);

        m_messagePassword = new byte[extractedPasswordSize];

        Buffer.BlockCopy(buffer, startIndex, m_messagePassword, 0, extractedPasswordSize);

        return extractedPasswordSize;
    }

    /// <summary>
    /// Gets the message type associated with this protocol message instance.
    /// </summary>
    /// <exception cref="NullReferenceException">ApplicationLayer cannot be null.</exception>
    public IONMessageType MessageType =>
        (ApplicationLayer ?? throw new NullReferenceException($"{nameof(IONNetworkLayer)}.{nameof(ApplicationLayer)} property is null.")).MessageType;

    #endregion

    #region [ IIONBinaryImage Implementation ]

    /// <summary>
    /// Gets the binary length of the ION protocol instance.
    /// </summary>
    public int BinaryLength
    {
        get
        {
            if (ApplicationLayer is null)
                throw new NullReferenceException($"{nameof(IONNetworkLayer)}.{nameof(ApplicationLayer)} property is null.");

            // Includes the service and type bytes only through FixedSize: 15 = 2 length + 2 ID + 1
            // flags + 4 source + 4 destination + 1 service + 1 type, plus 0, 2 or 8 password
            // bytes.
            return NetworkLayerLength + ApplicationLayer.BinaryLength;
        }
    }

    /// <summary>
    /// Generates the binary image of the ION protocol instance.
    /// </summary>
    /// <param name="buffer">Target buffer for generated binary image.</param>
    /// <param name="startIndex">0-based starting index in the <paramref name="buffer"/> to start writing data.</param>
    /// <returns>The number of bytes used during generation of binary image.</returns>
    /// <remarks>
    /// This method will generate binary image in network byte (big-endian order), bit-31 of message source and message destination fields will be set to 1.
    /// </remarks>
    /// <exception cref="NullReferenceException">ApplicationLayer cannot be null.</exception>
    /// <exception cref="IndexOutOfRangeException">Cannot generate binary image that exceeds 32,767 bytes.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="buffer"/> is not large enough to receive data.</exception>
    /// <seealso cref="MessageSource"/>
    /// <seealso cref="MessageDestination"/>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        if (ApplicationLayer is null)
            throw new NullReferenceException($"{nameof(IONNetworkLayer)}.{nameof(ApplicationLayer)} property is null.");

        int index = startIndex;
        int bodyLength = BinaryLength;
        // The length field is 15 bits wide, so the whole message, not just the body, is limited to
        // 32,767 bytes.
        const int MaxLength = MessageLengthMask;

        if (bodyLength > MaxLength)
            throw new IndexOutOfRangeException($"Generated binary image for {nameof(IONNetworkLayer)} with included application layer length of {bodyLength:N0} exceeds maximum limit of {(ushort)MaxLength:N0} bytes.");

        buffer.ValidateParameters(startIndex, bodyLength);

        // Every field is written big-endian and in wire order; the order here must match
        // ParseBinaryImage.
        CopyBytes(MessageLength, buffer, ref index, true);
        CopyBytes(MessageID, buffer, ref index, true);
        // Flags are computed from the descriptor properties at generation time, not stored.
        buffer[index++] = (byte)MessageDescriptorFlags;
        CopyBytes(MessageSource, buffer, ref index, true);
        CopyBytes(MessageDestination, buffer, ref index, true);

        int passwordLength = PasswordLength;

        if (passwordLength > 0)
        {
            // MessagePassword always has PasswordLength bytes here, because the getter falls back
            // to a zeroed array of that size.
            Buffer.BlockCopy(MessagePassword, 0, buffer, index, passwordLength);
            index += passwordLength;
        }

        buffer[index++] = MessageService;
        // The type byte is taken from the application layer, so it always agrees with the body
        // written next.
        buffer[index++] = (byte)MessageType;
        index += ApplicationLayer.GenerateBinaryImage(buffer, index);

        return bodyLength;
    }

    /// <summary>
    /// Parses the binary image of the ION protocol instance.
    /// </summary>
    /// <param name="buffer">Buffer that contains binary image to parse.</param>
    /// <param name="startIndex">0-based starting index of binary image in the <paramref name="buffer"/> to parse.</param>
    /// <param name="length">Length of data available for parsing.</param>
    /// <returns>The number of bytes used during parsing.</returns>
    /// <exception cref="IndexOutOfRangeException">Cannot parse binary image that exceeds 32,767 bytes.</exception>
    /// <exception cref="InvalidOperationException">Encountered unexpected message service or message type value.</exception>
    /// <exception cref="ArgumentOutOfRangeException">startIndex and length cannot exceed bounds of buffer.</exception>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        int index = startIndex;
        
        buffer.ValidateParameters(index, length);

        // The parsed length is only range-checked; the parser does not use it to bound the
        // application layer or compare it with the bytes consumed.
        ushort presetLength = ParseUInt16(buffer, ref index, true);
        const int MaxLength = MessageLengthMask;

        if (presetLength > MaxLength)
            throw new IndexOutOfRangeException($"Parsed binary image from {nameof(IONNetworkLayer)} with included application layer length of {presetLength:N0} exceeds maximum limit of {(ushort)MaxLength:N0} bytes.");

        MessageID = ParseUInt16(buffer, ref index, true);
        // Flags must be applied before ExtractMessagePassword because they decide how many
        // password bytes follow.
        MessageDescriptorFlags = (IONMessageDescriptorFlags)buffer[index++];
        MessageSource = ParseUInt32(buffer, ref index, true);
        MessageDestination = ParseUInt32(buffer, ref index, true);

        index += ExtractMessagePassword(buffer, index);

        byte messageService = buffer[index++];

        if (messageService != MessageService)
            throw new InvalidOperationException($"Encountered unexpected message service value 0x{messageService:X} from {nameof(IONNetworkLayer)}, expected value is 0x{MessageService:X}.");
        
        byte messageTypeValue = buffer[index++];

        // Only data stream (0x00) and time sync (0x11) messages can be parsed; assigning through
        // the property also links the new layer back to this instance.
        ApplicationLayer = (IONMessageType)messageTypeValue switch
        {
            IONMessageType.DataStream => new IONDataStreamMessage(),
            IONMessageType.TimeSyncMessage => new IONTimeSyncMessage(),
            _ => throw new InvalidOperationException($"Encountered unexpected message type value 0x{messageTypeValue:X} from {nameof(IONNetworkLayer)}, expected value is " +
                                                     $"0x{(byte)IONMessageType.DataStream:X} or 0x{(byte)IONMessageType.TimeSyncMessage:X}.")
        };

        // The application layer gets the bytes remaining in the caller's span, not the length
        // declared in the header.
        index += ApplicationLayer.ParseBinaryImage(buffer, index, length - (index - startIndex));

        return index - startIndex;
    }

    #endregion

    /// <summary>
    /// The enum value is boxed, so the unboxing cast to byte only works for byte-backed enums; any
    /// other underlying type throws InvalidCastException at run time.
    /// </summary>
    internal static byte CalculateMessageDescriptorFlag(object descriptorEnumValue, IONMessageDescriptorFlags descriptorFlag) =>
        (byte)((byte)descriptorEnumValue * (byte)descriptorFlag);
}
