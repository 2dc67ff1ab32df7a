/*
 * Immutable record of one unit's response, Modbus exception, timing and detail.
 */
using Renvatec.Protocol;

namespace Renvatec.Application;

public sealed record ScanEvidence(
    byte UnitId,
    bool Responded,
    ModbusExceptionCode? Exception,
    TimeSpan ResponseTime,
    string Detail);
