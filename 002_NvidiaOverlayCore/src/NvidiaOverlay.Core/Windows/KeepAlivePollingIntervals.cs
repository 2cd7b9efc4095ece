/// <summary>
/// Snaps a poll interval to a supported value. Values at or below 2 become 2, exact matches are
/// kept, and anything else goes to the nearest entry. Ties go to the smaller entry because only a
/// strictly smaller distance replaces the current choice. For example, 7 becomes 5, 45 becomes 30
/// and 1000 becomes 60.
/// </summary>
internal static class KeepAlivePollingIntervals
{
    public static readonly int[] Supported = { 2, 5, 10, 15, 30, 60 };
    public const int Default = 2;

    public static int Normalize(int seconds)
    {
        if (seconds <= Supported[0])
        {
            return Supported[0];
        }

        for (var index = 0; index < Supported.Length; index++)
        {
            if (Supported[index] == seconds)
            {
                return seconds;
            }
        }

        var nearest = Supported[0];
        var nearestDistance = Math.Abs(seconds - nearest);
        for (var index = 1; index < Supported.Length; index++)
        {
            var distance = Math.Abs(seconds - Supported[index]);
            if (distance < nearestDistance)
            {
                nearest = Supported[index];
                nearestDistance = distance;
            }
        }

        return nearest;
    }
}
