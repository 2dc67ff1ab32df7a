/*
 * Builds the read that covers a write's range, judges whether that read's data equals what was
 * written, and maps any request outcome or exception to a data quality. CreateReadRequest and
 * Matches work as a pair: the result of sending the read built from a write goes back to Matches
 * together with that same write.
 */
using System.Net.Sockets;
using Renvatec.Domain;
using Renvatec.Protocol;

namespace Renvatec.Application;

/// <summary>
/// Reads back the range a write targeted and compares it with what was written.
/// </summary>
public static class WriteReadbackVerifier
{
    /// <summary>
    /// Coil writes read back with ReadCoils and register writes with ReadHoldingRegisters, using
    /// the write's unit, address and quantity; any other function is rejected with
    /// ArgumentException.
    /// </summary>
    public static ModbusRequest CreateReadRequest(ModbusRequest write) => write.Function switch
    {
        ModbusFunction.WriteSingleCoil or ModbusFunction.WriteMultipleCoils =>
            ModbusCodec.CreateRead(write.UnitId, ModbusFunction.ReadCoils, write.Address, write.Quantity),
        ModbusFunction.WriteSingleRegister or ModbusFunction.WriteMultipleRegisters =>
            ModbusCodec.CreateRead(write.UnitId, ModbusFunction.ReadHoldingRegisters, write.Address, write.Quantity),
        _ => throw new ArgumentException("只有写请求可以回读验证。", nameof(write))
    };

    public static bool Matches(ModbusRequest write, RequestResult readback)
    {
        // A failed readback never matches; on success the response is taken to be present.
        if (!readback.IsSuccess) return false;
        var data = readback.Response!.Data;
        switch (write.Function)
        {
            case ModbusFunction.WriteSingleRegister:
            case ModbusFunction.WriteMultipleRegisters:
                // Register data is compared byte for byte, so a readback of a different length
                // also fails.
                return data.AsSpan().SequenceEqual(write.Data);
            case ModbusFunction.WriteSingleCoil:
                // A single-coil write counts as on only when its first data byte is 0xFF. The
                // readback must be exactly one byte whose lowest bit agrees, so writing FF 00
                // needs an odd data[0].
                return data.Length == 1 && (data[0] & 1) == (write.Data[0] == 0xFF ? 1 : 0);
            case ModbusFunction.WriteMultipleCoils:
                // Coil bits are packed eight to a byte, lowest bit first, and only the first
                // Quantity bits are compared, so padding bits in the last byte are ignored. With
                // Quantity 10, bits 0–7 of byte 0 and bits 0–1 of byte 1 are checked.
                if (data.Length != write.Data.Length) return false;
                for (var i = 0; i < write.Quantity; i++)
                    if ((data[i / 8] >> (i % 8) & 1) != (write.Data[i / 8] >> (i % 8) & 1)) return false;
                return true;
            default:
                return false;
        }
    }
}

/// <summary>
/// Maps the outcome of a read to the quality shown beside its values.
/// </summary>
public static class DataQualityClassifier
{
    /// <summary>
    /// Order matters: an error wins over any response, then a device exception reply, and only then
    /// does a missing response count as Invalid.
    /// </summary>
    public static DataQuality FromResult(RequestResult result) =>
        result.Error is { } error ? FromException(error)
        : result.Response is { IsException: true } ? DataQuality.DeviceException
        : result.Response is null ? DataQuality.Invalid
        : DataQuality.Good;

    /// <summary>
    /// Cases are tested top to bottom, so subclasses follow their base; for example
    /// ArgumentOutOfRangeException lands on Invalid. Any unlisted exception falls back to
    /// ProtocolError.
    /// </summary>
    public static DataQuality FromException(Exception exception) => exception switch
    {
        TimeoutException => DataQuality.Timeout,
        ModbusProtocolException => DataQuality.ProtocolError,
        IOException or SocketException or ObjectDisposedException or UnauthorizedAccessException => DataQuality.Disconnected,
        ArgumentException or FormatException or OverflowException => DataQuality.Invalid,
        _ => DataQuality.ProtocolError
    };
}
