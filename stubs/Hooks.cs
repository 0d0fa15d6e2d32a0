// Stand-in for MMHOOK's On.Celeste hooks: for each hooked method M of a game class X, the
// delegates orig_M and hook_M and the event M. The stand-in's X.M runs through the subscribed
// hooks, the last subscribed outermost and each handed the next one as orig, down to the
// stand-in's own body; with none subscribed its own body runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.Xna.Framework;
using Monocle;
using C = Celeste;

namespace On
{
    static class HookChain
    {
        static readonly Dictionary<(Delegate, Delegate), Delegate> built = new();

        /// <summary>Wraps body in each of hooks' subscribers, in the order they subscribed.</summary>
        public static T Of<T>(Delegate hooks, T body) where T : Delegate
        {
            if (hooks == null)
                return body;
            if (built.TryGetValue((hooks, body), out Delegate chain))
                return (T)chain;
            ParameterExpression[] args = typeof(T).GetMethod("Invoke").GetParameters()
                .Select(parameter => Expression.Parameter(parameter.ParameterType)).ToArray();
            chain = body;
            foreach (Delegate hook in hooks.GetInvocationList())
                chain = Expression.Lambda<T>(Expression.Invoke(Expression.Constant(hook), args.Prepend<Expression>(Expression.Constant(chain))), args).Compile();
            return (T)(built[(hooks, body)] = chain);
        }
    }
}

namespace On.Celeste
{
    public static class Player
    {
        public delegate void orig_Added(C.Player self, Scene scene);
        public delegate void hook_Added(orig_Added orig, C.Player self, Scene scene);
        public static event hook_Added Added;
        internal static orig_Added Run_Added(orig_Added body) => HookChain.Of(Added, body);

        public delegate void orig_NormalBegin(C.Player self);
        public delegate void hook_NormalBegin(orig_NormalBegin orig, C.Player self);
        public static event hook_NormalBegin NormalBegin;
        internal static orig_NormalBegin Run_NormalBegin(orig_NormalBegin body) => HookChain.Of(NormalBegin, body);

        public delegate int orig_NormalUpdate(C.Player self);
        public delegate int hook_NormalUpdate(orig_NormalUpdate orig, C.Player self);
        public static event hook_NormalUpdate NormalUpdate;
        internal static orig_NormalUpdate Run_NormalUpdate(orig_NormalUpdate body) => HookChain.Of(NormalUpdate, body);

        public delegate int orig_DashUpdate(C.Player self);
        public delegate int hook_DashUpdate(orig_DashUpdate orig, C.Player self);
        public static event hook_DashUpdate DashUpdate;
        internal static orig_DashUpdate Run_DashUpdate(orig_DashUpdate body) => HookChain.Of(DashUpdate, body);

        public delegate int orig_SwimUpdate(C.Player self);
        public delegate int hook_SwimUpdate(orig_SwimUpdate orig, C.Player self);
        public static event hook_SwimUpdate SwimUpdate;
        internal static orig_SwimUpdate Run_SwimUpdate(orig_SwimUpdate body) => HookChain.Of(SwimUpdate, body);

        public delegate void orig_UpdateSprite(C.Player self);
        public delegate void hook_UpdateSprite(orig_UpdateSprite orig, C.Player self);
        public static event hook_UpdateSprite UpdateSprite;
        internal static orig_UpdateSprite Run_UpdateSprite(orig_UpdateSprite body) => HookChain.Of(UpdateSprite, body);

        public delegate bool orig_IsRiding_Solid(C.Player self, C.Solid solid);
        public delegate bool hook_IsRiding_Solid(orig_IsRiding_Solid orig, C.Player self, C.Solid solid);
        public static event hook_IsRiding_Solid IsRiding_Solid;
        internal static orig_IsRiding_Solid Run_IsRiding_Solid(orig_IsRiding_Solid body) => HookChain.Of(IsRiding_Solid, body);

        public delegate bool orig_IsRiding_JumpThru(C.Player self, C.JumpThru jumpThru);
        public delegate bool hook_IsRiding_JumpThru(orig_IsRiding_JumpThru orig, C.Player self, C.JumpThru jumpThru);
        public static event hook_IsRiding_JumpThru IsRiding_JumpThru;
        internal static orig_IsRiding_JumpThru Run_IsRiding_JumpThru(orig_IsRiding_JumpThru body) => HookChain.Of(IsRiding_JumpThru, body);

        public delegate void orig_Bounce(C.Player self, float fromY);
        public delegate void hook_Bounce(orig_Bounce orig, C.Player self, float fromY);
        public static event hook_Bounce Bounce;
        internal static orig_Bounce Run_Bounce(orig_Bounce body) => HookChain.Of(Bounce, body);

        public delegate void orig_SuperBounce(C.Player self, float fromY);
        public delegate void hook_SuperBounce(orig_SuperBounce orig, C.Player self, float fromY);
        public static event hook_SuperBounce SuperBounce;
        internal static orig_SuperBounce Run_SuperBounce(orig_SuperBounce body) => HookChain.Of(SuperBounce, body);

        public delegate bool orig_SideBounce(C.Player self, int dir, float fromX, float fromY);
        public delegate bool hook_SideBounce(orig_SideBounce orig, C.Player self, int dir, float fromX, float fromY);
        public static event hook_SideBounce SideBounce;
        internal static orig_SideBounce Run_SideBounce(orig_SideBounce body) => HookChain.Of(SideBounce, body);

        public delegate void orig_Rebound(C.Player self, int direction);
        public delegate void hook_Rebound(orig_Rebound orig, C.Player self, int direction);
        public static event hook_Rebound Rebound;
        internal static orig_Rebound Run_Rebound(orig_Rebound body) => HookChain.Of(Rebound, body);

        public delegate void orig_ReflectBounce(C.Player self, Vector2 direction);
        public delegate void hook_ReflectBounce(orig_ReflectBounce orig, C.Player self, Vector2 direction);
        public static event hook_ReflectBounce ReflectBounce;
        internal static orig_ReflectBounce Run_ReflectBounce(orig_ReflectBounce body) => HookChain.Of(ReflectBounce, body);

        public delegate C.PlayerDeadBody orig_Die(C.Player self, Vector2 direction, bool evenIfInvincible, bool registerInStats);
        public delegate C.PlayerDeadBody hook_Die(orig_Die orig, C.Player self, Vector2 direction, bool evenIfInvincible, bool registerInStats);
        public static event hook_Die Die;
        internal static orig_Die Run_Die(orig_Die body) => HookChain.Of(Die, body);
    }

    public static class Level
    {
        public delegate void orig_Pause(C.Level self, int startIndex, bool minimal, bool quickReset);
        public delegate void hook_Pause(orig_Pause orig, C.Level self, int startIndex, bool minimal, bool quickReset);
        public static event hook_Pause Pause;
        internal static orig_Pause Run_Pause(orig_Pause body) => HookChain.Of(Pause, body);
    }

    public static class Solid
    {
        public delegate C.Player orig_GetPlayerClimbing(C.Solid self);
        public delegate C.Player hook_GetPlayerClimbing(orig_GetPlayerClimbing orig, C.Solid self);
        public static event hook_GetPlayerClimbing GetPlayerClimbing;
        internal static orig_GetPlayerClimbing Run_GetPlayerClimbing(orig_GetPlayerClimbing body) => HookChain.Of(GetPlayerClimbing, body);
    }

    public static class ClimbBlocker
    {
        public delegate bool orig_Check_Scene_Entity(Scene scene, Entity entity);
        public delegate bool hook_Check_Scene_Entity(orig_Check_Scene_Entity orig, Scene scene, Entity entity);
        public static event hook_Check_Scene_Entity Check_Scene_Entity;
        internal static orig_Check_Scene_Entity Run_Check_Scene_Entity(orig_Check_Scene_Entity body) => HookChain.Of(Check_Scene_Entity, body);
    }

    public static class BounceBlock
    {
        public delegate C.Player orig_WindUpPlayerCheck(C.BounceBlock self);
        public delegate C.Player hook_WindUpPlayerCheck(orig_WindUpPlayerCheck orig, C.BounceBlock self);
        public static event hook_WindUpPlayerCheck WindUpPlayerCheck;
        internal static orig_WindUpPlayerCheck Run_WindUpPlayerCheck(orig_WindUpPlayerCheck body) => HookChain.Of(WindUpPlayerCheck, body);
    }

    public static class Cloud
    {
        public delegate void orig_Update(C.Cloud self);
        public delegate void hook_Update(orig_Update orig, C.Cloud self);
        public static event hook_Update Update;
        internal static orig_Update Run_Update(orig_Update body) => HookChain.Of(Update, body);
    }

    public static class Strawberry
    {
        public delegate void orig_OnAnimate(C.Strawberry self, string id);
        public delegate void hook_OnAnimate(orig_OnAnimate orig, C.Strawberry self, string id);
        public static event hook_OnAnimate OnAnimate;
        internal static orig_OnAnimate Run_OnAnimate(orig_OnAnimate body) => HookChain.Of(OnAnimate, body);
    }

    public static class SpeedrunTimerDisplay
    {
        public delegate void orig_Render(C.SpeedrunTimerDisplay self);
        public delegate void hook_Render(orig_Render orig, C.SpeedrunTimerDisplay self);
        public static event hook_Render Render;
        internal static orig_Render Run_Render(orig_Render body) => HookChain.Of(Render, body);
    }

    public static class FinalBoss
    {
        public delegate void orig_StartAttacking(C.FinalBoss self);
        public delegate void hook_StartAttacking(orig_StartAttacking orig, C.FinalBoss self);
        public static event hook_StartAttacking StartAttacking;
        internal static orig_StartAttacking Run_StartAttacking(orig_StartAttacking body) => HookChain.Of(StartAttacking, body);

        public delegate void orig_OnPlayer(C.FinalBoss self, C.Player player);
        public delegate void hook_OnPlayer(orig_OnPlayer orig, C.FinalBoss self, C.Player player);
        public static event hook_OnPlayer OnPlayer;
        internal static orig_OnPlayer Run_OnPlayer(orig_OnPlayer body) => HookChain.Of(OnPlayer, body);
    }

    public static class FinalBossBeam
    {
        public delegate void orig_Update(C.FinalBossBeam self);
        public delegate void hook_Update(orig_Update orig, C.FinalBossBeam self);
        public static event hook_Update Update;
        internal static orig_Update Run_Update(orig_Update body) => HookChain.Of(Update, body);
    }

    public static class ReflectionTentacles
    {
        public delegate void orig_Update(C.ReflectionTentacles self);
        public delegate void hook_Update(orig_Update orig, C.ReflectionTentacles self);
        public static event hook_Update Update;
        internal static orig_Update Run_Update(orig_Update body) => HookChain.Of(Update, body);
    }
}
