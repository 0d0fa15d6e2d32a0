/*
 * Registers the module's settings, session and save-data types and exposes them through typed
 * static accessors. It attaches and detaches the hooks of the other feature classes. It also adds
 * behavior tied to two specific map SIDs.
 */
using System;

namespace Celeste.Mod.Zallerix;

public class Main : EverestModule
{
    public static Main Instance;

    public override Type SettingsType => typeof(GrimSettings);
    public static GrimSettings Settings => (GrimSettings) Instance._Settings;

    public override Type SessionType => typeof(GrimSession);
    public static GrimSession Session => (GrimSession) Instance._Session;

    public override Type SaveDataType => typeof(GrimSaveData);
    public static GrimSaveData SaveData => (GrimSaveData) Instance._SaveData;
    

    public Main()
    {
        // The typed static accessors read through this instance, so they only work once the module
        // has been constructed.
        Instance = this;
    }

    public static void Log(string arg)
    {
        Logger.Log("6Grim", arg);
    }
    
    public override void Load()
    {
        // Lets verbose messages under this module's log tag through.
        Logger.SetLogLevel("6Grim", LogLevel.Verbose);
        Hint                .Load();
        Hook                .Load();
        Boss                .Load();
        TimerFlag           .Load();
        
        Everest.Events.Level.OnLoadLevel        += OnLoadLevel;
        On.Celeste.Strawberry.OnAnimate         += OnStrawberryAnimate;
    }
    
    public override void Unload()
    {
        Hint                .Unload();
        Hook                .Unload();
        Boss                .Unload();
        TimerFlag           .Unload();
        
        Everest.Events.Level.OnLoadLevel        -= OnLoadLevel;
        On.Celeste.Strawberry.OnAnimate         -= OnStrawberryAnimate;
    }
    
    static void OnLoadLevel(Level level, Player.IntroTypes playerIntro, bool isFromLoader)
    {
        // Grapple is switched on for the session whenever a level of this one map loads.
        if (level.Session.Area.GetSID()         == "Tordemex/sides/7")
            Session.EnableGrapple = true;
    }


    static void OnStrawberryAnimate(On.Celeste.Strawberry.orig_OnAnimate orig, Strawberry berry, string id)
    {
        Level level = berry.SceneAs<Level>();
        // For a golden berry in this map, the original animation handler is never called. Instead,
        // reaching frame 30 only starts the light tween and a displacement burst.
        if (berry.Golden && level.Session.Area.GetSID() == "Tordemex/sides/6")
        {
            if (berry.sprite.CurrentAnimationFrame == 30)
            {
                berry.lightTween.Start();
                level.Displacement.AddBurst(berry.Position, 0.6f, 4f, 28f, 0.2f);
            }
        }
        else
            orig(berry, id);
    }
}
