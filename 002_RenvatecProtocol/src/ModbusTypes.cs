/*
 * Enumerations shared by the protocol code: Modbus function and exception codes carrying their
 * wire byte values, the four register byte orders, and the numeric types a point value can be
 * shown as.
 */
namespace Renvatec.Protocol;

public enum ModbusFunction : byte
{
    ReadCoils = 0x01,
    ReadDiscreteInputs = 0x02,
    ReadHoldingRegisters = 0x03,
    ReadInputRegisters = 0x04,
    WriteSingleCoil = 0x05,
    WriteSingleRegister = 0x06,
    WriteMultipleCoils = 0x0F,
    WriteMultipleRegisters = 0x10,
}

public enum ModbusExceptionCode : byte
{
    IllegalFunction = 0x01,
    IllegalDataAddress = 0x02,
    IllegalDataValue = 0x03,
    ServerDeviceFailure = 0x04,
    Acknowledge = 0x05,
    ServerDeviceBusy = 0x06,
    MemoryParityError = 0x08,
    GatewayPathUnavailable = 0x0A,
    GatewayTargetFailedToRespond = 0x0B,
}

/// <summary>
/// Each letter names one byte of a value as the device sends it; PointValueCodec and RegisterCodec
/// turn these names into byte permutations.
/// </summary>
public enum ByteOrder
{
    Abcd,
    Badc,
    Cdab,
    Dcba,
}

public enum DisplayDataType
{
    UInt16,
    Int16,
    UInt32,
    Int32,
    Float32,
    UInt64,
    Int64,
    Float64,
}
