/*
 * Declares a Modbus session that connects, runs requests at a given priority and forwards observed
 * traffic frames, plus the possible outcomes of adding a request to a queue.
 */
using System.Threading.Channels;
using Renvatec.Domain;
using Renvatec.Protocol;

namespace Renvatec.Application;

public interface IModbusSession : IAsyncDisposable
{
    event Action<TrafficFrame>? TrafficObserved;
    bool IsConnected { get; }
    Task ConnectAsync(CancellationToken cancellationToken);
    Task<RequestResult> ExecuteAsync(ModbusRequest request, RequestPriority priority, CancellationToken cancellationToken);
}

internal enum QueueEnqueueResult
{
    Added,
    Full,
    PriorityLimitReached,
    Completed
}
