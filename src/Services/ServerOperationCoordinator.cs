using System.Collections.Concurrent;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// Lets one operation (start, stop, restart, update, backup...) run per server at a time. A second
/// operation on a busy server is refused with <see cref="ServerOperationBusyException"/>.
/// </summary>
public sealed class ServerOperationCoordinator
{
    private sealed class Operation(string name)
    {
        public string Name { get; } = name;
    }

    private readonly ConcurrentDictionary<string, Operation> _running = new(StringComparer.OrdinalIgnoreCase);

    public async Task RunAsync(ServerInstance server, string operationName, Func<CancellationToken, Task> action, CancellationToken cancellationToken = default)
    {
        var operation = new Operation(operationName);
        if (!_running.TryAdd(server.Id, operation))
        {
            throw new ServerOperationBusyException(server.Id, server.Name, GetCurrentOperation(server.Id) ?? "another operation");
        }

        try
        {
            await action(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Only this operation's own entry is removed: after Clear another one may hold the slot.
            ((ICollection<KeyValuePair<string, Operation>>)_running).Remove(new KeyValuePair<string, Operation>(server.Id, operation));
        }
    }

    public bool IsBusy(string serverId) => _running.ContainsKey(serverId);

    public string? GetCurrentOperation(string serverId) => _running.TryGetValue(serverId, out var operation) ? operation.Name : null;

    public void Clear(string serverId) => _running.TryRemove(serverId, out _);
}

public sealed class ServerOperationBusyException : InvalidOperationException
{
    public ServerOperationBusyException(string serverId, string serverName, string operationName)
        : base($"{serverName} is busy with: {operationName}")
    {
        ServerId = serverId;
        OperationName = operationName;
    }

    public string ServerId { get; }

    public string OperationName { get; }
}
