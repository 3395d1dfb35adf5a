namespace MW2.Shell;

/// <summary>The shell's window messages that screens test for or post by name.</summary>
public static class Mw2Ev
{
    /// <summary>The idle pass each frame hands the screen when no hot key or message is due.</summary>
    public const uint Tick = 0xC004;

    /// <summary>Opens the launch window and flies the mission (WindowProc's 0xC011 case).</summary>
    public const uint LaunchMission = 0xC011;

    /// <summary>Sent with every message the briefing posts on leaving: the briefing's own
    /// screen message.</summary>
    public const uint BriefingDone = 0xC012;

    /// <summary>"MERCS" typed on the briefing: the screen that takes no hot keys and has no
    /// WindowProc case, so it logs and returns to the main menu.</summary>
    public const uint ShipViewerCheat = 0xC02D;
}
