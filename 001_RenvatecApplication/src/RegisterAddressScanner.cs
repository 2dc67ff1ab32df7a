/*
 * Scans a span of Modbus registers over an IModbusSession and streams one evidence record per
 * address. ScanAsync walks the span in batches. Each batch goes to a local recursive probe, which
 * retries transient failures and decodes a successful reply into per-register values. When a batch
 * is refused with IllegalDataAddress, the probe halves it until the unreadable addresses are
 * isolated. A request counter shared by every probe drives the pacing delay and the progress
 * reports. An IllegalFunction reply ends the whole scan. RegisterTaskRangePlanner separately cuts
 * a range into chunks of at most 125 registers, the Modbus read limit.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using Renvatec.Domain;
using Renvatec.Protocol;

namespace Renvatec.Application;

public sealed record RegisterAddressRange(ushort StartAddress, ushort Quantity);

public static class RegisterTaskRangePlanner
{
    public static IReadOnlyList<RegisterAddressRange> Split(ushort startAddress, int quantity,
        ushort maximumQuantity = 125)
    {
        // Rejects ranges that would run past the last address, e.g. start 65530 with quantity 7
        // ends at 65536.
        if (quantity <= 0 || (long)startAddress + quantity - 1 > ushort.MaxValue) throw new ArgumentOutOfRangeException(nameof(quantity));
        // A zero chunk size would keep remaining unchanged and loop forever.
        if (maximumQuantity is > 125 or 0) throw new ArgumentOutOfRangeException(nameof(maximumQuantity));
        var ranges = new List<RegisterAddressRange>();
        // Held as int so that stepping past 65535 after the final chunk cannot wrap back to zero.
        var address = (int)startAddress;
        var remaining = quantity;
        while (remaining > 0)
        {
            // Split(100, 300) yields (100,125), (225,125), (350,50).
            var chunk = (ushort)Math.Min(maximumQuantity, remaining);
            ranges.Add(new((ushort)address, chunk));
            address += chunk;
            remaining -= chunk;
        }
        return ranges;
    }
}

public sealed class RegisterAddressScanner(IModbusSession session)
{
    public async IAsyncEnumerable<RegisterScanEvidence> ScanAsync(RegisterScanDefinition definition,
        [EnumeratorCancellation] CancellationToken cancellationToken, IProgress<RegisterScanProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(definition);
        definition.Validate();
        var requestCount = 0;
        // Held as int so that an EndAddress of 65535 still ends the loop instead of wrapping
        // around.
        var address = (int)definition.StartAddress;
        while (address <= definition.EndAddress)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // With BatchSize 50 and addresses 0 to 119, batches are 50, 50 and 20.
            var quantity = (ushort)Math.Min(definition.BatchSize, definition.EndAddress - address + 1);
            BlockScanResult block = await ProbeBlockAsync((ushort)address, quantity, splitDepth: 0);
            foreach (var evidence in block.Evidence) yield return evidence;
            // Only an IllegalFunction result sets StopScan, and the remaining addresses are then
            // never probed.
            if (block.StopScan) yield break;
            address += quantity;
        }

        async Task<BlockScanResult> ProbeBlockAsync(ushort address, ushort quantity, int splitDepth)
        {
            var request = ModbusCodec.CreateRead(definition.UnitId, definition.Function, address, quantity);
            RequestResult result = null!;
            // At most RetryCount + 1 attempts are made, and result keeps the last attempt's
            // outcome.
            for (var attempt = 0; attempt <= definition.RetryCount; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // requestCount spans the whole scan, including retries and split probes, so only
                // the very first request skips the interval.
                if (requestCount++ > 0 && definition.RequestInterval > TimeSpan.Zero)
                    await Task.Delay(definition.RequestInterval, cancellationToken);
                progress?.Report(new(requestCount, address, quantity, splitDepth));
                result = await session.ExecuteAsync(request, RequestPriority.Scan, cancellationToken);
                if (!ShouldRetry(result) || attempt == definition.RetryCount) break;
            }
            // One timestamp is shared by every record of the block.
            var at = DateTimeOffset.Now;
            var response = result.Response;
            if (response is { IsException: false })
            {
                // Each register takes two bytes, and a length mismatch marks the whole block
                // ProtocolError without splitting it.
                if (response.Data.Length != quantity * 2) return Block(RegisterScanStatus.ProtocolError,
                    default, $"Register response contains {response.Data.Length} bytes; expected {quantity * 2}.", result.Elapsed, at);
                var evidence = new List<RegisterScanEvidence>(quantity);
                for (var i = 0; i < quantity; i++)
                {
                    var value = BinaryPrimitives.ReadUInt16BigEndian(response.Data.AsSpan(i * 2, 2));
                    evidence.Add(new((ushort)(address + i), RegisterScanStatus.Readable, value, null, "Readable", result.Elapsed, at));
                }
                return new(evidence, false);
            }
            var exception = result.Response?.Exception;
            // The block is split in halves, e.g. 5 becomes 2 and 3. Recursion stops at single
            // addresses, which then fall through to IllegalAddress.
            if (exception == ModbusExceptionCode.IllegalDataAddress && quantity > 1)
            {
                var leftQuantity = (ushort)(quantity / 2);
                var rightQuantity = (ushort)(quantity - leftQuantity);
                var left = await ProbeBlockAsync(address, leftQuantity, splitDepth + 1);
                // If the left half stopped the scan, the right half is not requested.
                if (left.StopScan) return left;
                var right = await ProbeBlockAsync((ushort)(address + leftQuantity), rightQuantity, splitDepth + 1);
                return new([.. left.Evidence, .. right.Evidence], right.StopScan);
            }
            // Timeout is chosen only when the device returned no exception code and the transport
            // error was a timeout or cancellation.
            var status = exception switch
            {
                ModbusExceptionCode.IllegalFunction => RegisterScanStatus.Unsupported,
                ModbusExceptionCode.IllegalDataAddress => RegisterScanStatus.IllegalAddress,
                _ when result.Error is TimeoutException or TaskCanceledException => RegisterScanStatus.Timeout,
                _ => RegisterScanStatus.CommunicationError
            };
            // The detail text prefers the transport error message, then the exception code name,
            // then "No response".
            return Block(status, exception, result.Error?.Message ?? exception?.ToString() ?? "No response",
                result.Elapsed, at, stop: status == RegisterScanStatus.Unsupported);

            // Gives every address in the block the same failure status and detail.
            BlockScanResult Block(RegisterScanStatus status, ModbusExceptionCode? exception, string detail,
                TimeSpan elapsed, DateTimeOffset at, bool stop = false)
            {
                var evidence = new List<RegisterScanEvidence>(quantity);
                for (var i = 0; i < quantity; i++)
                    evidence.Add(new((ushort)(address + i), status, null, exception, detail, elapsed, at));
                return new(evidence, stop);
            }
        }
    }

    /// <summary>
    /// Retries transport errors and the Acknowledge and ServerDeviceBusy exceptions, and hands any
    /// other exception code straight back.
    /// </summary>
    private static bool ShouldRetry(RequestResult result) => result.Error is not null
        || result.Response?.Exception is ModbusExceptionCode.Acknowledge or ModbusExceptionCode.ServerDeviceBusy;

    private sealed record BlockScanResult(IReadOnlyList<RegisterScanEvidence> Evidence, bool StopScan);
}
