/*
 * Defines the pack's own entities, each placed at its map position plus the room offset, with a
 * hitbox and a sprite from FrostTempleModule.SpriteBank. Player contact runs through
 * PlayerCollider callbacks or Trigger.OnEnter. Several of them record in the level's Session
 * (flags or DoNotLoad), so a later load with the same session skips or remembers them.
 * BadelineRefill works through the static FrostTempleModule.hasBadelineBoost.
 */
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;

namespace FrostTempleMapHelper
{
    public class BadelineRefill : Entity
    {
        public BadelineRefill(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            Collider = new Hitbox(16, 16);
            Add(FrostTempleModule.SpriteBank.Create("badelineRefill"));
            Add(new PlayerCollider(player =>
            {
                // While hasBadelineBoost is already set, the refill ignores the touch and stays,
                // so it can be taken once the flag is cleared.
                if (FrostTempleModule.hasBadelineBoost) return;
                FrostTempleModule.hasBadelineBoost = true;
                RemoveSelf();
            }));
        }
    }

    public class Icicle : Entity
    {
        public Icicle(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            Collider = new Hitbox(8, 16);
            Add(FrostTempleModule.SpriteBank.Create("icicle"));
            Add(new PlayerCollider(player => player.Die(Vector2.UnitY)));
        }
    }

    public class Bubbler : Entity
    {
        public Bubbler(EntityData data, Vector2 offset, EntityID id) : base(data.Position + offset)
        {
            Collider = new Hitbox(16, 16);
            Add(FrostTempleModule.SpriteBank.Create("bubbler"));
            Add(new PlayerCollider(player =>
            {
                // Needs at least one node: the player jumps to the first one, shifted by the same
                // room offset as the entity.
                player.Position = data.Nodes[0] + offset;
                // Listing the id in DoNotLoad keeps the bubbler out of later loads of this room
                // with the same session.
                SceneAs<Level>().Session.DoNotLoad.Add(id);
                RemoveSelf();
            }));
        }
    }

    public class CrystalKing : Entity
    {
        public CrystalKing(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            Add(FrostTempleModule.SpriteBank.Create("crystalKing"));
        }
    }

    public class CustomIntroCar : IntroCar
    {
        public CustomIntroCar(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            Add(FrostTempleModule.SpriteBank.Create("introCar"));
        }
    }

    // The pack's statue gives its heart without the dash puzzle.
    public class CustomReflectionHeartStatue : Entity
    {
        public CustomReflectionHeartStatue(EntityData data, Vector2 offset, EntityID id) : base(data.Position + offset)
        {
            Collider = new Hitbox(32, 32);
            Add(FrostTempleModule.SpriteBank.Create("reflectionHeartStatue"));
            Add(new PlayerCollider(player =>
            {
                Session session = SceneAs<Level>().Session;
                // The flag is keyed by the EntityID, so each statue gives one heart per session;
                // the heart spawns centred, 16 pixels above the statue's top.
                if (session.GetFlag("reflectionHeartStatue_" + id)) return;
                session.SetFlag("reflectionHeartStatue_" + id);
                Scene.Add(new HeartGem(new Vector2(Center.X, Y - 16)));
            }));
        }
    }

    public class CutsceneTrigger : Trigger
    {
        private readonly EntityID id;
        private readonly string dialog;

        public CutsceneTrigger(EntityData data, Vector2 offset, EntityID id) : base(data, offset)
        {
            this.id = id;
            dialog = data.Attr("dialog");
        }

        public override void OnEnter(Player player)
        {
            Scene.Add(new MiniTextbox(dialog));
            // Shows its dialog once per session: it is removed now and skipped on later loads.
            SceneAs<Level>().Session.DoNotLoad.Add(id);
            RemoveSelf();
        }
    }

    public class SnowstormTrigger : Trigger
    {
        private readonly float strength;

        public SnowstormTrigger(EntityData data, Vector2 offset) : base(data, offset)
        {
            strength = data.Float("strength", 400f);
        }

        public override void OnEnter(Player player)
        {
            // Wind blows left at the given strength (400 when unset) and stays after the player
            // leaves the trigger.
            SceneAs<Level>().Wind = new Vector2(-strength, 0);
        }
    }
}
