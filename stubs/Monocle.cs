// Stand-in for the game's engine (Monocle): scenes, entities, rectangle collisions; no physics, graphics or audio.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xna.Framework;

namespace Monocle
{
    public static class Engine
    {
        public static Scene Scene;
        /// <summary>
        /// A fixed sixtieth of a second; Monocle's DeltaTime is set each frame from the elapsed
        /// time.
        /// </summary>
        public static float DeltaTime = 1f / 60f;
        public static string ContentDirectory = AppContext.BaseDirectory;
    }

    public class TrackedAttribute : Attribute { }

    public class Scene
    {
        public List<Entity> Entities = new();
        List<Entity> toAwake = new();
        public Tracker Tracker => new(this);
        public float TimeActive;

        /// <summary>
        /// Adds the entity at once and calls Added, with Awake left to the next Begin or Update;
        /// Monocle queues the entity and does both when it updates its lists.
        /// </summary>
        public void Add(Entity entity) { Entities.Add(entity); toAwake.Add(entity); entity.Added(this); }
        /// <summary>
        /// Removes at once without calling Removed; Monocle defers removal to its list update and
        /// calls Removed.
        /// </summary>
        public void Remove(Entity entity) { Entities.Remove(entity); entity.Scene = null; }

        public void Begin()
        {
            Entity[] added = toAwake.ToArray();
            toAwake.Clear();
            foreach (Entity entity in added) entity.Awake(this);
        }

        public void Update()
        {
            Begin();
            foreach (Entity entity in Entities.ToArray().Where(entity => entity.Scene == this)) entity.Update();
            TimeActive += Engine.DeltaTime;
        }

        /// <summary>
        /// Draws in list order, whereas Monocle sorts entities by depth.
        /// </summary>
        public void Render() => Entities.ToList().ForEach(entity => entity.Render());
        public bool OnInterval(float interval) => Math.Floor(TimeActive / interval) != Math.Floor((TimeActive + Engine.DeltaTime) / interval);
        public T CollideFirst<T>(Rectangle rect) where T : Entity => Entities.OfType<T>().FirstOrDefault(entity => entity.Collidable && entity.CollideRect(rect));
    }

    public class Tracker(Scene scene)
    {
        /// <summary>
        /// Ignores TrackedAttribute and matches subclasses, whereas Monocle's tracker lists only
        /// types registered as tracked.
        /// </summary>
        public List<Entity> GetEntities<T>() where T : Entity => scene.Entities.Where(entity => entity is T).ToList();
        public T GetEntity<T>() where T : Entity => scene.Entities.OfType<T>().FirstOrDefault();
    }

    public class Hitbox(float width, float height) { public float Width = width, Height = height; }

    public class Entity
    {
        public Vector2 Position;
        public Hitbox Collider;
        public bool Collidable = true;
        public Scene Scene;
        public List<Component> Components = new();

        public Entity(Vector2 position = default) => Position = position;
        public float X { get => Position.X; set => Position.X = value; }
        public float Y { get => Position.Y; set => Position.Y = value; }
        public float Width => Collider?.Width ?? 0;
        public float Height => Collider?.Height ?? 0;
        public Vector2 Center => Position + new Vector2(Width, Height) / 2;
        Rectangle Bounds => new((int)X, (int)Y, (int)Width, (int)Height);

        public T SceneAs<T>() where T : Scene => Scene as T;
        public virtual void Added(Scene scene) => Scene = scene;
        public virtual void Awake(Scene scene) { }
        public virtual void Update() => Components.Where(component => component.Active).ToList().ForEach(component => component.Update());
        public virtual void Render() => Components.Where(component => component.Visible).ToList().ForEach(component => component.Render());
        public void RemoveSelf() => Scene?.Remove(this);
        public void Add(Component component) { Components.Add(component); component.Entity = this; }
        public void Remove(Component component) => Components.Remove(component);
        public T Get<T>() where T : Component => Components.OfType<T>().FirstOrDefault();
        public bool CollideRect(Rectangle rect) => Collider != null && Bounds.Intersects(rect);
        public bool CollideCheck(Entity other) => other != this && other.Collidable && Collider != null && other.CollideRect(Bounds);
        public bool CollideCheck<T>() where T : Entity => Scene.Entities.OfType<T>().Any(CollideCheck);
    }

    public class Component(bool active, bool visible)
    {
        public bool Active = active, Visible = visible;
        public Entity Entity;
        public Scene Scene => Entity?.Scene;
        public virtual void Update() { }
        public virtual void Render() { }
    }

    public static class Calc
    {
        public static Color HexToColor(string hex)
        {
            int value = hex.Length == 6 ? int.Parse(hex, NumberStyles.AllowHexSpecifier) : throw new FormatException(hex);
            return new Color(value >> 16, (value >> 8) & 255, value & 255);
        }
    }

    public class MTexture(int width, int height)
    {
        public int Width = width, Height = height;
        public MTexture GetSubtexture(int x, int y, int width, int height, MTexture applyTo) => new(width, height);
    }

    // A folder of Graphics/Atlases; a texture is the size in its PNG's header.
    public class Atlas(string folder)
    {
        public MTexture this[string path]
        {
            get
            {
                string file = Path.Combine(Engine.ContentDirectory, "Graphics", "Atlases", folder, path + ".png");
                if (!File.Exists(file)) return new MTexture(0, 0);
                byte[] header = File.ReadAllBytes(file);
                return new MTexture(BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20)));
            }
        }
    }

    public class Sprite(Atlas atlas, string path) : Component(false, true)
    {
        public string Path = path;
    }

    public class SpriteBank(Atlas atlas, string xmlPath)
    {
        XElement sprites = XElement.Load(System.IO.Path.Combine(Engine.ContentDirectory, xmlPath));
        public Sprite Create(string id) => new(atlas, sprites.Element(id).Attribute("path").Value);
    }

    public class ParticleType { public Color Color; }

    public class ParticleSystem
    {
        /// <summary>
        /// Does nothing, whereas Monocle's ParticleSystem spawns the particles.
        /// </summary>
        public void Emit(ParticleType type, int amount, Vector2 position, Vector2 range, Color color) { }
    }

    // Stands for the device: a test sets Check.
    public class VirtualButton { public bool Check; }

    // The renderer's stand-in: it records what is drawn.
    public static class Draw
    {
        public static List<(Rectangle Rect, Color Color)> Drawn = new();
        public static void Rect(float x, float y, float width, float height, Color color) => Drawn.Add((new((int)x, (int)y, (int)width, (int)height), color));
    }
}
