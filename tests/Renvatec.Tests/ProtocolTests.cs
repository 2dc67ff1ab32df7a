using Renvatec.Application;
using Renvatec.Protocol;

namespace Renvatec.Tests;

public class ProtocolTests
{
    [Fact]
    public void RtuReadRequestAndResponseRoundTrip()
    {
        // Slave 1, function 3, start 0, count 2, followed by the two CRC bytes in the RTU order.
        var request = ModbusCodec.CreateRead(1, ModbusFunction.ReadHoldingRegisters, 0, 2);
        Assert.Equal(Convert.FromHexString("010300000002C40B"), ModbusCodec.EncodeRtu(request));

        // The byte count 04 gives two registers of data, which are followed by the CRC.
        var response = ModbusCodec.DecodeRtuResponse(request, Convert.FromHexString("01030400010002" + "2A32"));
        Assert.Equal(new byte[] { 0, 1, 0, 2 }, response.Data);
        Assert.False(response.IsException);
    }

    [Fact]
    public void RtuExceptionResponseIsReturnedAndBadCrcRejected()
    {
        var request = ModbusCodec.CreateRead(1, ModbusFunction.ReadHoldingRegisters, 0, 2);
        // Function 0x83 is 0x03 with the exception bit set, and code 02 is the exception code
        // asserted below.
        var exception = ModbusCodec.DecodeRtuResponse(request, Convert.FromHexString("018302C0F1"));
        Assert.Equal(ModbusExceptionCode.IllegalDataAddress, exception.Exception);

        // Only the final CRC byte differs from the frame above, so the CRC check alone must reject
        // it.
        Assert.Throws<ModbusProtocolException>(() => ModbusCodec.DecodeRtuResponse(request, Convert.FromHexString("018302C0F2")));
    }

    [Fact]
    public void DecodesFloat32InWordSwappedOrder()
    {
        // 123.456f is 0x42F6E979; CDAB sends the low word first.
        var decoded = PointValueCodec.Decode(Convert.FromHexString("E97942F6"), DisplayDataType.Float32, ByteOrder.Cdab, 1m, 0m);
        Assert.Equal("123.456001", decoded.RawValue);
    }

    [Fact]
    public void TryAllFormatsOffersEveryLayoutAndMarksTooShortOnesUnavailable()
    {
        // Four bytes cover only two registers. Layouts that need more are still listed but flagged
        // as unavailable.
        var rows = DataPointMultiParser.Parse(Convert.FromHexString("E97942F6"), 0, 1, 0);

        // The rows come in the same order as ColumnKeys, so column order is part of the contract.
        Assert.Equal(DataPointMultiParser.ColumnKeys, rows.Select(row => row.Key));
        Assert.Equal("123.456001", rows.Single(row => row.Key == "Float32_CDAB").EngineeringValue);
        // UInt16 reads just the first register, 0xE979, which is 59769.
        Assert.Equal("59769", rows.Single(row => row.Key == "UInt16").RawValue);
        Assert.All(rows.Where(row => row.RegisterCount == 4), row => Assert.False(row.IsAvailable));
    }

    [Fact]
    public void PointSettingsInheritDefaultsUnlessOverridden()
    {
        var defaults = new PointDefaults { DataType = DisplayDataType.Int32, ByteOrder = ByteOrder.Badc, Scale = "0.1", Unit = "°C" };
        // An empty PointSettings takes every value from the defaults, and the text scale "0.1"
        // parses to 0.1m.
        var inherited = PointConfiguration.Resolve(defaults, new PointSettings());
        Assert.Equal((DisplayDataType.Int32, 0.1m, "°C"), (inherited.DataType, inherited.Scale, inherited.Unit));

        // Unit is not overridden, so it still comes from the defaults.
        var overridden = PointConfiguration.Resolve(defaults, new PointSettings
        {
            ParseMode = PointSettingMode.Override, DataType = DisplayDataType.UInt16, ByteOrder = ByteOrder.Dcba,
            Scale = PointSetting.Custom("2")
        });
        // A one-register type folds DCBA onto BA.
        Assert.Equal((DisplayDataType.UInt16, ByteOrder.Badc, 2m, "°C"), (overridden.DataType, overridden.ByteOrder, overridden.Scale, overridden.Unit));
    }
}

public class TrafficAndAddressTests
{
    [Fact]
    public void MonitorDecodesARequestAndFlagsADamagedReply()
    {
        var request = TrafficFrameDecoder.Describe("RTU", TrafficDirection.Transmit, Convert.FromHexString("010300000002C40B"), "");
        // This is the valid reply from the round-trip test with its last CRC byte changed.
        var damaged = TrafficFrameDecoder.Describe("RTU", TrafficDirection.Receive, Convert.FromHexString("010304000100022A33"), "");
        // The MBAP header has length 0003, which covers the unit id, function 0x83 and exception
        // code 02.
        var tcp = TrafficFrameDecoder.Describe("TCP", TrafficDirection.Receive, Convert.FromHexString("000700000003018302"), "");

        // The field checked here holds the register count from the request, which is 2.
        Assert.Contains(request, field => field is { Field: "数量", Value: "2" });
        Assert.Contains(damaged, field => field.Field == "CRC" && field.Value.Contains("错误"));
        Assert.Contains(tcp, field => field.Field == "异常码" && field.Value.Contains("IllegalDataAddress"));
    }

    [Fact]
    public void AddressesConvertBetweenDisplayModes()
    {
        Assert.Equal(99, ModbusAddressFormatter.Parse("100", AddressDisplayMode.OneBased, ModbusFunction.ReadHoldingRegisters));
        // The leading 4 selects holding registers, and the remaining 0100 is one-based.
        Assert.Equal(99, ModbusAddressFormatter.Parse("40100", AddressDisplayMode.Traditional, ModbusFunction.ReadHoldingRegisters));
        // An offset of 10100 needs five digits, so the traditional form grows to six characters.
        Assert.Equal("310100", ModbusAddressFormatter.Format(10_099, AddressDisplayMode.Traditional, ModbusFunction.ReadInputRegisters));
        // A leading 3 denotes input registers, which does not match a holding-register read.
        Assert.Throws<ArgumentException>(() => ModbusAddressFormatter.Parse("30100", AddressDisplayMode.Traditional, ModbusFunction.ReadHoldingRegisters));
        // One-based addressing has no address 0.
        Assert.Throws<ArgumentException>(() => ModbusAddressFormatter.Parse("0", AddressDisplayMode.OneBased, ModbusFunction.ReadCoils));
    }

    [Fact]
    public void RawSerialPayloadsParseAndMaskedRepliesMatch()
    {
        // "\x0D" is a hex escape and "\\" is a literal backslash.
        Assert.Equal(new byte[] { 0x41, 0x42, 0x0D, 0x5C }, SerialPayloadCodec.Parse(@"AB\x0D\\", SerialPayloadFormat.Mixed));
        // Formatting writes the backslash as \x5C rather than \\, so parsing and formatting do not
        // round-trip as text.
        Assert.Equal(@"AB\x0D\x5C", SerialPayloadCodec.Format(new byte[] { 0x41, 0x42, 0x0D, 0x5C }, SerialPayloadFormat.Mixed));
        // A zero mask byte makes the third byte irrelevant. Only the first two bytes must be
        // equal.
        Assert.True(SerialResponseMatcher.IsMatch([0x01, 0x03, 0x7F], [0x01, 0x03, 0x00], SerialMatchMode.Masked, [0xFF, 0xFF, 0x00]));
        Assert.False(SerialResponseMatcher.IsMatch([0x02, 0x03, 0x7F], [0x01, 0x03, 0x00], SerialMatchMode.Masked, [0xFF, 0xFF, 0x00]));
        // A lone trailing nibble is rejected rather than padded.
        Assert.Throws<ArgumentException>(() => SerialPayloadCodec.Parse("01 0", SerialPayloadFormat.Hex));
    }
}
