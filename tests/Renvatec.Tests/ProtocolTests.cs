using Renvatec.Application;
using Renvatec.Protocol;

namespace Renvatec.Tests;

public class ProtocolTests
{
    [Fact]
    public void RtuReadRequestAndResponseRoundTrip()
    {
        var request = ModbusCodec.CreateRead(1, ModbusFunction.ReadHoldingRegisters, 0, 2);
        Assert.Equal(Convert.FromHexString("010300000002C40B"), ModbusCodec.EncodeRtu(request));

        var response = ModbusCodec.DecodeRtuResponse(request, Convert.FromHexString("01030400010002" + "2A32"));
        Assert.Equal(new byte[] { 0, 1, 0, 2 }, response.Data);
        Assert.False(response.IsException);
    }

    [Fact]
    public void RtuExceptionResponseIsReturnedAndBadCrcRejected()
    {
        var request = ModbusCodec.CreateRead(1, ModbusFunction.ReadHoldingRegisters, 0, 2);
        var exception = ModbusCodec.DecodeRtuResponse(request, Convert.FromHexString("018302C0F1"));
        Assert.Equal(ModbusExceptionCode.IllegalDataAddress, exception.Exception);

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
    public void PointSettingsInheritDefaultsUnlessOverridden()
    {
        var defaults = new PointDefaults { DataType = DisplayDataType.Int32, ByteOrder = ByteOrder.Badc, Scale = "0.1", Unit = "°C" };
        var inherited = PointConfiguration.Resolve(defaults, new PointSettings());
        Assert.Equal((DisplayDataType.Int32, 0.1m, "°C"), (inherited.DataType, inherited.Scale, inherited.Unit));

        var overridden = PointConfiguration.Resolve(defaults, new PointSettings
        {
            ParseMode = PointSettingMode.Override, DataType = DisplayDataType.UInt16, ByteOrder = ByteOrder.Dcba,
            Scale = PointSetting.Custom("2")
        });
        // A one-register type folds DCBA onto BA.
        Assert.Equal((DisplayDataType.UInt16, ByteOrder.Badc, 2m, "°C"), (overridden.DataType, overridden.ByteOrder, overridden.Scale, overridden.Unit));
    }
}
