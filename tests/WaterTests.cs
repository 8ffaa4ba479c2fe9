/*
 * Checks colored water, waterfalls, the dash water switch and the paintball. Tests load small maps
 * and read the public colour and height fields. They also record draw calls through the shared
 * Draw.Drawn list to see which colours and rectangles rendering uses.
 */
using FrostTempleMapHelper.WaterDashSwitch;

public class WaterTests
{
    [Fact]
    public void ColoredWaterTakesItsColourAndIsDrawnInIt()
    {
        // Colour names ignore case, hex works with or without '#', and the five-digit value gives
        // Transparent.
        ColoredWater[] waters = Load(string.Concat(new[] { "rED", "#00FF00", "00FF00", "00FF0" }.Select(color => FT("coloredWater", more: $"color='{color}'")))).Entities.OfType<ColoredWater>().ToArray();
        Assert.Equal(new[] { Color.Red, Color.Lime, Color.Lime, Color.Transparent }, waters.Select(water => water.baseColor));
        Draw.Drawn.Clear();
        waters[0].Render();
        // Rendering draws the fill at 0.3, then two more layers at 0.8 and 0.6 of the base colour,
        // in that order.
        Assert.Equal(new[] { Color.Red * 0.3f, Color.Red * 0.8f, Color.Red * 0.6f }, Draw.Drawn.Select(drawn => drawn.Color));
    }

    [Fact]
    public void LightningTurnsColoredWaterYellowUntilItIsGone()
    {
        // The lightning at (0,0) overlaps the water at y=10. The water turns yellow and keeps red
        // as its previous colour.
        Level level = Load(FT("coloredWater", 0, 10, "color='Red'") + E("lightning")).Run();
        ColoredWater water = level.Get<ColoredWater>();
        Assert.Equal((Color.Yellow, Color.Red, Color.Yellow * 0.8f), (water.baseColor, water.prevColor, water.surfaceColor));
        level.Get<Lightning>().RemoveSelf();
        // Once the lightning is removed, the fill goes back to the previous red.
        Assert.Equal(Color.Red * 0.3f, level.Run().Get<ColoredWater>().fillColor);
    }

    [Fact]
    public void WaterfallsFallToWaterSolidsOrTheRoomBottom()
    {
        Level level = Load(FT("coloredWaterfall", 0, 0, "color='Aqua'") + E("water", 0, 24) + FT("coloredWaterfall", 8, 16) + FT("coloredWaterfall", 100)
            + E("solid", 100, 40) + FT("coloredWaterfall", 200, 20, "Looping='true'") + FT("HorizontalWaterfall", 0, 100, "color='Aqua'"));
        // Heights: 24 down to the water top at y=24, 24-16=8 for the second waterfall, 40 down to
        // the solid, and 180-20=160 for the looping waterfall, which reaches the room bottom. The
        // horizontal waterfall is not counted among these.
        Assert.Equal(new float[] { 24, 8, 40, 160 }, level.Entities.OfType<ColoredWaterfall>().Select(fall => fall.Height));
        Draw.Drawn.Clear();
        level.Render();
        // Only the two Aqua falls draw in Aqua: the vertical one as 8 wide by 24 tall, and the
        // horizontal one as 16 by 8 at y=100.
        Assert.Equal(new[] { new Rectangle(0, 0, 8, 24), new Rectangle(0, 100, 16, 8) }, Draw.Drawn.Where(drawn => drawn.Color == Color.Aqua).Select(drawn => drawn.Rect));
    }

    [Fact]
    public void DashIntoTheSwitchFaceDrainsTheRoomsWater()
    {
        string map = E("water", 0, 100) + FT("dashWaterSwitchH", 0, 0, "leftSide='true'");
        Level level = Load(map);
        // A dash moving right leaves the 16-pixel water unchanged. Only the leftward dash drains
        // it, and the drained state is kept in the session for reloads.
        level.Get<DashWaterSwitch>().OnDashCollide(null, Vector2.UnitX);
        Assert.Equal(16, level.Get<Water>().Height);
        level.Get<DashWaterSwitch>().OnDashCollide(null, -Vector2.UnitX);
        Assert.Equal(0, level.Get<Water>().Height);
        Assert.Equal(0, Load(map, session: level.Session).Get<Water>().Height);
        level = Load(E("water", 0, 100) + FT("dashWaterSwitchV", 0, 0, "ceiling='true'"));
        // A ceiling switch hit by an upward dash makes the player rebound.
        Assert.Equal(DashCollisionResults.Rebound, level.Get<DashWaterSwitch>().OnDashCollide(null, -Vector2.UnitY));
    }

    [Fact]
    public void PaintballPaintsTheRoomsColoredWater()
    {
        // Touching the paintball paints the room's colored water orange and removes the paintball
        // within one frame.
        Level level = Load(E("player") + FT("Paintball", 0, 0, "color='Orange'") + FT("coloredWater", 100, 0, "color='Red'")).Run();
        Assert.Equal(Color.Orange * 0.3f, level.Get<ColoredWater>().fillColor);
        Assert.Null(level.Get<Paintball>());
    }
}
