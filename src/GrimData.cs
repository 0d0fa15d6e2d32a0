/*
 * Holds the module's user settings, per-session state and per-save data. PBs maps a "SID!room" key
 * to a best time in milliseconds, and PBGhosts maps the same key to a Base64 recording.
 */
using System.Collections.Generic;

namespace Celeste.Mod.Zallerix;

public class GrimSettings : EverestModuleSettings
{
    public bool EnableGrapple { get; set; }
    public bool GrappleAnything { get; set; }
    public QuickRestartModes EnableQuickRestart {get; set; } = QuickRestartModes.TimedRoomsOnly;
    public GhostModes GhostMode { get; set; } = GhostModes.Author;
    
}
public class GrimSession : EverestModuleSession
{
    public bool EnableGrapple {get; set;}

    
}

public class GrimSaveData : EverestModuleSaveData
{
    public Dictionary<string, int> PBs = new();

    public Dictionary<string, string> PBGhosts = new();
}

public enum GhostModes {None, PB, Author}
public enum QuickRestartModes {Off, TimedRoomsOnly, On}
