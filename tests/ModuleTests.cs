/*
 * Checks module-wide rules that apply only when the level set is the pack, mostly by comparing the
 * pack with a level set named "Other". These rules cover water drawing, entity loading by name,
 * booster dashes, the plain-water death timer, the stored Badeline boost, playback mode, blueberry
 * sprites, the chapter select scarf, spike colours and decal attributes. Tests reset the shared
 * Draw.Drawn list before counting, and DynData reads private fields of OuiChapterSelect.
 */
using System.Collections.Generic;
using MonoMod.Utils;

public class ModuleTests
{
    /// <summary>
    /// Returns the number of draw calls that rendering one water entity records in the given level
    /// set, clearing the shared list first.
    /// </summary>
    private static int Drawn(string levelSet)
    {
        Draw.Drawn.Clear();
        Load("<entity name='water' width='16'/>", levelSet).Render();
        return Draw.Drawn.Count;
    }

    [Fact]
    public void RulesHoldOnlyInThePack() => Assert.Equal((1, 0, 1), (Drawn("Other"), Drawn(Pack), Drawn("Other")));

    [Fact]
    public void LoaderPlacesEachClassByName()
    {
        // The looping entry closes the name quote to add a Looping attribute. "Unknown" is
        // expected to be left unclaimed.
        string[] names = { "CutsceneTrigger", "BadelineRefill", "CrystalKing", "Icicle", "ColorGrader", "SnowstormTrigger", "IntroCar", "coloredWaterfall", "coloredWaterfall' Looping='true", "coloredWater", "dashWaterSwitchH", "dashWaterSwitchV", "WaterCable", "HorizontalWaterfall", "Paintball", "Unknown" };
        Level level = Load(string.Concat(names.Select(name => FT(name))) + E("reflectionHeartStatue"));
        // Each loaded record is shown as the type of its single made entity, or "+" when it was
        // claimed without making one, or "-" when nothing claimed it.
        Assert.Equal("CutsceneTrigger BadelineRefill CrystalKing Icicle + SnowstormTrigger CustomIntroCar ColoredWaterfall LoopingWaterfall ColoredWater DashWaterSwitch DashWaterSwitch + HorizontalWaterfall Paintball - CustomReflectionHeartStatue",
            string.Join(" ", level.Loaded.Select(loaded => loaded.Made.SingleOrDefault()?.GetType().Name ?? (loaded.Claimed ? "+" : "-"))));
        Assert.Equal(("FrostTemple/crystalKing/", "FrostTemple/introCar/"), (level.Get<CrystalKing>().Get<Sprite>().Path, level.Get<CustomIntroCar>().Get<Sprite>().Path));
        // Outside the pack the plain statue is left to the game.
        Assert.False(Load(E("reflectionHeartStatue"), "Other").Loaded.Single().Claimed);
    }

    [Fact]
    public void BoostersKeepDashesOnlyInThePack()
    {
        // In the pack the burst is LightSkyBlue and the player keeps zero dashes. Elsewhere it is
        // SeaGreen and the dash is refilled to one.
        foreach ((string levelSet, Color burst, int dashes) in new[] { (Pack, Color.LightSkyBlue, 0), ("Other", Color.SeaGreen, 1) })
        {
            Player player = Load(E("player"), levelSet).Get<Player>();
            player.Dashes = 0;
            player.Boost(null);
            Assert.Equal((burst, dashes), (Booster.P_Burst.Color, player.Dashes));
        }
    }

    [Fact]
    public void PlainWaterKillsInItsTimeAndLeavingItOrColoredWaterRestores()
    {
        FrostTempleModule.timeTillWaterDeath = 2.5f;
        // At Celeste's 60 frames per second, 144 frames is 2.4 s, just under the 2.5 s limit. The
        // 12 further frames bring it to 2.6 s, which kills.
        Level level = Load(E("player") + E("water") + FT("coloredWater", 100)).Run(144);
        Player player = level.Get<Player>();
        Assert.Equal(("cold", false), (level.Session.ColorGrade, player.Dead));
        Assert.True(level.Run(12).Get<Player>().Dead);
        // x=100 is inside the colored water and x=200 is outside all water. Both reset the grade,
        // the timer and the hair colour.
        foreach (int x in new[] { 100, 200 })
        {
            player.X = x;
            Assert.Equal(("none", 2.5f, Player.NormalHairColor), (level.Run().Session.ColorGrade, FrostTempleModule.timeTillWaterDeath, player.Hair.Color));
            // The player goes back into plain water between checks so that each restore starts
            // from the cold state.
            player.X = 0;
            level.Run();
        }
        // Entering the water several times still leaves only one WaterFix component.
        Assert.Single(player.Components.OfType<WaterFix>());
    }

    [Fact]
    public void StoredBadelineBoostTintsHairAndTheJournalButtonSpendsIt()
    {
        Player player = Load(E("player")).Get<Player>();
        FrostTempleModule.hasBadelineBoost = true;
        player.Dashes = 0;
        // For 0, 1 and 2 dashes, each Update moves the override hair colour 10% from the current
        // hair colour toward the Badeline colour for that dash count.
        foreach (Color color in new[] { Player.UsedBadelineHairColor, Player.NormalBadelineHairColor, Player.TwoDashesBadelineHairColor })
        {
            Color hair = player.Hair.Color;
            player.Update();
            Assert.Equal(Color.Lerp(hair, color, 0.1f), player.OverrideHairColor);
            player.Dashes++;
        }
        // Holding the journal button for one update spends the boost, sends the player upward and
        // sets the particle timer above 0.2.
        Input.MenuJournal.Check = true;
        player.Update();
        Input.MenuJournal.Check = false;
        Assert.Equal((false, true, true), (FrostTempleModule.hasBadelineBoost, player.Speed.Y < 0, FrostTempleModule.badelineBoostParticleTimer > 0.2f));
    }

    [Fact]
    public void NoDashInventoryUsesTheUsedHairColour()
    {
        Level level = Load(E("player"));
        // The Prologue inventory gives no dash. The hair colour is set during Update and the
        // override colour during Render.
        level.Session.Inventory = PlayerInventory.Prologue;
        level.Update();
        Assert.Equal(Player.UsedHairColor, level.Get<Player>().Hair.Color);
        level.Render();
        Assert.Equal(Player.UsedHairColor, level.Get<Player>().OverrideHairColor);
    }

    [Fact]
    public void PlaybackInThePackIsMadelineAsBadeline()
    {
        // Loading an empty pack map makes the pack the current level set before the playback is
        // built.
        Load("");
        Assert.Equal(PlayerSpriteMode.MadelineAsBadeline, new PlayerPlayback(Vector2.Zero, PlayerSpriteMode.Madeline, new List<Player.ChaserState>()).Mode);
    }

    [Fact]
    public void StrawberriesInDARoomsOfThePackAreBlueberries()
    {
        // Only rooms in the pack whose names start with d-a get the blueberry sprite.
        foreach ((string levelSet, string room, string path) in new[] { (Pack, "d-a-2", "FrostTemple/blueberry/"), (Pack, "b-1", "collectables/strawberry/"), ("Other", "d-a-2", "collectables/strawberry/") })
            Assert.Equal(path, Assert.Single(Load(E("strawberry"), levelSet, room: room).Get<Strawberry>().Components.OfType<Sprite>()).Path);
    }

    [Fact]
    public void ChapterSelectCutsThePacksScarf()
    {
        OuiChapterSelect select = new();
        DynData<OuiChapterSelect> data = new(select);
        // The level set is set before each Render. The pack gives four scarf segments, each 2
        // pixels tall, and other sets get none.
        SaveData.Instance.LevelSet = Pack;
        select.Render();
        Assert.Equal(new[] { 2, 2, 2, 2 }, data.Get<MTexture[]>("scarfSegments").Select(segment => segment.Height));
        SaveData.Instance.LevelSet = "Other";
        select.Render();
        Assert.Empty(data.Get<MTexture[]>("scarfSegments"));
    }

    [Fact]
    public void SpikesInWaterOrUnderWaterfallsTurnLightBlue()
    {
        // The spikes at (0,8) and (8,8) lie in the water, and the one at (100,20) lies under the
        // waterfall.
        Level level = Load(E("water") + E("spikesUp", 0, 8) + E("spikesUp", 8, 8) + E("waterfall", 100) + E("spikesUp", 100, 20));
        Spikes[] spikes = level.Entities.OfType<Spikes>().ToArray();
        // This spike has a non-default disabled colour. It is expected to stay white and to have
        // its disabled colour reset to White.
        spikes[1].DisabledColor = Color.AntiqueWhite;
        level.Run();
        Assert.Equal(new[] { Color.LightSkyBlue, Color.White, Color.LightSkyBlue }, spikes.Select(spike => spike.SpikeColor));
        Assert.Equal(Color.White, spikes[1].DisabledColor);
    }

    [Fact]
    public void DecalsTakeTheirSpeedAndScale()
    {
        // Both decals get speed 2 whether or not the path starts with "decals/". Only the child
        // element sets the scale, here to (2,3).
        Level level = Load("<decal texture='decals/frosttemple/icegrass/top_a'/><decal texture='frosttemple/icegrass/top_a'><frozenWaterfallScale x='2' y='3'/></decal>");
        Assert.Equal(new[] { (2f, Vector2.One), (2f, new Vector2(2, 3)) }, level.Entities.OfType<Decal>().Select(decal => (decal.AnimationSpeed, decal.Scale)));
        // A scale element with no y attribute makes loading throw.
        Assert.ThrowsAny<System.Exception>(() => Load("<decal texture='a'><frozenWaterfallScale x='2'/></decal>"));
    }
}
