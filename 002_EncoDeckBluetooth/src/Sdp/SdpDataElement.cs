/*
 * Decodes Bluetooth SDP data elements from their binary form into a tree of typed elements.
 * SdpRecordInfo uses that tree to pull the service name, the service class UUIDs and the RFCOMM
 * channel out of a record's raw attribute bytes. Attributes that are missing or malformed leave
 * their field null or empty instead of failing.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace EncoDeck.Bluetooth.Sdp;

/// <summary>
/// An element keeps its raw value bytes; for sequences these bytes are the encoded children, and
/// Children holds them already parsed.
/// </summary>
public sealed class SdpDataElement
{
    private SdpDataElement(
        SdpElementType type,
        ReadOnlyMemory<byte> value,
        IReadOnlyList<SdpDataElement> children)
    {
        Type = type;
        Value = value;
        Children = children;
    }

    public SdpElementType Type { get; }
    public ReadOnlyMemory<byte> Value { get; }
    public IReadOnlyList<SdpDataElement> Children { get; }
    /// <summary>
    /// Lengths other than 1, 2, 4 or 8 bytes, such as a 16-byte integer, read as 0.
    /// </summary>
    public ulong? AsUnsigned() => Type switch
    {
        SdpElementType.UnsignedInteger => ReadUnsigned(Value.Span),
        _ => null
    };

    /// <summary>
    /// Trailing NUL padding is removed because SDP strings are often zero-terminated.
    /// </summary>
    public string? AsText() => Type is
        SdpElementType.Text or SdpElementType.Url
        ? System.Text.Encoding.UTF8.GetString(Value.Span).TrimEnd('\0')
        : null;
    public Guid? AsUuid()
    {
        if (Type != SdpElementType.Uuid)
            return null;
        ReadOnlySpan<byte> span = Value.Span;
        // 2- and 4-byte UUIDs are short aliases expanded through FromShort; any other size gives
        // null.
        return span.Length switch
        {
            2 => FromShort(
                BinaryPrimitives.ReadUInt16BigEndian(span)),
            4 => FromShort(
                BinaryPrimitives.ReadUInt32BigEndian(span)),
            16 => new Guid(span, bigEndian: true),
            _ => null
        };
    }

    /// <summary>
    /// Puts the value into the first eight hex digits of the Bluetooth base UUID, so 0x0003 becomes
    /// 00000003-0000-1000-8000-00805F9B34FB.
    /// </summary>
    public static Guid FromShort(uint shortUuid) =>
        new($"{shortUuid:X8}-0000-1000-8000-00805F9B34FB");

    /// <summary>
    /// Only the first element is decoded, and any bytes after it are ignored. Only FormatException
    /// is turned into false.
    /// </summary>
    public static bool TryParse(
        ReadOnlyMemory<byte> data,
        out SdpDataElement element
    )
    {
        try
        {
            element = Parse(data, out _);
            return true;
        }
        catch (FormatException)
        {
            element = null!;
            return false;
        }
    }

    private static SdpDataElement Parse(
        ReadOnlyMemory<byte> data,
        out int consumed
    )
    {
        // Deep nesting in untrusted input would otherwise overflow the stack through the recursive
        // child parsing below.
        if (!RuntimeHelpers.TryEnsureSufficientExecutionStack())
            throw new FormatException("SDP element nested too deeply.");
        ReadOnlySpan<byte> span = data.Span;
        if (span.Length < 1)
            throw new FormatException("Empty SDP element.");
        // The header byte holds the type in its top five bits and a size index in its low three
        // bits; for example, 0x35 gives type 6 with size index 5.
        SdpElementType type =
            (SdpElementType)(span[0] >> 3);
        int sizeIndex = span[0] & 0x07, header = 1;
        int length;
        // Type 0 has no value bytes, whatever its size index.
        if (type == SdpElementType.Nil)
        {
            length = 0;
        }
        else if (sizeIndex <= 4)
        {
            length = sizeIndex switch
            {
                0 => 1,
                1 => 2,
                2 => 4,
                3 => 8,
                _ => 16
            };
        }
        else
        {
            // Size indexes 5, 6 and 7 store the value length in the next 1, 2 or 4 big-endian
            // bytes; for example, 0x35 0x03 gives header 2, length 3 and consumed 5.
            int lengthBytes = sizeIndex switch
            {
                5 => 1,
                6 => 2,
                _ => 4
            };
            if (span.Length < 1 + lengthBytes)
                throw new FormatException("Truncated SDP length.");
            length = lengthBytes switch
            {
                1 => span[1],
                2 => BinaryPrimitives.ReadUInt16BigEndian(
                    span[1..]),
                _ => BinaryPrimitives.ReadUInt32BigEndian(span[1..])
                    <= int.MaxValue
                    ? (int)BinaryPrimitives.ReadUInt32BigEndian(span[1..])
                    : throw new FormatException(
                        "SDP length out of range.")
            };
            header += lengthBytes;
        }
        // The comparison is written as a subtraction so a large length cannot overflow.
        if (span.Length - header < length)
            throw new FormatException("Truncated SDP value.");
        ReadOnlyMemory<byte> value = data.Slice(header, length);
        consumed = header + length;
        // Types 6 and 7 contain nested elements. Each child is parsed from the slice that is left,
        // so a child can never read past its parent's value.
        if (type is SdpElementType.Sequence or SdpElementType.Alternative)
        {
            List<SdpDataElement> children = [];
            for (int offset = 0; offset < length;)
            {
                children.Add(Parse(
                    value[offset..], out int childLength
                ));
                offset += childLength;
            }
            return new SdpDataElement(type, value, children);
        }
        return new SdpDataElement(
            type, value, Array.Empty<SdpDataElement>());
    }

    private static ulong ReadUnsigned(
        ReadOnlySpan<byte> span
    ) => span.Length switch
    {
        1 => span[0],
        2 => BinaryPrimitives.ReadUInt16BigEndian(span),
        4 => BinaryPrimitives.ReadUInt32BigEndian(span),
        8 => BinaryPrimitives.ReadUInt64BigEndian(span),
        _ => 0
    };
}

/// <summary>
/// A record summary in which RawAttributes keeps every attribute's original bytes, keyed by
/// attribute ID.
/// </summary>
public sealed record SdpRecordInfo(
    string? ServiceName,
    int? RfcommChannel,
    IReadOnlyList<Guid> ServiceClassIds,
    IReadOnlyDictionary<uint, byte[]> RawAttributes
)
{
    public const uint ServiceClassIdListAttribute = 0x0001;
    public const uint ProtocolDescriptorListAttribute = 0x0004;
    public const uint ServiceNameAttribute = 0x0100;
    /// <summary>
    /// Each of the three attributes is decoded on its own, so a malformed name does not prevent
    /// reading the classes or the channel.
    /// </summary>
    public static SdpRecordInfo FromRawAttributes(
        IReadOnlyDictionary<uint, byte[]> raw)
    {
        string? serviceName = null;
        if (raw.TryGetValue(
            ServiceNameAttribute, out byte[]? nameBytes
        ) && SdpDataElement.TryParse(
            nameBytes, out SdpDataElement nameElement
        ))
            serviceName = nameElement.AsText();
        List<Guid> serviceClasses = [];
        if (raw.TryGetValue(
            ServiceClassIdListAttribute, out byte[]? classesBytes
        ) && SdpDataElement.TryParse(
            classesBytes, out SdpDataElement classesElement
        ))
        {
            foreach (SdpDataElement child in classesElement.Children)
                if (child.AsUuid() is { } uuid)
                    serviceClasses.Add(uuid);
        }
        int? channel = null;
        if (raw.TryGetValue(
            ProtocolDescriptorListAttribute, out byte[]? protocolBytes
        ) && SdpDataElement.TryParse(
            protocolBytes, out SdpDataElement protocolElement
        ))
        {
            channel = FindRfcommChannel(protocolElement);
        }
        return new SdpRecordInfo(
            serviceName, channel, serviceClasses, raw
        );
    }
    private static int? FindRfcommChannel(
        SdpDataElement protocolList
    )
    {
        // Running out of stack gives null rather than throwing, matching how the parser treats
        // excessive depth.
        if (!RuntimeHelpers.TryEnsureSufficientExecutionStack())
            return null;
        Guid rfcommProtocolUuid = SdpDataElement.FromShort(0x0003);
        foreach (SdpDataElement descriptor in protocolList.Children)
        {
            // A descriptor whose first child is the RFCOMM UUID carries the channel as its second
            // child; a non-integer value gives null.
            if (descriptor.Children.Count >= 2 && descriptor.Children[0]
                .AsUuid() == rfcommProtocolUuid)
            {
                return (int?)descriptor.Children[1].AsUnsigned();
            }
            // A nested list whose first child is itself a sequence is searched recursively, so a
            // list of protocol lists is also matched.
            if (descriptor.Type == SdpElementType.Sequence &&
                descriptor.Children.Count > 0 &&
                descriptor.Children[0].Type == SdpElementType.Sequence &&
                FindRfcommChannel(descriptor) is { } channel)
            {
                return channel;
            }
        }
        return null;
    }
}
