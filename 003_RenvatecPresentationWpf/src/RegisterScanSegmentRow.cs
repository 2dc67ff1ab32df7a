/*
 * Merges consecutive register-scan results into contiguous address segments for display. From
 * starts a one-address segment, CanAppend tests whether a row continues it, and Append returns an
 * extended copy. Callers therefore fold rows in ascending address order and start a new segment
 * whenever CanAppend fails.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using Renvatec.Application;
using Renvatec.Protocol;

namespace Renvatec.Presentation.Wpf;

public sealed record RegisterScanSegmentRow(
    ModbusFunction FunctionCode,
    string Function,
    ushort StartAddress,
    ushort EndAddress,
    string TraditionalRange,
    RegisterScanStatus StatusCode,
    string Status,
    int Count,
    string Exception,
    string Detail)
{
    /// <summary>
    /// A single address shows as "5" and a span as "5–9".
    /// </summary>
    public string ProtocolRange => StartAddress == EndAddress
        ? StartAddress.ToString()
        : $"{StartAddress}–{EndAddress}";

    /// <summary>
    /// A row joins only if it is the very next address and matches function, status, exception and
    /// detail. The MaxValue check stops a segment from growing past address 65535.
    /// </summary>
    public bool CanAppend(RegisterScanRow row) => EndAddress < ushort.MaxValue
        && row.ProtocolAddress == EndAddress + 1
        && row.FunctionCode == FunctionCode
        && row.StatusCode == StatusCode
        && row.Exception == Exception
        && row.Detail == Detail;

    public RegisterScanSegmentRow Append(RegisterScanRow row) => this with
    {
        EndAddress = row.ProtocolAddress,
        TraditionalRange = TraditionalRangeFor(FunctionCode, StartAddress, row.ProtocolAddress),
        Count = Count + 1
    };

    public static RegisterScanSegmentRow From(RegisterScanRow row) => new(row.FunctionCode,
        row.Function,
        row.ProtocolAddress,
        row.ProtocolAddress,
        TraditionalRangeFor(row.FunctionCode, row.ProtocolAddress, row.ProtocolAddress),
        row.StatusCode,
        row.Status,
        1,
        row.Exception,
        row.Detail);

    /// <summary>
    /// Adds a fixed base to the zero-based protocol address: 40001 for holding registers and 30001
    /// for any other function. For example, holding start 0 and end 9 give "40001–40010".
    /// </summary>
    private static string TraditionalRangeFor(ModbusFunction function, ushort start, ushort end)
    {
        var baseAddress = function == ModbusFunction.ReadHoldingRegisters ? 40001 : 30001;
        var first = baseAddress + start;
        var last = baseAddress + end;
        return first == last ? first.ToString(System.Globalization.CultureInfo.InvariantCulture) : $"{first}–{last}";
    }
}
