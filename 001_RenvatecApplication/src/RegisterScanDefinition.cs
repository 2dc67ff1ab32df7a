/*
 * Describes one Modbus register read scan over an inclusive address range. Validate rejects
 * out-of-range settings by throwing ArgumentOutOfRangeException for the first rule that fails.
 */
using Renvatec.Protocol;

namespace Renvatec.Application;

public sealed record RegisterScanDefinition(
    byte UnitId,
    ModbusFunction Function,
    ushort StartAddress,
    ushort EndAddress,
    ushort BatchSize,
    TimeSpan RequestInterval,
    int RetryCount)
{
    /// <summary>
    /// Both ends are inclusive and the arithmetic is in int, so StartAddress 0 with EndAddress
    /// 65535 gives 65536 rather than wrapping.
    /// </summary>
    public int TotalRegisters => EndAddress - StartAddress + 1;

    public void Validate()
    {
        if (UnitId is < 1 or > 247)
        {
            throw new ArgumentOutOfRangeException(nameof(UnitId), "Slave ID must be between 1 and 247.");
        }

        if (Function is not ModbusFunction.ReadHoldingRegisters and not ModbusFunction.ReadInputRegisters)
        {
            throw new ArgumentOutOfRangeException(nameof(Function), "Register scanning only supports function codes 03 and 04.");
        }

        if (EndAddress < StartAddress)
        {
            throw new ArgumentOutOfRangeException(nameof(EndAddress), "The end address cannot be lower than the start address.");
        }

        // 125 is the most registers a single Modbus read request may return.
        if (BatchSize is < 1 or > 125)
        {
            throw new ArgumentOutOfRangeException(nameof(BatchSize), "The batch size must be between 1 and 125.");
        }

        // Both bounds are inclusive, so zero and exactly one minute pass.
        if (RequestInterval < TimeSpan.Zero || RequestInterval > TimeSpan.FromMinutes(1))
        {
            throw new ArgumentOutOfRangeException(nameof(RequestInterval), "The request interval must be between 0 and 60000 ms.");
        }

        if (RetryCount is < 0 or > 10)
        {
            throw new ArgumentOutOfRangeException(nameof(RetryCount), "The retry count must be between 0 and 10.");
        }
    }
}
