/*
 * Gives milliseconds since first use from a Stopwatch, which wall-clock changes do not affect.
 */
using System.Diagnostics;

internal static class MonotonicClock
{
    private static readonly Stopwatch stopwatch = Stopwatch.StartNew();

    public static long GetElapsedMilliseconds()
    {
        return stopwatch.ElapsedMilliseconds;
    }
}
