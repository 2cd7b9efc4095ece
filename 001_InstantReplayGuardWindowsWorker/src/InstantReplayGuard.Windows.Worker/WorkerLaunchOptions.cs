/*
 * Reads both pipe names from the argument array: each flag takes the next argument as its value,
 * unknown arguments are ignored, a trailing flag with no value is ignored, and a repeated flag
 * keeps its last value.
 */
namespace InstantReplayGuard;

internal sealed record WorkerLaunchOptions(string? RequestPipeName, string? EventPipeName)
{
    public bool HasRequiredPipes => !string.IsNullOrWhiteSpace(RequestPipeName) && !string.IsNullOrWhiteSpace(EventPipeName);

    public static WorkerLaunchOptions Parse(string[] args)
    {
        string? requestPipeName = null;
        string? eventPipeName = null;

        for (var index = 0; index < args.Length; index++)
        {
            var current = args[index];
            switch (current)
            {
                case "--request-pipe":
                    if (index + 1 < args.Length)
                    {
                        // Taken as is, so "--request-pipe --event-pipe x" sets the request name to
                        // "--event-pipe" and leaves the event name null.
                        requestPipeName = args[index + 1];
                        index++;
                    }
                    break;
                case "--event-pipe":
                    if (index + 1 < args.Length)
                    {
                        eventPipeName = args[index + 1];
                        index++;
                    }
                    break;
            }
        }

        return new WorkerLaunchOptions(requestPipeName, eventPipeName);
    }
}
