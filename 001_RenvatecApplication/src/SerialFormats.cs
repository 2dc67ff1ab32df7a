/*
 * Enumerates Modbus wire framing, serial payload formats and the modes for matching serial data.
 */
using System.Text;
using Renvatec.Domain;

namespace Renvatec.Application;

public enum ModbusWireFormat
{
    Rtu,
    Ascii
}

public enum SerialPayloadFormat
{
    Hex,
    Ascii,
    Mixed
}

public enum SerialMatchMode
{
    Exact,
    Prefix,
    Contains,
    Masked
}
