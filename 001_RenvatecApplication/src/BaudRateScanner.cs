/*
 * Probes candidate baud rates in order, yielding each rate with its evidence once its probe
 * completes.
 */
using System.Runtime.CompilerServices;

namespace Renvatec.Application;

public sealed class BaudRateScanner
{
    public async IAsyncEnumerable<(int BaudRate, ScanEvidence Evidence)> ScanAsync(
        IReadOnlyList<int> candidates,
        IBaudRateProbe probe,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The count is taken before duplicates are dropped, so 33 entries fail even if few differ.
        if (candidates.Count is 0 or > 32)
        {
            throw new ArgumentOutOfRangeException(nameof(candidates));
        }

        foreach (var baudRate in candidates.Distinct())
        {
            // This is checked inside the loop, so rates before a bad one are already probed and
            // yielded when it throws.
            if (baudRate is < 300 or > 4_000_000)
            {
                throw new ArgumentOutOfRangeException(nameof(candidates));
            }

            cancellationToken.ThrowIfCancellationRequested();
            yield return (baudRate, await probe.ProbeAsync(baudRate, cancellationToken));
        }
    }
}
