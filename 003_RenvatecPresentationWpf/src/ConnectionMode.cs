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
    SerialRtu = 1,
    SerialAscii = 2,
    ModbusUdp = 3,
    RtuOverTcp = 4,
    AsciiOverTcp = 5,
    AsciiOverUdp = 6,
}
