/*
 * Request and response records passed to and from ModbusCodec, and the exception it throws for
 * frames it rejects.
 */
namespace Renvatec.Protocol;

public sealed record ModbusRequest(byte UnitId, ModbusFunction Function, ushort Address, ushort Quantity, byte[] Data)
{
    public bool IsWrite => Function is ModbusFunction.WriteSingleCoil or ModbusFunction.WriteSingleRegister or ModbusFunction.WriteMultipleCoils or ModbusFunction.WriteMultipleRegisters;
}

/// <summary>
/// Exception is set only for a device exception reply, and Data is then empty.
/// </summary>
public sealed record ModbusResponse(byte UnitId, ModbusFunction Function, byte[] Data, ModbusExceptionCode? Exception = null)
{
    public bool IsException => Exception.HasValue;
}

public sealed class ModbusProtocolException : Exception
{
    public ModbusProtocolException(string message) : base(message)
    {
    }
}
