/*
 * Holds items in one first-in, first-out queue per RequestPriority value, under a total capacity
 * shared by all priorities. TryEnqueue adds an item under a lock and releases the semaphore once
 * for it, so the semaphore count follows the stored items. DequeueAsync waits on that semaphore
 * before taking the lock and removing the next item. CompleteAndDrain stops further enqueues and
 * returns whatever was still waiting.
 */
namespace Renvatec.Application;

internal sealed class PriorityRequestQueue<T>
{
    /// <summary>
    /// Each queue is indexed by the priority cast to int, one per enum value.
    /// </summary>
    private readonly Queue<T>[] _queues = Enum.GetValues<RequestPriority>()
        .Select(static _ => new Queue<T>())
        .ToArray();

    private readonly SemaphoreSlim _available = new(0);
    private readonly int _capacity;
    private readonly object _sync = new();
    private int _count;
    private bool _completed;

    public PriorityRequestQueue(int capacity)
    {
        if (capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }

        _capacity = capacity;
    }

    public QueueEnqueueResult TryEnqueue(
        T item,
        RequestPriority priority,
        int? priorityLimit = null)
    {
        lock (_sync)
        {
            if (_completed)
            {
                return QueueEnqueueResult.Completed;
            }

            // The total cap is checked before the per-priority limit, so a full queue reports Full
            // even when that priority is also at its limit.
            if (_count >= _capacity)
            {
                return QueueEnqueueResult.Full;
            }

            if (priorityLimit is not null &&
                _queues[(int)priority].Count >= priorityLimit.Value)
            {
                return QueueEnqueueResult.PriorityLimitReached;
            }

            _queues[(int)priority].Enqueue(item);
            _count++;
            _available.Release();
            return QueueEnqueueResult.Added;
        }
    }

    public async ValueTask<T> DequeueAsync(CancellationToken cancellationToken)
    {
        await _available.WaitAsync(cancellationToken).ConfigureAwait(false);

        lock (_sync)
        {
            // Scans in index order, so a lower-index priority is served before any later one;
            // inside one queue, order is first-in, first-out.
            foreach (var queue in _queues)
            {
                if (queue.Count == 0)
                {
                    continue;
                }

                _count--;
                return queue.Dequeue();
            }
        }

        throw new InvalidOperationException(
            "The queue signal and item count are inconsistent.");
    }

    public IReadOnlyList<T> CompleteAndDrain()
    {
        lock (_sync)
        {
            _completed = true;
            var drained = new List<T>(_count);
            foreach (var queue in _queues)
            {
                while (queue.Count > 0)
                {
                    drained.Add(queue.Dequeue());
                }
            }

            _count = 0;
            return drained;
        }
    }
}
