/*
 * Shared helpers for every test class, made global by these usings. Load wraps entity XML built by
 * E and FT in a 320x180 room, and Run steps the level frame by frame. Tests run one at a time
 * because they share module statics and the Draw.Drawn list.
 */
global using System.Linq;
global using Celeste;
global using FrostTempleMapHelper;
global using Microsoft.Xna.Framework;
global using Monocle;
global using Xunit;
global using static Host;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class Host
{
    public const string Pack = FrostTempleModule.frostTempleLevelSet;

    /// <summary>
    /// Loads the module once, calling Load, Initialize and LoadContent in that order, before any
    /// helper is used.
    /// </summary>
    static Host()
    {
        FrostTempleModule module = new FrostTempleModule();
        module.Load();
        module.Initialize();
        module.LoadContent(true);
    }

    /// <summary>
    /// The extra text is inserted raw after the size attributes, so a name can even close its own
    /// quote to add attributes.
    /// </summary>
    public static string E(string name, int x = 0, int y = 0, string more = "") => $"<entity name='{name}' x='{x}' y='{y}' width='16' height='16' {more}/>";
    public static string FT(string name, int x = 0, int y = 0, string more = "") => E("FrostTemple/" + name, x, y, more);
    public static T Get<T>(this Level level) where T : Entity => level.Tracker.GetEntity<T>();

    public static Level Load(string entities, string levelSet = Pack, Session session = null, string room = "a") =>
        MapLoader.Load($"<map levelSet='{levelSet}' room='{room}' width='320' height='180'>{entities}</map>", session);

    /// <summary>
    /// Each frame calls Update and then Render, because some assertions check effects applied while
    /// rendering.
    /// </summary>
    public static Level Run(this Level level, int frames = 1)
    {
        for (int i = 0; i < frames; i++)
        {
            level.Update();
            level.Render();
        }
        return level;
    }
}
