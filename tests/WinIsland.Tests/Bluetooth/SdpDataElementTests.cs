/*
 * SDP record decoding: the service name, class list and RFCOMM channel come out of a record's raw
 * attributes, and malformed elements are refused instead of read past their end.
 */
using EncoDeck.Bluetooth.Sdp;

namespace WinIsland.Tests.Bluetooth;

public sealed class SdpDataElementTests
{
    [Fact]
    public void A_serial_port_record_gives_its_name_class_and_rfcomm_channel()
    {
        var raw = new Dictionary<uint, byte[]>
        {
            // Text "Serial" with its NUL terminator.
            [SdpRecordInfo.ServiceNameAttribute] = [0x25, 0x07, .. "Serial"u8, 0x00],
            // Sequence { UUID16 0x1101 }.
            [SdpRecordInfo.ServiceClassIdListAttribute] = [0x35, 0x03, 0x19, 0x11, 0x01],
            // Sequence { { UUID16 L2CAP }, { UUID16 RFCOMM, UInt8 5 } }.
            [SdpRecordInfo.ProtocolDescriptorListAttribute] =
                [0x35, 0x0C, 0x35, 0x03, 0x19, 0x01, 0x00, 0x35, 0x05, 0x19, 0x00, 0x03, 0x08, 0x05],
        };

        var record = SdpRecordInfo.FromRawAttributes(raw);

        Assert.Equal("Serial", record.ServiceName);
        Assert.Equal([SdpDataElement.FromShort(0x1101)], record.ServiceClassIds);
        Assert.Equal(5, record.RfcommChannel);
    }

    [Fact]
    public void A_128_bit_uuid_is_read_big_endian()
    {
        byte[] data = [0x1C, 0x00, 0x00, 0x07, 0x9A, 0xD1, 0x02, 0x11, 0xE1, 0x9B, 0x23, 0x00, 0x02, 0x5B, 0x00, 0xA5, 0xA5];

        Assert.True(SdpDataElement.TryParse(data, out var element));
        Assert.Equal(SdpElementType.Uuid, element.Type);
        Assert.Equal(new Guid("0000079A-D102-11E1-9B23-00025B00A5A5"), element.AsUuid());
    }

    [Theory]
    [InlineData(new byte[0])]
    [InlineData(new byte[] { 0x35, 0x05, 0x19 })]            // value shorter than its length
    [InlineData(new byte[] { 0x36, 0x00 })]                  // two-byte length cut off
    [InlineData(new byte[] { 0x35, 0x02, 0x19, 0x11 })]      // child runs past its parent
    public void Malformed_elements_are_refused(byte[] data)
    {
        Assert.False(SdpDataElement.TryParse(data, out _));
    }
}
