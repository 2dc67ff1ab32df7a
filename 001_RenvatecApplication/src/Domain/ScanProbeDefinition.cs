using Renvatec.Protocol;

namespace Renvatec.Domain;

/// <summary>
/// The read sent to each candidate unit during a bus scan.
/// </summary>
public sealed record ScanProbeDefinition(ModbusFunction Function, ushort Address, ushort Quantity)
{
    /// <summary>
    /// ModbusCodec checks the function and quantity; the end address must also stay within 65535.
    /// </summary>
    public ModbusRequest CreateRequest(byte unitId)
    {
        if (Address + Quantity - 1 > ushort.MaxValue) throw new ArgumentOutOfRangeException(nameof(Quantity));
        return ModbusCodec.CreateRead(unitId, Function, Address, Quantity);
    }
}
