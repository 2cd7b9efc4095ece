/*
 * Parses the pipe names, starts the host, and, if both names are present, runs the pipe server
 * until the host begins stopping, then disposes the server and the host in that order. If either
 * name is missing, it prints an error and exits with code 1, after the host was already started.
 */
namespace InstantReplayGuard;

internal class Program
{
    static async Task Main(string[] args)
    {
        var launchOptions = WorkerLaunchOptions.Parse(args);
        var host = WorkerHostFactory.Create();
        try
        {
            await host.StartAsync();
            if (launchOptions.HasRequiredPipes)
            {
                var workerServer = host.GetRequiredService<NamedPipeWorkerServerFactory>()
                    .Create(launchOptions.RequestPipeName!, launchOptions.EventPipeName!);

                try
                {
                    await workerServer.StartAsync();
                    // SuppressThrowing turns the ApplicationStopping cancellation into normal
                    // completion, so shutdown falls through to disposal.
                    await Task.Delay(Timeout.InfiniteTimeSpan, host.GetRequiredService<Microsoft.Extensions.Hosting.IHostApplicationLifetime>().ApplicationStopping).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
                }
                finally
                {
                    await workerServer.DisposeAsync();
                }
            }
            else
            {
                Console.Error.WriteLine("Instant Replay Guard worker requires both --request-pipe and --event-pipe.");
                Environment.ExitCode = 1;
                return;
            }
        }
        finally
        {
            await host.DisposeAsync();
        }
    }
}
