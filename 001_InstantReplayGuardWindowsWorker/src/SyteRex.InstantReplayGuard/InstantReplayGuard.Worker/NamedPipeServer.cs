/*
 * Sets the options the worker's pipe servers are opened with and builds NamedPipeWorkerServer
 * instances for given request and event pipe names. Every server from one factory shares the same
 * command handler and event pump, each with its own logger.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO.Pipes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using System.Collections.Concurrent;

internal static class NamedPipeSecurityPolicy
{
    public static PipeOptions CreateServerPipeOptions()
    {
        // Asynchronous allows overlapped pipe I/O; CurrentUserOnly restricts connections to the
        // user account running the worker.
        return PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly;
    }
}

internal sealed class NamedPipeWorkerServerFactory
{
    private readonly DesktopWorkerCommandHandler _commandHandler;
    private readonly DesktopWorkerEventPump _eventPump;
    private readonly ILoggerFactory _loggerFactory;

    public NamedPipeWorkerServerFactory(
        DesktopWorkerCommandHandler commandHandler,
        DesktopWorkerEventPump eventPump,
        ILoggerFactory loggerFactory)
    {
        _commandHandler = commandHandler;
        _eventPump = eventPump;
        _loggerFactory = loggerFactory;
    }

    /// <summary>
    /// Each call builds a new server object, but the handler and pump passed in are the single
    /// instances held by this factory.
    /// </summary>
    public NamedPipeWorkerServer Create(string requestPipeName, string eventPipeName)
    {
        return new NamedPipeWorkerServer(
            requestPipeName,
            eventPipeName,
            _commandHandler,
            _eventPump,
            _loggerFactory.CreateLogger<NamedPipeWorkerServer>());
    }
}
