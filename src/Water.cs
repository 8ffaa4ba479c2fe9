/*
 * Water-themed entities coloured from the map's color attribute. ColoredWater derives surface,
 * fill and ray shades from one base colour; a Paintball changes it for all of them at once, and
 * Update restores it after lightning. The waterfalls set their height in Awake, after the base
 * class has run. WaterFix, a component on the player, resets FrostTempleModule.timeTillWaterDeath
 * and the colour grade while in coloured water. DashWaterSwitch drains every Water in the scene
 * and keeps the press in a session flag.
 */
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;

namespace FrostTempleMapHelper
{
    [Tracked]
    public class ColoredWater : Water
    {
        /// <summary>
        /// prevColor is what Update restores. Here it is taken from the map colour at load and
        /// SetColor leaves it alone, so water recoloured by a Paintball returns to its map colour
        /// after lightning.
        /// </summary>
        public Color baseColor, surfaceColor, fillColor, rayTopColor, prevColor;

        public ColoredWater(EntityData data, Vector2 offset) : base(data, offset)
        {
            SetColor(ColorHelper.GetColor(data.Attr("color")));
            prevColor = baseColor;
        }

        public void SetColor(Color color)
        {
            baseColor = color;
            // The shades scale alpha too, since XNA multiplies all four channels, so the fill is
            // also only about 30% opaque.
            surfaceColor = color * 0.8f;
            fillColor = color * 0.3f;
            rayTopColor = color * 0.6f;
        }

        public override void Update()
        {
            base.Update();
            // Once no lightning touches it, electrified water gets its colour back.
            if (baseColor == Color.Yellow && !CollideCheck<Lightning>()) SetColor(prevColor);
        }

        public override void Render()
        {
            Draw.Rect(X, Y, Width, Height, fillColor);
            Draw.Rect(X, Y, Width, 1, surfaceColor);
            Draw.Rect(Center.X, Y + 1, 1, Height / 2, rayTopColor);
        }
    }

    public class ColoredWaterfall : WaterFall
    {
        private readonly Color color;

        public ColoredWaterfall(EntityData data, Vector2 offset) : base(data, offset)
        {
            color = ColorHelper.GetColor(data.Attr("color"));
        }

        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            // Set after base.Awake so it overrides whatever the base gives; the width is always 8.
            Collider = new Hitbox(8, FrostTempleModule.GetWaterfallHeight(this));
        }

        public override void Render()
        {
            Draw.Rect(X, Y, Width, Height, color);
        }
    }

    public class LoopingWaterfall : ColoredWaterfall
    {
        private readonly bool looping;

        public LoopingWaterfall(EntityData data, Vector2 offset, bool looping) : base(data, offset)
        {
            this.looping = looping;
        }

        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            // A looping waterfall runs to the room's bottom edge: with Bounds.Bottom 180 and Y
            // 100, the height is 80.
            if (looping) Collider.Height = SceneAs<Level>().Bounds.Bottom - Y;
        }
    }

    public class HorizontalWaterfall : Entity
    {
        private readonly Color color;

        public HorizontalWaterfall(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            color = ColorHelper.GetColor(data.Attr("color"));
            Collider = new Hitbox(data.Width, 8);
        }

        public override void Render()
        {
            Draw.Rect(X, Y, Width, Height, color);
        }
    }

    // In coloured water the cold is undone as Player_Update undoes it out of water.
    public class WaterFix : Component
    {
        public WaterFix(bool active, bool visible) : base(active, visible)
        {
        }

        public override void Update()
        {
            // Entity must be a Player, as the cast below shows. Comparing with the constant skips
            // the reset when the timer is already full, so the grade is not set again every frame.
            if (Entity.CollideCheck<ColoredWater>() && FrostTempleModule.timeTillWaterDeath != FrostTempleModule.const_timeTillWaterDeath)
            {
                Entity.SceneAs<Level>().NextColorGrade("none");
                FrostTempleModule.timeTillWaterDeath = FrostTempleModule.const_timeTillWaterDeath;
                ((Player)Entity).OverrideHairColor = null;
            }
        }
    }

    public class Paintball : Entity
    {
        private readonly Color color;

        public Paintball(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            color = ColorHelper.GetColor(data.Attr("color"));
            Collider = new Hitbox(8, 8);
            Add(FrostTempleModule.SpriteBank.Create("paintball"));
            Add(new PlayerCollider(player =>
            {
                // Recolours every ColoredWater in the scene, not only water near the ball.
                foreach (ColoredWater water in Scene.Tracker.GetEntities<ColoredWater>()) water.SetColor(color);
                RemoveSelf();
            }));
        }
    }
}

namespace FrostTempleMapHelper.WaterDashSwitch
{
    // On a wall ("...H") or on the floor or ceiling ("...V"); a dash into its face drains the room's water.
    public class DashWaterSwitch : Solid
    {
        private readonly Vector2 pressDirection;
        private readonly string flag;

        private DashWaterSwitch(EntityData data, Vector2 offset, EntityID id, bool onWall) : base(data.Position + offset, onWall ? 8 : 16, onWall ? 16 : 8, true)
        {
            // This is the dash direction that presses the switch: leftSide gives (-1, 0), else (1,
            // 0); ceiling gives (0, -1), else (0, 1).
            pressDirection = onWall ? new Vector2(data.Bool("leftSide") ? -1 : 1, 0) : new Vector2(0, data.Bool("ceiling") ? -1 : 1);
            flag = "dashWaterSwitch_" + id;
            OnDashCollide = OnDashed;
            Add(FrostTempleModule.SpriteBank.Create("dashWaterSwitch"));
        }

        public static DashWaterSwitch Create(EntityData data, Vector2 offset, EntityID id)
        {
            return new DashWaterSwitch(data, offset, id, data.Name.EndsWith("H"));
        }

        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            // A press earlier in the session drains the water again on reload, since the heights
            // themselves are not saved.
            if (SceneAs<Level>().Session.GetFlag(flag)) Drain();
        }

        private DashCollisionResults OnDashed(Player player, Vector2 direction)
        {
            Session session = SceneAs<Level>().Session;
            // Dashes in other directions, and every dash once pressed, collide normally; only the
            // press itself rebounds the player.
            if (direction != pressDirection || session.GetFlag(flag)) return DashCollisionResults.NormalCollision;
            session.SetFlag(flag);
            Drain();
            return DashCollisionResults.Rebound;
        }

        private void Drain()
        {
            foreach (Entity water in Scene.Tracker.GetEntities<Water>()) water.Collider.Height = 0;
        }
    }
}
