/*
 * Records one scanned address's outcome, with its value or Modbus exception when present, plus
 * per-request scan progress.
 */
using Renvatec.Protocol;

namespace Renvatec.Application;

public sealed record RegisterScanEvidence(
    ushort Address,
    RegisterScanStatus Status,
    ushort? Value,
    ModbusExceptionCode? Exception,
    string Detail,
    TimeSpan ResponseTime,
    DateTimeOffset Timestamp);

public sealed record RegisterScanProgress(
    int RequestsSent,
    ushort Address,
    ushort Quantity,
    int SplitDepth);
