// Stand-in for the game's mod loader (Everest), its detours (On.Celeste: orig delegates, fields of hooks) and DynData.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod
{
    public abstract class EverestModule
    {
        public abstract Type SaveDataType { get; }
        public abstract Type SettingsType { get; }
        public abstract void Load();
        public abstract void Unload();
        public virtual void Initialize() { }
        public virtual void LoadContent(bool firstLoad) { }
    }

    public static class Everest
    {
        public static class Events
        {
            public static class Level
            {
                public static Action<Celeste.Level, Celeste.Player.IntroTypes, bool> OnLoadLevel;
                public static Func<Celeste.Level, LevelData, Vector2, EntityData, bool> OnLoadEntity;
            }

            public static class Player
            {
                public static Action<Celeste.Player> OnSpawn;
            }
        }
    }
}

namespace MonoMod.Utils
{
    public class DynData<T>(T target)
    {
        public V Get<V>(string name) => (V)Field(name).GetValue(target);
        public void Set(string name, object value) => Field(name).SetValue(target, value);
        /// <summary>
        /// Finds only non-public instance fields declared on T, so a public or inherited field, or
        /// an unknown name, throws a NullReferenceException. MonoMod's DynData also reaches public
        /// fields and keeps values under unknown names in its own table.
        /// </summary>
        static FieldInfo Field(string name) => typeof(T).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
    }
}

namespace On.Celeste
{
    using Game = global::Celeste;

    public static class Detours
    {
        // Runs body (args[0]'s method) through the hooks: the last attached first, each hook's orig the next.
        public static object Run<THook>(THook hooks, Delegate body, params object[] args) where THook : Delegate
        {
            MethodInfo invoke = typeof(THook).GetMethod("Invoke").GetParameters()[0].ParameterType.GetMethod("Invoke");
            ParameterExpression[] parameters = invoke.GetParameters().Select(parameter => Expression.Parameter(parameter.ParameterType)).ToArray();
            Delegate orig = Expression.Lambda(invoke.DeclaringType, Expression.Invoke(Expression.Constant(body), parameters.Skip(1)), parameters).Compile(true);
            foreach (Delegate hook in hooks?.GetInvocationList() ?? [])
                orig = Expression.Lambda(invoke.DeclaringType, Expression.Invoke(Expression.Constant(hook), parameters.Prepend<Expression>(Expression.Constant(orig))), parameters).Compile(true);
            return invoke.Invoke(orig, BindingFlags.DoNotWrapExceptions, null, args, null);
        }
    }

    public static class Player
    {
        public delegate void orig_Update(Game.Player self);
        public delegate void orig_Render(Game.Player self);
        public delegate int orig_SwimUpdate(Game.Player self);
        public delegate void orig_Boost(Game.Player self, Game.Booster booster);
        /// <summary>
        /// These are plain fields, so = replaces all hooks at once; the generated On.Celeste hooks
        /// are events, attached with += and removed with -=.
        /// </summary>
        public static Action<orig_Update, Game.Player> Update;
        public static Action<orig_Render, Game.Player> Render;
        public static Func<orig_SwimUpdate, Game.Player, int> SwimUpdate;
        public static Action<orig_Boost, Game.Player, Game.Booster> Boost;
    }

    public static class PlayerPlayback
    {
        public delegate void orig_ctor_Vector2_PlayerSpriteMode_List1(Game.PlayerPlayback self, Vector2 start, Game.PlayerSpriteMode sprite, List<Game.Player.ChaserState> timeline);
        public static Action<orig_ctor_Vector2_PlayerSpriteMode_List1, Game.PlayerPlayback, Vector2, Game.PlayerSpriteMode, List<Game.Player.ChaserState>> ctor_Vector2_PlayerSpriteMode_List1;
    }

    public static class PlayerHair
    {
        public delegate void orig_Render(Game.PlayerHair self);
        public static Action<orig_Render, Game.PlayerHair> Render;
    }

    public static class Strawberry
    {
        public delegate void orig_Added(Game.Strawberry self, Scene scene);
        public static Action<orig_Added, Game.Strawberry, Scene> Added;
    }

    public static class Decal
    {
        public delegate void orig_Added(Game.Decal self, Scene scene);
        public static Action<orig_Added, Game.Decal, Scene> Added;
    }

    public static class WaterFall
    {
        public delegate void orig_Awake(Game.WaterFall self, Scene scene);
        public static Action<orig_Awake, Game.WaterFall, Scene> Awake;
    }

    public static class Water
    {
        public delegate void orig_Update(Game.Water self);
        public delegate void orig_Render(Game.Water self);
        public static Action<orig_Update, Game.Water> Update;
        public static Action<orig_Render, Game.Water> Render;
    }

    public static class Spikes
    {
        public delegate void orig_Render(Game.Spikes self);
        public static Action<orig_Render, Game.Spikes> Render;
    }

    public static class Lightning
    {
        public delegate void orig_Update(Game.Lightning self);
        public static Action<orig_Update, Game.Lightning> Update;
    }

    public static class OuiChapterSelect
    {
        public delegate void orig_Render(Game.OuiChapterSelect self);
        public static Action<orig_Render, Game.OuiChapterSelect> Render;
    }
}
