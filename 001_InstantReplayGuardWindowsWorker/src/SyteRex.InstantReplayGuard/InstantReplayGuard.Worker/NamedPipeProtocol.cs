/*
 * Defines the JSON envelope exchanged over the worker's pipes and an in-process fan-out that
 * delivers event envelopes to every connected subscriber. Each subscription owns an unbounded
 * channel; the publisher keeps them in a lock-guarded dictionary keyed by a new Guid and drops any
 * whose channel refuses a write. A subscription is removed either by its own DisposeAsync, which
 * calls back into the publisher, or by a failed publish; both paths complete its channel so a
 * reader sees the end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public sealed record NamedPipeError(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message);

/// <summary>
/// Responses and errors share the type "response" and differ by error being set; events carry a
/// null id, and all four factories stamp ProtocolVersion 1.
/// </summary>
public sealed record NamedPipeEnvelope(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("payload")] JsonNode? Payload,
    [property: JsonPropertyName("error")] NamedPipeError? Error)
{
    public const int ProtocolVersion = 1;
    public const string ResponseType = "response";

    public static NamedPipeEnvelope CreateRequest(string type, string id, JsonNode? payload = null)
    {
        return new NamedPipeEnvelope(ProtocolVersion, type, id, payload, null);
    }

    public static NamedPipeEnvelope CreateResponse(string id, JsonNode? payload = null)
    {
        return new NamedPipeEnvelope(ProtocolVersion, ResponseType, id, payload, null);
    }

    public static NamedPipeEnvelope CreateEvent(string type, JsonNode? payload = null)
    {
        return new NamedPipeEnvelope(ProtocolVersion, type, null, payload, null);
    }

    public static NamedPipeEnvelope CreateError(string? id, string code, string message)
    {
        return new NamedPipeEnvelope(ProtocolVersion, ResponseType, id, null, new NamedPipeError(code, message));
    }
}

public sealed class NamedPipeEventPublisher
{
    private readonly object _gate = new();
    private readonly Dictionary<Guid, NamedPipeEventSubscription> _subscriptions = new();

    public NamedPipeEventSubscription Subscribe()
    {
        var subscription = new NamedPipeEventSubscription(Guid.NewGuid(), RemoveSubscription);
        lock (_gate)
        {
            _subscriptions[subscription.Id] = subscription;
        }

        return subscription;
    }

    /// <summary>
    /// Subscribers are copied under the lock so the awaits run outside it; a subscription added or
    /// removed during a publish affects only the next one.
    /// </summary>
    public async Task PublishAsync(NamedPipeEnvelope envelope, CancellationToken cancellationToken = default)
    {
        NamedPipeEventSubscription[] subscriptions;
        lock (_gate)
        {
            subscriptions = _subscriptions.Values.ToArray();
        }

        foreach (var subscription in subscriptions)
        {
            if (!await subscription.PublishAsync(envelope, cancellationToken))
            {
                RemoveSubscription(subscription.Id);
            }
        }
    }

    /// <summary>
    /// An id that is not present, such as on a second dispose, leaves subscription null and does
    /// nothing.
    /// </summary>
    private void RemoveSubscription(Guid id)
    {
        NamedPipeEventSubscription? subscription = null;
        lock (_gate)
        {
            if (_subscriptions.TryGetValue(id, out subscription))
            {
                _subscriptions.Remove(id);
            }
        }

        subscription?.Complete();
    }
}

public sealed class NamedPipeEventSubscription : IAsyncDisposable
{
    private readonly System.Threading.Channels.Channel<NamedPipeEnvelope> _channel;
    private readonly Action<Guid> _disposeAction;
    private int _disposed;

    internal NamedPipeEventSubscription(Guid id, Action<Guid> disposeAction)
    {
        Id = id;
        _disposeAction = disposeAction;
        // Unbounded, so WriteAsync does not wait for a slow reader to catch up; undelivered
        // envelopes remain queued in memory.
        _channel = System.Threading.Channels.Channel.CreateUnbounded<NamedPipeEnvelope>(new System.Threading.Channels.UnboundedChannelOptions
        {
            SingleReader = false,
            SingleWriter = false
        });
    }

    internal Guid Id { get; }

    public System.Threading.Channels.ChannelReader<NamedPipeEnvelope> Reader => _channel.Reader;

    /// <summary>
    /// Returns false once completed, or if the writer was closed in between, which tells the
    /// publisher to drop this subscriber.
    /// </summary>
    internal async ValueTask<bool> PublishAsync(NamedPipeEnvelope envelope, CancellationToken cancellationToken)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return false;
        }

        try
        {
            await _channel.Writer.WriteAsync(envelope, cancellationToken);
            return true;
        }
        catch (System.Threading.Channels.ChannelClosedException)
        {
            return false;
        }
    }

    internal void Complete()
    {
        // The exchange lets only the first caller complete the writer, so repeated removal is
        // harmless.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _channel.Writer.TryComplete();
        }
    }

    public ValueTask DisposeAsync()
    {
        _disposeAction(Id);
        return ValueTask.CompletedTask;
    }
}
