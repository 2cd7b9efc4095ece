/*
 * Serves two named pipes. On the request pipe each client sends newline-delimited JSON envelopes
 * and gets one JSON line back per request. The out-only event pipe streams event pump messages to
 * each client. StartAsync launches one accept loop per pipe on a shared linked cancellation
 * source, and each accepted connection goes to its own background task, so many clients are served
 * at once. DisposeAsync cancels that source and waits for both accept loops, but it does not await
 * the per-client tasks.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace InstantReplayGuard;

internal sealed class NamedPipeWorkerServer : IAsyncDisposable
{
    private readonly string _requestPipeName;
    private readonly string _eventPipeName;
    private readonly DesktopWorkerCommandHandler _commandHandler;
    private readonly DesktopWorkerEventPump _eventPump;
    private readonly ILogger<NamedPipeWorkerServer> _logger;
    private readonly object _gate = new();

    /// <summary>
    /// Null means not started or already disposed; a non-null value makes a repeat StartAsync
    /// return early, so loops and pump start only once.
    /// </summary>
    private CancellationTokenSource? _loopCts;
    private Task? _requestLoopTask;
    private Task? _eventLoopTask;

    public NamedPipeWorkerServer(
        string requestPipeName,
        string eventPipeName,
        DesktopWorkerCommandHandler commandHandler,
        DesktopWorkerEventPump eventPump,
        ILogger<NamedPipeWorkerServer> logger)
    {
        _requestPipeName = requestPipeName;
        _eventPipeName = eventPipeName;
        _commandHandler = commandHandler;
        _eventPump = eventPump;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            if (_loopCts is not null)
            {
                return;
            }

            // Linked to the caller's token, so either cancelling that token or disposing stops
            // both loops; Task.Run gets CancellationToken.None so the loops always start and
            // handle cancellation themselves.
            _loopCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var loopToken = _loopCts.Token;
            _requestLoopTask = Task.Run(() => RunRequestLoopAsync(loopToken), CancellationToken.None);
            _eventLoopTask = Task.Run(() => RunEventLoopAsync(loopToken), CancellationToken.None);
        }

        // Runs outside the lock and gets the caller's token, not the linked one.
        await _eventPump.StartAsync(cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        Task? requestLoopTask;
        Task? eventLoopTask;
        CancellationTokenSource? loopCts;

        lock (_gate)
        {
            // Fields are captured and cleared under the lock, so a second DisposeAsync finds nulls
            // and does nothing.
            loopCts = _loopCts;
            requestLoopTask = _requestLoopTask;
            eventLoopTask = _eventLoopTask;
            _loopCts = null;
            _requestLoopTask = null;
            _eventLoopTask = null;
        }

        if (loopCts is not null)
        {
            // Cancelling before awaiting releases WaitForConnectionAsync; without it the awaits
            // below would block until some client connected.
            loopCts.Cancel();
            loopCts.Dispose();
        }

        await AwaitLoopAsync(requestLoopTask);
        await AwaitLoopAsync(eventLoopTask);
    }

    private async Task RunRequestLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            try
            {
                server = CreatePipeServer(_requestPipeName, PipeDirection.InOut);
                // A fresh instance each iteration, because a connected one now belongs to its
                // client task and the loop goes straight back to accepting.
                await server.WaitForConnectionAsync(cancellationToken);
                _ = Task.Run(() => HandleRequestClientAsync(server, cancellationToken), CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
                server?.Dispose();
                break;
            }
            catch (Exception exception)
            {
                server?.Dispose();
                _logger.LogWarning(exception, "Named pipe request loop faulted.");
                // Pauses 250 ms after an unexpected failure to avoid a tight retry loop;
                // cancellation during the pause ends the task with OperationCanceledException,
                // which AwaitLoopAsync swallows.
                await Task.Delay(250, cancellationToken);
            }
        }
    }

    private async Task RunEventLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            try
            {
                server = CreatePipeServer(_eventPipeName, PipeDirection.Out);
                await server.WaitForConnectionAsync(cancellationToken);
                _ = Task.Run(() => HandleEventClientAsync(server, cancellationToken), CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
                server?.Dispose();
                break;
            }
            catch (Exception exception)
            {
                server?.Dispose();
                _logger.LogWarning(exception, "Named pipe event loop faulted.");
                await Task.Delay(250, cancellationToken);
            }
        }
    }

    private async Task HandleRequestClientAsync(NamedPipeServerStream server, CancellationToken cancellationToken)
    {
        await using var stream = server;
        // No byte-order-mark detection on read, and UTF8Encoding(false) on write emits no BOM, so
        // a client's first line is plain JSON.
        using var reader = new StreamReader(stream, Encoding.UTF8, false, leaveOpen: true);
        using var writer = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true)
        {
            AutoFlush = true
        };

        // Reads one line, answers with exactly one line, and repeats until the client closes
        // (null), the pipe breaks (IOException) or cancellation.
        while (!cancellationToken.IsCancellationRequested && stream.IsConnected)
        {
            string? line;
            try
            {
                line = await reader.ReadLineAsync();
            }
            catch (IOException)
            {
                break;
            }

            if (line is null)
            {
                break;
            }

            NamedPipeEnvelope response;
            NamedPipeEnvelope? request = null;
            try
            {
                // A literal JSON null yields null and is answered as invalid-request; an empty or
                // malformed line throws JsonException instead.
                request = JsonSerializer.Deserialize<NamedPipeEnvelope>(line, OverlayStateStore.IpcJsonOptions);
                if (request is null)
                {
                    response = NamedPipeEnvelope.CreateError(null, "invalid-request", "The pipe request was empty.");
                }
                else
                {
                    response = await _commandHandler.HandleAsync(request, cancellationToken);
                }
            }
            catch (JsonException)
            {
                // request is non-null here only if parsing succeeded and the handler itself threw,
                // so only then is the id echoed.
                response = NamedPipeEnvelope.CreateError(request?.Id, "invalid-json", "The pipe request payload was invalid JSON.");
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Named pipe request handling failed.");
                // Other handler failures are logged and become an error envelope, keeping the
                // connection open for further requests.
                response = NamedPipeEnvelope.CreateError(request?.Id, "request-failed", "The worker could not handle the pipe request.");
            }

            try
            {
                await writer.WriteLineAsync(JsonSerializer.Serialize(response, OverlayStateStore.IpcJsonOptions));
            }
            catch (IOException)
            {
                break;
            }
        }
    }

    private async Task HandleEventClientAsync(NamedPipeServerStream server, CancellationToken cancellationToken)
    {
        await using var stream = server;
        using var writer = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true)
        {
            AutoFlush = true
        };

        // Each event client gets its own subscription, disposed when the session ends and before
        // the writer and stream.
        await using var subscription = await _eventPump.ConnectAsync(cancellationToken);

        try
        {
            // Ends when the subscription's channel completes; cancellation or a disconnected
            // client ends the session without logging.
            await foreach (var message in subscription.Reader.ReadAllAsync(cancellationToken))
            {
                await writer.WriteLineAsync(JsonSerializer.Serialize(message, OverlayStateStore.IpcJsonOptions));
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (IOException)
        {
        }
    }

    private static NamedPipeServerStream CreatePipeServer(string pipeName, PipeDirection direction)
    {
        // MaxAllowedServerInstances lets the loop open a new instance while earlier ones still
        // serve clients; access options come from NamedPipeSecurityPolicy.
        return new NamedPipeServerStream(
            pipeName,
            direction,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            NamedPipeSecurityPolicy.CreateServerPipeOptions());
    }

    private static async Task AwaitLoopAsync(Task? loopTask)
    {
        if (loopTask is null)
        {
            return;
        }

        try
        {
            // Only cancellation is swallowed; any other loop fault reaches the disposer.
            await loopTask;
        }
        catch (OperationCanceledException)
        {
        }
    }
}
