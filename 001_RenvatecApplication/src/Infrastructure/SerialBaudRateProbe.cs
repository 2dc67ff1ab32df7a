using Renvatec.Application;
using Renvatec.Domain;

namespace Renvatec.Infrastructure;

/// <summary>
/// Tries one set of serial parameters: opens the line, scans the unit range with the probe read and
/// counts the settings as answered only when the first unit that answers does so on every one of
/// the confirmation attempts.
/// </summary>
public sealed class SerialBaudRateProbe(
    Func<int, SerialConnectionDefinition> definitionFactory,
    byte first,
    byte last,
    ScanProbeDefinition probe,
    TimeSpan delay,
    int attempts,
    ModbusWireFormat format) : IBaudRateProbe
{
    public async Task<ScanEvidence> ProbeAsync(int baudRate, CancellationToken cancellationToken)
    {
        var definition = definitionFactory(baudRate);
        await using IModbusSession session = format == ModbusWireFormat.Ascii
            ? new ModbusEncodedSession(new SerialAsciiTransport(definition), definition.EffectiveResponseTimeout, ModbusWireFormat.Ascii, "ASCII")
            : new ModbusRtuSession(new SerialRtuTransport(definition), definition.EffectiveResponseTimeout);
        await session.ConnectAsync(cancellationToken).ConfigureAwait(false);
        ScanEvidence? lastEvidence = null;
        await foreach (var evidence in new UnitScanner(session).ScanAsync(first, last, probe, delay, cancellationToken).ConfigureAwait(false))
        {
            lastEvidence = evidence;
            if (!evidence.Responded) continue;
            var confirmed = evidence;
            for (var attempt = 2; attempt <= attempts && confirmed.Responded; attempt++)
            {
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                confirmed = await UnitScanner.ProbeAsync(session, evidence.UnitId, probe, cancellationToken).ConfigureAwait(false);
            }
            return confirmed.Responded
                ? confirmed with { Detail = $"从站 {evidence.UnitId} 连续 {attempts} 次响应：{confirmed.Detail}" }
                : confirmed;
        }
        return lastEvidence is null
            ? new ScanEvidence(first, false, null, TimeSpan.Zero, "没有探测任何从站")
            : lastEvidence with { Detail = $"从站 {first}..{last} 均无响应：{lastEvidence.Detail}" };
    }
}
