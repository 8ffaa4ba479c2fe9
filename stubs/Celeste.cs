// Stand-in for the game's classes that the module touches and its level loader; detoured methods run through Detours.Run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Microsoft.Xna.Framework;
using Celeste.Mod;
using Monocle;
using On.Celeste;

namespace Celeste
{
    public static class GFX { public static Atlas Game = new("Gameplay"), Gui = new("Gui"); }
    public static class Input { public static VirtualButton MenuJournal = new(); }

    public record struct AreaKey(string LevelSet) { public string GetLevelSet() => LevelSet; }

    public record MapData(AreaKey Area);

    public class SaveData { public static SaveData Instance = new(); public string LevelSet; public string GetLevelSet() => LevelSet; }

    public record struct PlayerInventory(int Dashes) { public static PlayerInventory Prologue = new(0); }

    public record struct EntityID(string Level, int ID);

    public class Session(AreaKey area)
    {
        public AreaKey Area = area;
        public MapData MapData = new(area);
        public PlayerInventory Inventory = new(1);
        public HashSet<EntityID> DoNotLoad = new();
        public HashSet<string> Flags = new();
        public string ColorGrade;
        public bool GetFlag(string flag) => Flags.Contains(flag);
        /// <summary>
        /// Can only set; the game's Session.SetFlag takes a second argument that can also clear a
        /// flag.
        /// </summary>
        public void SetFlag(string flag) => Flags.Add(flag);
    }

    public class Level : Scene
    {
        public Session Session;
        public Rectangle Bounds;
        public Vector2 Wind;
        public ParticleSystem ParticlesFG = new();
        public List<(EntityData Data, bool Claimed, Entity[] Made)> Loaded = new();
        /// <summary>
        /// Sets the grade at once; the game's Level fades to the next grade over time.
        /// </summary>
        public void NextColorGrade(string next) => Session.ColorGrade = next;
    }

    public class LevelData { public string Name; }

    public class EntityData
    {
        public string Name;
        public int ID, Width, Height;
        public Vector2 Position;
        public Vector2[] Nodes;
        public Dictionary<string, string> Values;
        public string Attr(string key, string defaultValue = "") => Values.GetValueOrDefault(key, defaultValue);
        public bool Bool(string key, bool defaultValue = false) => bool.Parse(Attr(key, defaultValue.ToString()));
        public float Float(string key, float defaultValue = 0f) => float.Parse(Attr(key, defaultValue.ToString()));
    }

    public class PlayerHair() : Component(false, true)
    {
        public Color Color = Player.NormalHairColor;
        /// <summary>
        /// The stub's own rendering draws nothing, while the game's PlayerHair draws the hair.
        /// </summary>
        public override void Render() => Detours.Run(On.Celeste.PlayerHair.Render, () => { }, this);
    }

    public class Player : Entity
    {
        public enum IntroTypes { Respawn }
        public struct ChaserState { }

        /// <summary>
        /// These are named XNA colours, not the game's own hair colours.
        /// </summary>
        public static Color NormalHairColor = Color.Firebrick, UsedHairColor = Color.DodgerBlue;
        public static Color NormalBadelineHairColor = Color.Purple, UsedBadelineHairColor = Color.Indigo, TwoDashesBadelineHairColor = Color.HotPink;

        public int Dashes = 1;
        public bool Dead;
        public Color? OverrideHairColor;
        public Vector2 Speed;
        public PlayerHair Hair = new();

        public Player(Vector2 position) : base(position)
        {
            Collider = new Hitbox(8, 11);
            Add(Hair);
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            Everest.Events.Player.OnSpawn?.Invoke(this);
        }

        public override void Update() => Detours.Run(On.Celeste.Player.Update, OrigUpdate, this);

        void OrigUpdate()
        {
            base.Update();
            if (CollideCheck<Water>()) SwimUpdate();
            foreach (Trigger trigger in Scene.Tracker.GetEntities<Trigger>())
            {
                if (CollideCheck(trigger) && !trigger.Triggered) trigger.OnEnter(this);
                trigger.Triggered = CollideCheck(trigger);
            }
            foreach (Entity entity in Scene.Entities.ToArray().Where(entity => entity.Get<PlayerCollider>() != null && CollideCheck(entity))) entity.Get<PlayerCollider>().OnCollide(this);
            Hair.Color = OverrideHairColor ?? (Dashes == 0 ? UsedHairColor : NormalHairColor);
        }

        public override void Render() => Detours.Run(On.Celeste.Player.Render, base.Render, this);
        public int SwimUpdate() => (int)Detours.Run(On.Celeste.Player.SwimUpdate, () => 3, this);
        public void Boost(Booster booster) => Detours.Run(On.Celeste.Player.Boost, (Booster b) => Dashes = SceneAs<Level>().Session.Inventory.Dashes, this, booster);
        /// <summary>
        /// Only marks Dead and ignores every argument. The game's Die returns a dead-body entity
        /// and skips the death for an invincible player unless evenIfInvincible is set.
        /// </summary>
        public void Die(Vector2 direction, bool evenIfInvincible = false, bool registerDeathInStats = true) => Dead = true;
        public void SuperBounce(float fromY) { Y = fromY; Speed.Y = -185f; }
    }

    public enum PlayerSpriteMode { Madeline, MadelineAsBadeline }

    public class PlayerPlayback : Entity
    {
        public PlayerSpriteMode Mode;
        public PlayerPlayback(Vector2 start, PlayerSpriteMode sprite, List<Player.ChaserState> timeline) =>
            Detours.Run(On.Celeste.PlayerPlayback.ctor_Vector2_PlayerSpriteMode_List1, (Vector2 at, PlayerSpriteMode mode, List<Player.ChaserState> states) => (Position, Mode) = (at, mode), this, start, sprite, timeline);
    }

    public class Booster { public static ParticleType P_Burst = new() { Color = Color.SeaGreen }; }
    public class BadelineBoost { public static ParticleType P_Move = new(); }

    public class Strawberry(EntityData data, Vector2 offset, EntityID gid) : Entity(data.Position + offset)
    {
        public EntityID ID = gid;
        Sprite sprite;
        public override void Added(Scene scene) => Detours.Run(On.Celeste.Strawberry.Added, OrigAdded, this, scene);
        void OrigAdded(Scene scene) { base.Added(scene); Add(sprite = new Sprite(GFX.Game, "collectables/strawberry/")); }
    }

    public class Water : Entity
    {
        public Water(EntityData data, Vector2 offset) : base(data.Position + offset) => Collider = new Hitbox(data.Width, data.Height);
        public override void Update() => Detours.Run(On.Celeste.Water.Update, base.Update, this);
        public override void Render() => Detours.Run(On.Celeste.Water.Render, () => Draw.Rect(X, Y, Width, Height, Color.LightSkyBlue * 0.3f), this);
    }

    public class WaterFall(EntityData data, Vector2 offset) : Entity(data.Position + offset)
    {
        /// <summary>
        /// This WaterFall has no collider and no Awake work of its own; the game's WaterFall
        /// measures its height downwards in Awake.
        /// </summary>
        public override void Awake(Scene scene) => Detours.Run(On.Celeste.WaterFall.Awake, base.Awake, this, scene);
    }

    public enum DashCollisionResults { NormalCollision, Rebound }

    public class Solid : Entity
    {
        public bool BlockWaterfalls = true;
        public Func<Player, Vector2, DashCollisionResults> OnDashCollide;
        public Solid(Vector2 position, float width, float height, bool safe) : base(position) => Collider = new Hitbox(width, height);
    }

    public class Spikes : Entity
    {
        public Color DisabledColor = Color.White, SpikeColor = Color.White;
        public Spikes(EntityData data, Vector2 offset) : base(data.Position + offset) => Collider = new Hitbox(data.Width, 3);
        public void SetSpikeColor(Color color) => SpikeColor = color;
        public override void Render() => Detours.Run(On.Celeste.Spikes.Render, base.Render, this);
    }

    public class Lightning : Entity
    {
        public Lightning(EntityData data, Vector2 offset) : base(data.Position + offset) => Collider = new Hitbox(data.Width, data.Height);
        public override void Update() => Detours.Run(On.Celeste.Lightning.Update, base.Update, this);
    }

    public static class DecalRegistry
    {
        internal static Dictionary<string, Action<Decal, XmlAttributeCollection>> PropertyHandlers = new();
        public static void AddPropertyHandler(string name, Action<Decal, XmlAttributeCollection> handler) => PropertyHandlers[name] = handler;
    }

    public class Decal(string texture, Vector2 position, XmlElement registryEntry) : Entity(position)
    {
        public string Name = texture;
        public float AnimationSpeed = 12f;
        public Vector2 Scale = Vector2.One;
        public void SetScale(Vector2 scale) => Scale = scale;
        public override void Added(Scene scene) => Detours.Run(On.Celeste.Decal.Added, OrigAdded, this, scene);

        void OrigAdded(Scene scene)
        {
            base.Added(scene);
            foreach (XmlElement property in registryEntry.ChildNodes.OfType<XmlElement>())
                DecalRegistry.PropertyHandlers.GetValueOrDefault(property.Name)?.Invoke(this, property.Attributes);
        }
    }

    public class OuiChapterSelect : Entity
    {
        MTexture scarf;
        MTexture[] scarfSegments;
        public override void Render() => Detours.Run(On.Celeste.OuiChapterSelect.Render, base.Render, this);
    }

    public class Trigger : Entity
    {
        public bool Triggered;
        public Trigger(EntityData data, Vector2 offset) : base(data.Position + offset) => Collider = new Hitbox(data.Width, data.Height);
        public virtual void OnEnter(Player player) { }
    }

    public class PlayerCollider(Action<Player> onCollide) : Component(false, false)
    {
        public Action<Player> OnCollide = onCollide;
    }

    public class HeartGem(Vector2 position) : Entity(position);
    public class IntroCar(Vector2 position) : Entity(position);

    public class MiniTextbox(string dialogId) : Entity
    {
        public string DialogId = dialogId;
    }

    // A map is XML, one room: <map levelSet room x y width height>, <entity name x y width height ...>
    // with <node x y/> children, and <decal texture x y> with its registry properties as children.
    public static class MapLoader
    {
        // A session from an earlier load of the room keeps its flags and DoNotLoad.
        public static Level Load(string xml, Session session = null)
        {
            XmlDocument document = new();
            document.LoadXml(xml);
            EntityData room = Read(document.DocumentElement, 0);
            Level level = new() { Session = session ?? new(new(room.Attr("levelSet"))), Bounds = new((int)room.Position.X, (int)room.Position.Y, room.Width, room.Height) };
            LevelData levelData = new() { Name = room.Attr("room") };
            Engine.Scene = level;
            Everest.Events.Level.OnLoadLevel?.Invoke(level, Player.IntroTypes.Respawn, false);
            int id = 0;
            foreach (XmlElement element in document.GetElementsByTagName("entity"))
            {
                EntityData data = Read(element, ++id);
                if (level.Session.DoNotLoad.Contains(new(levelData.Name, id))) continue;
                int count = level.Entities.Count;
                bool claimed = Everest.Events.Level.OnLoadEntity?.GetInvocationList().Any(handler => (bool)handler.DynamicInvoke(level, levelData, room.Position, data)) == true;
                Entity entity = claimed ? null : Place(data, room.Position, new(levelData.Name, id));
                if (entity != null) level.Add(entity);
                level.Loaded.Add((data, claimed, level.Entities.Skip(count).ToArray()));
            }
            foreach (XmlElement decal in document.GetElementsByTagName("decal")) level.Add(new Decal(decal.GetAttribute("texture"), Read(decal, 0).Position + room.Position, decal));
            level.Begin();
            return level;
        }

        static EntityData Read(XmlElement element, int id)
        {
            EntityData data = new()
            {
                Name = element.GetAttribute("name"), ID = id,
                Values = element.Attributes.OfType<XmlAttribute>().ToDictionary(attribute => attribute.Name, attribute => attribute.Value),
                Nodes = element.GetElementsByTagName("node").OfType<XmlElement>().Select(node => Read(node, 0).Position).ToArray()
            };
            (data.Position, data.Width, data.Height) = (new(data.Float("x"), data.Float("y")), (int)data.Float("width"), (int)data.Float("height"));
            return data;
        }

        static Entity Place(EntityData data, Vector2 offset, EntityID id) => data.Name switch
        {
            "player" => new Player(data.Position + offset),
            "water" => new Water(data, offset),
            "spikesUp" => new Spikes(data, offset),
            "lightning" => new Lightning(data, offset),
            "strawberry" => new Strawberry(data, offset, id),
            "solid" => new Solid(data.Position + offset, data.Width, data.Height, true),
            "waterfall" => new WaterFall(data, offset),
            _ => null
        };
    }
}
