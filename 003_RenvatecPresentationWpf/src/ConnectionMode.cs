namespace Renvatec.Presentation.Wpf;

/// <summary>
/// Connection mode for the Connect screen.
/// </summary>
public enum ConnectionMode
{
    /// <summary>
    /// Explicit values keep each mode's number fixed if members get reordered.
    /// </summary>
    ModbusTcp = 0,
    ModbusRtu = 1,
    ModbusAscii = 2,
    ModbusTcpOverUdp = 3,
    ModbusRtuOverTcp = 4,
    ModbusAsciiOverTcp = 5,
    ModbusAsciiOverUdp = 6,
}
