namespace RiseTemp.Shared;

/// <summary>Pause/resume protocol (pause the sensor via driver so an external program can use it).</summary>
public static class PipeProtocol
{
    /// <summary>
    /// Driver and clients must use identical pipe name and command strings.
    /// </summary>
    public const string Name = "RiseTempDriver";
    public const string Pause = "pause";
    public const string Resume = "resume";
}
