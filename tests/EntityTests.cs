/// <summary>
/// Checks Frost Temple entities by loading small maps with Load, stepping them with Run, then
/// asserting on the level, its players and FrostTempleModule's static fields. Several tests load
/// the same map a second time with the first level's Session, to show that an entity's effect
/// happens once per session and is not repeated on reload.
/// </summary>
public class EntityTests
{
    [Fact]
    public void BadelineRefillStoresOneBoost()
    {
        string map = E("player") + FT("BadelineRefill");
        Assert.Null(Load(map).Run().Get<BadelineRefill>());
        Assert.True(FrostTempleModule.hasBadelineBoost);
        // The flag is still true from the first load here, so the refill survives the frame; the
        // flag is cleared afterwards so no stored boost is left for later tests.
        Level level = Load(map).Run();
        FrostTempleModule.hasBadelineBoost = false;
        Assert.NotNull(level.Get<BadelineRefill>());
    }

    [Fact]
    public void IcicleKillsThePlayerItTouches()
    {
        // Every entity is 16x16. The icicle at x=4 overlaps the first player (0..16) but not the
        // second, which starts at x=20.
        Level level = Load(E("player") + FT("Icicle", 4) + E("player", 20)).Run();
        Assert.Equal(new[] { true, false }, level.Entities.OfType<Player>().Select(player => player.Dead));
    }

    [Fact]
    public void BubblerCarriesThePlayerToItsNodeOnce()
    {
        // The ReturnStrawberry entity is expected to load as a Bubbler. After one frame it has
        // moved the player to its node.
        string map = E("player") + "<entity name='FrostTemple/ReturnStrawberry'><node x='50' y='60'/></entity>";
        Level level = Load(map).Run();
        Assert.Equal(new Vector2(50, 60), level.Get<Player>().Position);
        Assert.Null(Load(map, session: level.Session).Get<Bubbler>());
    }

    [Fact]
    public void HeartStatueGivesOneHeartPerSession()
    {
        string map = E("player") + E("reflectionHeartStatue", 0, 8);
        Level level = Load(map).Run(3);
        // The statue sits at y=8 and the heart appears 16 pixels above it, at y=-8.
        Assert.Equal(-8, Assert.Single(level.Entities.OfType<HeartGem>()).Y);
        Assert.Empty(Load(map, session: level.Session).Run().Entities.OfType<HeartGem>());
    }

    [Fact]
    public void CutsceneTriggerShowsItsDialogOncePerSession()
    {
        string map = E("player") + FT("CutsceneTrigger", 0, 0, "dialog='FT_HELLO'");
        Level level = Load(map).Run(3);
        Assert.Equal("FT_HELLO", Assert.Single(level.Entities.OfType<MiniTextbox>()).DialogId);
        Assert.Null(Load(map, session: level.Session).Get<CutsceneTrigger>());
    }

    [Fact]
    public void SnowstormTriggerBlowsLeftAtItsStrength()
    {
        Assert.Equal(new Vector2(-250, 0), Load(E("player") + FT("SnowstormTrigger", 0, 0, "strength='250'")).Run().Wind);
        // With no strength attribute the wind falls back to 400, always blowing left.
        Assert.Equal(new Vector2(-400, 0), Load(E("player") + FT("SnowstormTrigger")).Run().Wind);
    }
}
