using System.Diagnostics;

namespace ZenreNo.Agent;

/// <summary>Tracking of child processes; this build does nothing with them.</summary>
public static class JobObject
{
    /// <summary>
    /// Empty in this build, so calling it has no effect on the process.
    /// </summary>
    public static void Track(Process p)
    {
    }
}
