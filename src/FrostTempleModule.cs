/*
 * Sets up an Everest module that gives one level set its own gameplay and visuals by hooking game
 * methods and load events. Load attaches handlers that stay attached, and each level load checks
 * the level set to attach or detach the per-map hooks. The static Hooks flag keeps those hooks
 * from being attached twice. Most hooks recheck the level set before acting. Static fields carry
 * state across hooks and frames: the water-death countdown, the badeline boost flag and particle
 * timer, the saved booster particle color, and the chapter-select cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using MonoMod.Utils;
using Monocle;
using CelesteInput = Celeste.Input;
using Microsoft.Xna.Framework.Graphics;

namespace FrostTempleMapHelper
{
    public class FrostTempleModule : EverestModule
    {
        /// <summary>
        /// Built in LoadContent from the mod's custom sprite XML. Strawberry_Added creates its
        /// blueberry sprite from this bank.
        /// </summary>
        public static SpriteBank SpriteBank;

        public static FrostTempleModule Instance;

        public FrostTempleModule()
        {
            Instance = this;
        }
        /// <summary>
        /// Seconds a player may swim outside ColoredWater before dying. timeTillWaterDeath counts
        /// down from this value and is restored to it once the player is out of water.
        /// </summary>
        public const float const_timeTillWaterDeath = 2.5f;
        public override Type SaveDataType => null;
        public override Type SettingsType => null;
        /// <summary>
        /// Pixel height of each horizontal strip that SetScarf cuts from the hover scarf texture.
        /// </summary>
        private const int scarfSegmentSize = 2;
        
        /// <summary>
        /// Set elsewhere; Player_Update reads it to tint hair and to let the journal button trigger
        /// one super bounce, after which it is cleared.
        /// </summary>
        public static bool hasBadelineBoost = false;
        public static bool savedBadelineBoost = false;
        public static float badelineBoostParticleTimer = 0f;
        /// <summary>
        /// Shared by every player and kept across rooms. SwimUpdate lowers it and Player_Update
        /// restores it.
        /// </summary>
        public static float timeTillWaterDeath = const_timeTillWaterDeath;
        public const string frostTempleLevelSet = "MapAuthor/FTmap";
        /// <summary>
        /// True while the per-map hooks are attached, so repeated room loads inside the level set
        /// do not subscribe them again.
        /// </summary>
        private static bool Hooks = false;

        public override void LoadContent(bool firstLoad)
        {
            FrostTempleModule.SpriteBank = new SpriteBank(Celeste.GFX.Game, "Graphics/FrostTemple/CustomSprites.xml");
        }

        public override void Load()
        {
            Everest.Events.Level.OnLoadLevel += Level_OnLoadLevel;
            Everest.Events.Level.OnLoadEntity += OnLoadEntity;
            On.Celeste.OuiChapterSelect.Render += OnChapterSelect_Render;
            // Lets decal XML carry a frozenWaterfallScale element with x and y attributes. The
            // handler throws if either attribute is absent or not a number.
            DecalRegistry.AddPropertyHandler("frozenWaterfallScale", (decal, attributes) =>
            {
                decal.SetScale(new Vector2(float.Parse(attributes["x"].Value), float.Parse(attributes["y"].Value)));
            });
        }

        /// <summary>
        /// Runs on every level load. Inside the level set it attaches the hooks once; anywhere else
        /// it clears the flag and detaches them.
        /// </summary>
        private void Level_OnLoadLevel(Level level, Player.IntroTypes playerIntro, bool isFromLoader = false)
        {
            if (level.Session.MapData.Area.LevelSet == frostTempleLevelSet)
            {
                if (!Hooks)
                {
                    Hooks = true;
                    On.Celeste.Player.Boost += Player_Boost;
                
                    On.Celeste.Player.SwimUpdate += Player_SwimUpdate;
                    On.Celeste.PlayerPlayback.ctor_Vector2_PlayerSpriteMode_List1 += PlayerPlayback_ctor_Vector2_PlayerSpriteMode_List1;
                    On.Celeste.PlayerHair.Render += PlayerHair_Render;
                    On.Celeste.Player.Update += Player_Update;
                    On.Celeste.Player.Render += Player_Render;
                    On.Celeste.Decal.Added += Decal_Added;
                    On.Celeste.WaterFall.Awake += WaterFall_Awake;
                    On.Celeste.Water.Update += Water_Update;
                    On.Celeste.Water.Render += Water_Render;
                    On.Celeste.Spikes.Render += Spikes_Render;
                    On.Celeste.Lightning.Update += Lightning_Update;
                    Everest.Events.Player.OnSpawn += Player_OnSpawn;
                    On.Celeste.Strawberry.Added += Strawberry_Added;
                }
            }
            else
            {
                Hooks = false;
                On.Celeste.Player.Boost -= Player_Boost;
                
                On.Celeste.Player.SwimUpdate -= Player_SwimUpdate;
                On.Celeste.PlayerPlayback.ctor_Vector2_PlayerSpriteMode_List1 -= PlayerPlayback_ctor_Vector2_PlayerSpriteMode_List1;
                On.Celeste.PlayerHair.Render -= PlayerHair_Render;
                On.Celeste.Player.Boost -= Player_Boost;
                On.Celeste.Player.Update -= Player_Update;
                On.Celeste.Player.Render -= Player_Render;
                On.Celeste.Player.SwimUpdate -= Player_SwimUpdate;
                On.Celeste.Decal.Added -= Decal_Added;
                On.Celeste.WaterFall.Awake -= WaterFall_Awake;
                On.Celeste.Water.Update -= Water_Update;
                On.Celeste.Water.Render -= Water_Render;
                On.Celeste.Spikes.Render -= Spikes_Render;
                On.Celeste.Lightning.Update -= Lightning_Update;
                On.Celeste.Strawberry.Added -= Strawberry_Added;
                Everest.Events.Player.OnSpawn -= Player_OnSpawn;
            }
        }

        /// <summary>
        /// While the hooks are attached, every PlayerPlayback uses the MadelineAsBadeline sprite
        /// mode, whatever mode the caller passed.
        /// </summary>
        private void PlayerPlayback_ctor_Vector2_PlayerSpriteMode_List1(On.Celeste.PlayerPlayback.orig_ctor_Vector2_PlayerSpriteMode_List1 orig, PlayerPlayback self, Vector2 start, PlayerSpriteMode sprite, List<Player.ChaserState> timeline)
        {
            sprite = PlayerSpriteMode.MadelineAsBadeline;
            orig(self, start, sprite, timeline);
        }

        private void Strawberry_Added(On.Celeste.Strawberry.orig_Added orig, Strawberry self, Scene scene)
        {
            orig(self, scene);
            // Only berries in rooms whose name contains "d-a" are reskinned, and the cast assumes
            // the scene is a Level.
            if (self.ID.Level.Contains("d-a") && (scene as Level).Session.Area.GetLevelSet() == FrostTempleModule.frostTempleLevelSet)
            {
                // The private sprite field is replaced through DynData so the strawberry's own
                // code drives the new sprite. The old component is removed first.
                var data = new DynData<Strawberry>(self);
                Sprite sprite = data.Get<Sprite>("sprite");
                self.Remove(sprite);
                sprite = FrostTempleModule.SpriteBank.Create("blueberry");
                self.Add(sprite);
                data.Set("sprite", sprite);
            }
        }

        
        private void Water_Render(On.Celeste.Water.orig_Render orig, Water self)
        {
            // Water with zero height skips the original render entirely.
            if (self.Height != 0)
            {
                orig(self);
            }
        }

        /// <summary>
        /// Rebuilds the scarf only when the chapter select instance or the save's level set differs
        /// from the last render, so the subtextures are not recut every frame.
        /// </summary>
        private static void OnChapterSelect_Render(On.Celeste.OuiChapterSelect.orig_Render orig, OuiChapterSelect self)
        {
            DynData<OuiChapterSelect> data = new DynData<OuiChapterSelect>(self);
            if (chapterSelectRef?.Target != self || chapterSelectLevelSet != Celeste.SaveData.Instance.GetLevelSet())
            {
                chapterSelectRef.Target = self;
                chapterSelectLevelSet = Celeste.SaveData.Instance.GetLevelSet();
                if (Celeste.SaveData.Instance.GetLevelSet() == FrostTempleModule.frostTempleLevelSet)
                    SetScarf(Celeste.GFX.Gui["areas/newHover"], data);
                else
                    SetScarf(Celeste.GFX.Gui["areas/hover"], data);
            }

            orig(self);
        }

        /// <summary>
        /// Weak, so the cache does not keep an old chapter select alive. It is compared by identity
        /// with the current instance.
        /// </summary>
        private static WeakReference chapterSelectRef = new WeakReference(null);
        private static string chapterSelectLevelSet;
        /// <summary>
        /// Replaces the chapter select's private scarf and slices it into strips. For example, a
        /// 40-pixel-high texture gives 20 strips at y = 0, 2, …, 38. Integer division drops an odd
        /// last row.
        /// </summary>
        private static void SetScarf(MTexture scarf, DynData<OuiChapterSelect> data)
        {
            data.Set("scarf", scarf);
            MTexture[] segments = new MTexture[scarf.Height / scarfSegmentSize];
            for (int i = 0; i < segments.Length; i++)
            {
                segments[i] = scarf.GetSubtexture(0, i * scarfSegmentSize, scarf.Width, scarfSegmentSize, null);
            }
            data.Set("scarfSegments", segments);
        }

        private void Spikes_Render(On.Celeste.Spikes.orig_Render orig, Celeste.Spikes self)
        {
            orig(self);
            // AntiqueWhite is the color the water hooks test to leave spikes untinted. In the
            // level set, the first render after it is set replaces it with White.
            if (self.DisabledColor == Color.AntiqueWhite && self.SceneAs<Level>().Session.Area.GetLevelSet() == FrostTempleModule.frostTempleLevelSet) self.DisabledColor = Color.White;
        }

        private void Player_OnSpawn(Player player)
        {
            Level level = player.Scene as Level;
            // Adds at most one WaterFix per player, and only in the level set. The cast assumes
            // the player spawns into a Level.
            if (player.Get<WaterFix>() == null && level.Session.Area.GetLevelSet() == frostTempleLevelSet)
                player.Add(new WaterFix(true, false));
        }

        private void Water_Update(On.Celeste.Water.orig_Update orig, Celeste.Water self)
        {
            Level level = self.Scene as Level;
            if (level.Session.Area.GetLevelSet() == frostTempleLevelSet)
            {
                // Every frame, before the water itself updates, any spike overlapping the water's
                // rectangle (position and size truncated to ints) turns light sky blue.
                List<Entity> entities = self.Scene.Tracker.GetEntities<Spikes>();
                
                foreach (Entity entity in entities)
                {
                    Spikes spikes = (Spikes)entity;
                    if (entity.CollideRect(new Rectangle((int)self.X, (int)self.Y, (int)self.Width, (int)self.Height)))
                    {
                        if (spikes.DisabledColor != Color.AntiqueWhite) spikes.SetSpikeColor(Color.LightSkyBlue);
                    }

                }
            }
            orig(self);
        }

        private void WaterFall_Awake(On.Celeste.WaterFall.orig_Awake orig, WaterFall self, Scene scene)
        {
            orig(self, scene);
            Level level = self.Scene as Level;
            if (level.Session.Area.GetLevelSet() == frostTempleLevelSet)
            {

                // Applies the same tint as Water_Update, but only once when the waterfall wakes.
                // The test area is an 8-pixel-wide column as tall as GetWaterfallHeight measures.
                List<Entity> entities = self.Scene.Tracker.GetEntities<Spikes>();
                foreach (Entity entity in entities)
                {
                    if (entity.CollideRect(new Rectangle((int)self.X, (int)self.Y, 8, (int)GetWaterfallHeight(self))))
                    {
                        Spikes spikes = (Spikes)entity;
                        if (spikes.DisabledColor != Color.AntiqueWhite) spikes.SetSpikeColor(Color.LightSkyBlue);
                    }

                }
            }

        }
        /// <summary>
        /// Walks down in 8-pixel cells starting at 8 and stops at the level bottom, at Water, or at
        /// a Solid with BlockWaterfalls. For example, with the top at y=100 and water at y=124, the
        /// cells at 108 and 116 are free, so the result is 24. The result is never below 8.
        /// </summary>
        internal static float GetWaterfallHeight(WaterFall waterfall)
        {
            float height = 8f;
            Level level = waterfall.Scene as Level;
            while (waterfall.Y + height < level.Bounds.Bottom && waterfall.Scene.CollideFirst<Water>(new Rectangle((int)waterfall.X, (int)(waterfall.Y + height), 8, 8)) == null)
            {
                Solid solid = waterfall.Scene.CollideFirst<Solid>(new Rectangle((int)waterfall.X, (int)(waterfall.Y + height), 8, 8));
                if (solid != null && solid.BlockWaterfalls)
                {
                    break;
                }
                height += 8f;
            }
            return height;
        }

        private void Player_Render(On.Celeste.Player.orig_Render orig, Player self)
        {
            Level level = self.Scene as Level;
            // In the level set, a session with zero dashes is drawn with the used-dash hair color.
            if (level.Session.Inventory.Dashes == 0 && level.Session.Area.GetLevelSet() == FrostTempleModule.frostTempleLevelSet)
            {
                self.OverrideHairColor = Player.UsedHairColor;
            }
            orig(self);
        }

        private void Decal_Added(On.Celeste.Decal.orig_Added orig, Decal self, Scene scene)
        {
            // Names are compared in lower case with the "decals/" prefix removed. Only the top_a
            // ice grass decal gets a new animation speed, and it is set before the original Added
            // runs.
            switch (self.Name.ToLower().Replace("decals/", ""))
            {
            case "frosttemple/icegrass/top_a":
                self.AnimationSpeed = 2f;
                break;
            }
            orig(self, scene);
        }
        /// <summary>
        /// The vanilla booster burst particle color, stored in Initialize. OnLoadEntity restores it
        /// outside the level set.
        /// </summary>
        private static Color boosterPcolor;
        private void Lightning_Update(On.Celeste.Lightning.orig_Update orig, Lightning self)
        {
            // Any lightning overlapping a non-yellow ColoredWater turns it yellow. The old base
            // color is kept in prevColor, and the surface, fill and ray colors are derived at 0.8,
            // 0.3 and 0.6. The Yellow check stops later frames from overwriting prevColor with
            // yellow.
            var coloredWaters = self.Scene.Tracker.GetEntities<ColoredWater>();
            foreach (Entity entity in coloredWaters)
            {
                ColoredWater cw = (ColoredWater)entity;
                if (cw.baseColor != Color.Yellow)
                {
                    if (self.CollideRect(new Rectangle((int)entity.X, (int)entity.Y, (int)entity.Width, (int)entity.Height)))
                    {
                        cw.prevColor = cw.baseColor;
                        cw.baseColor = Color.Yellow;
                        cw.surfaceColor = cw.baseColor * 0.8f;
                        cw.fillColor = cw.baseColor * 0.3f;
                        cw.rayTopColor = cw.baseColor * 0.6f;
                    }
                }
            }
            orig(self);
        }
        public override void Initialize()
        {
            // Read once at startup, before any level load recolors the shared particle type.
            boosterPcolor = Booster.P_Burst.Color;
        }
        public override void Unload()
        {
            Everest.Events.Level.OnLoadEntity -= OnLoadEntity;
            On.Celeste.OuiChapterSelect.Render -= OnChapterSelect_Render;
        }
        private void PlayerHair_Render(On.Celeste.PlayerHair.orig_Render orig, PlayerHair self)
        {
            Level level = (self.Scene as Level);
            // Looks up the first Player tracked by Engine.Scene rather than the hair's owner.
            // Nothing happens when there is no player or the hair is not in a Level.
            Player player = Engine.Scene.Tracker.GetEntity<Player>();
            if (player != null && level != null && level.Session.Inventory.Dashes == 0 && level.Session.Area.GetLevelSet() == frostTempleLevelSet)
            {
                player.OverrideHairColor = Player.UsedHairColor;
            }
            orig(self);
        }

        /// <summary>
        /// Called for each entity as a level loads. Returning true tells Everest the entity was
        /// handled; false leaves it to other loaders. The booster color is reset on every call, so
        /// it follows the current level set.
        /// </summary>
        private static bool OnLoadEntity(Level level, LevelData levelData, Vector2 offset, EntityData entityData)
        {
            Booster.P_Burst.Color = (level.Session.Area.GetLevelSet() == FrostTempleModule.frostTempleLevelSet) ? Color.LightSkyBlue : boosterPcolor;

            //ForceReflectHeart
            if (level.Session.Area.GetLevelSet() == FrostTempleModule.frostTempleLevelSet && entityData.Name == "reflectionHeartStatue")
            {
                level.Add(new CustomReflectionHeartStatue(entityData, offset, new EntityID(levelData.Name, entityData.ID)));
                return true;
            }

            string name = entityData.Name;
            // The "FrostTemple/" prefix is cut before the switch, so "FrostTemple/Icicle" matches
            // "Icicle".
            if (!name.StartsWith("FrostTemple/"))
                return false;
            name = name.Remove(0, "FrostTemple/".Length);
            switch (name)
            {
            case "CutsceneTrigger":
                level.Add(new CutsceneTrigger(entityData, offset, new EntityID(levelData.Name, entityData.ID)));
                return true;
            case "BadelineRefill":
                level.Add(new BadelineRefill(entityData, offset));
                return true;
            case "CrystalKing":
                level.Add(new CrystalKing(entityData, offset));
                return true;
            case "Icicle":
                level.Add(new Icicle(entityData, offset));
                return true;
            // ColorGrader and WaterCable are reported as handled but add no entity.
            case "ColorGrader":
                return true;
            case "SnowstormTrigger":
                level.Add(new SnowstormTrigger(entityData, offset));
                return true;
            case "IntroCar":
                level.Add(new CustomIntroCar(entityData, offset));
                return true;
            case "coloredWaterfall":
                // The Looping attribute chooses between the two waterfall types.
                if (!entityData.Bool("Looping"))
                    level.Add(new ColoredWaterfall(entityData, offset));
                else
                    level.Add(new LoopingWaterfall(entityData, offset, true));
                return true;
            case "coloredWater":
                level.Add(new ColoredWater(entityData, offset)); 
                return true;
            // Both dash water switch names go to the same factory.
            case "dashWaterSwitchH":
                level.Add(WaterDashSwitch.DashWaterSwitch.Create(entityData, offset, new EntityID(levelData.Name, entityData.ID)));
                return true;
                case "dashWaterSwitchV":
                level.Add(WaterDashSwitch.DashWaterSwitch.Create(entityData, offset, new EntityID(levelData.Name, entityData.ID)));
                return true;
            case "WaterCable":
                return true;
            case "HorizontalWaterfall":
                level.Add(new HorizontalWaterfall(entityData, offset));
                return true;
            case "ReturnStrawberry":
                // ReturnStrawberry entries create a Bubbler.
                level.Add(new Bubbler(entityData, offset, new EntityID(levelData.Name, entityData.ID)));
                return true;
            case "Paintball":
                level.Add(new Paintball(entityData, offset));
                return true;
            }
            return false;
        }

        private int Player_SwimUpdate(On.Celeste.Player.orig_SwimUpdate orig, Player self)
        {
            Level level = Engine.Scene as Level;
            if (level.Session.Area.GetLevelSet() == frostTempleLevelSet)
            {
                // Each frame spent swimming outside ColoredWater sets the cold grade, moves hair
                // 2.5 × DeltaTime (about 0.042 at 60 fps) toward white, and lowers the shared
                // countdown. At zero or below, a living player dies. Player_Update undoes all of
                // this once the player leaves Water.
                if (!self.CollideCheck<ColoredWater>())
                {
                    level.NextColorGrade("cold");
                    self.OverrideHairColor = Color.Lerp(self.Hair.Color, Color.White, const_timeTillWaterDeath * Engine.DeltaTime);
                    
                    timeTillWaterDeath -= Engine.DeltaTime;
                    if (timeTillWaterDeath <= 0f)
                    {
                        if (!self.Dead) self.Die(Vector2.Zero, false, true);
                        self.OverrideHairColor = null;
                    }
                }
            }
            return orig(self);
        }

        private void Player_Update(On.Celeste.Player.orig_Update orig, Player self)
        {
            Level level = Engine.Scene as Level;
            if (self != null && level != null) { 
                // Because of the inequality, the reset runs on the first frame out of water after
                // the countdown has moved, and not again until the next swim.
                if (!self.CollideCheck<Water>() && level.Session.Area.GetLevelSet() == frostTempleLevelSet && timeTillWaterDeath != const_timeTillWaterDeath)
                {
                    level.NextColorGrade("none");
                    timeTillWaterDeath = const_timeTillWaterDeath;
                    self.OverrideHairColor = null;
                }

                if(hasBadelineBoost && level.Session.Area.GetLevelSet() == frostTempleLevelSet)
                {
                    switch (self.Dashes)
                    {
                        // Each frame, hair moves 6 × DeltaTime (about 10% at 60 fps) toward the
                        // Badeline color for the current dash count. Dash counts above 2 leave it
                        // as it is.
                        case 0: self.OverrideHairColor = Color.Lerp(self.Hair.Color, Player.UsedBadelineHairColor, 6 * Engine.DeltaTime); break;
                        case 1: self.OverrideHairColor = Color.Lerp(self.Hair.Color, Player.NormalBadelineHairColor, 6 * Engine.DeltaTime); break;
                        case 2: self.OverrideHairColor = Color.Lerp(self.Hair.Color, Player.TwoDashesBadelineHairColor, 6 * Engine.DeltaTime); break;
                    }
                    // The journal button spends the boost: the player super bounces from the
                    // current Y and 0.25 s of trail particles begin.
                    if (CelesteInput.MenuJournal.Check)
                    {
                        self.OverrideHairColor = null;
                        hasBadelineBoost = false;
                        self.SuperBounce(self.Y);
                        badelineBoostParticleTimer = 0.25f;
                    }
                }

                // The timer drops by one frame's DeltaTime only on frames where the 0.03 s
                // interval fires, and each of those frames emits one purple particle.
                if(badelineBoostParticleTimer > 0 && self.Scene.OnInterval(0.03f))
                {
                    badelineBoostParticleTimer -= Engine.DeltaTime;
                    level.ParticlesFG.Emit(BadelineBoost.P_Move, 1, self.Center, Vector2.One*4f, Color.Purple);
                }
                // With the Prologue inventory and no other override, hair shows the used color
                // during the original update. The line after orig clears any used-color override
                // in the level set.
                if (level.Session.Inventory.Equals(PlayerInventory.Prologue) && !self.OverrideHairColor.HasValue && level.Session.Area.GetLevelSet() == frostTempleLevelSet)
                {
                    self.OverrideHairColor = Player.UsedHairColor;
                }
                orig(self);
                if (self.OverrideHairColor == Player.UsedHairColor && level.Session.Area.GetLevelSet() == frostTempleLevelSet) self.OverrideHairColor = null;
            }
            else
            {
                orig(self);
            }
        }

        private void Player_Boost(On.Celeste.Player.orig_Boost orig, Player self, Booster booster)
        {
            Level level = Engine.Scene as Level;
            // In the level set, any change the original Boost makes to Dashes is undone by
            // restoring the count saved beforehand.
            int saveDash = self.Dashes;
            orig(self, booster);
            if(level.Session.Area.GetLevelSet() == frostTempleLevelSet) self.Dashes = saveDash;
        }
    }
}
