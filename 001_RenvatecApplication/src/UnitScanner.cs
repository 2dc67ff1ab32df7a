using System.Runtime.CompilerServices;
using Renvatec.Domain;

namespace Renvatec.Application;

/// <summary>
/// Sends the probe read to each unit id in turn and reports who answered. A device exception still
/// counts as an answer: the unit is there, it only refused the probe.
/// </summary>
public sealed class UnitScanner(IModbusSession session)
{
    public async IAsyncEnumerable<ScanEvidence> ScanAsync(byte first, byte last, ScanProbeDefinition probe, TimeSpan delay,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(probe);
        if (first is < 1 or > 247 || last < first || last > 247) throw new ArgumentOutOfRangeException(nameof(last));
        for (var unitId = first; unitId <= last; unitId++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The delay separates requests on the wire; none is kept before the first.
            if (unitId > first && delay > TimeSpan.Zero) await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            yield return await ProbeAsync(session, unitId, probe, cancellationToken).ConfigureAwait(false);
            if (unitId == byte.MaxValue) yield break;
        }
    }

    internal static async Task<ScanEvidence> ProbeAsync(IModbusSession session, byte unitId, ScanProbeDefinition probe, CancellationToken cancellationToken)
    {
        var result = await session.ExecuteAsync(probe.CreateRequest(unitId), RequestPriority.Scan, cancellationToken).ConfigureAwait(false);
        var detail = result.Error?.Message ?? (result.Response?.Exception is { } exception ? "异常响应 " + exception : "正常响应");
        return new ScanEvidence(unitId, result.Response is not null, result.Response?.Exception, result.Elapsed, detail);
    }
}
