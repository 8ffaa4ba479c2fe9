/*
 * Runs the module's Load, Initialize and LoadContent in that order. It then loads the map file
 * named by the first argument, updates and draws the level for 180 frames, and prints one line per
 * map entity.
 */
using System;
using System.IO;
using System.Linq;
using Celeste;
using FrostTempleMapHelper;
using Monocle;

namespace Example
{
    // Does the mod loader's part, then runs the map named on the command line for three seconds.
    public static class Program
    {
        public static void Main(string[] args)
        {
            FrostTempleModule module = new FrostTempleModule();
            module.Load();
            module.Initialize();
            module.LoadContent(true);
            Level level = MapLoader.Load(File.ReadAllText(args[0]));
            for (int frame = 0; frame < 180; frame++)
            {
                level.Update();
                level.Render();
            }
            foreach ((EntityData data, bool claimed, Entity[] made) in level.Loaded)
            {
                // Each map entity shows the entities it put into the level. If it put none, the
                // line shows whether a load handler claimed it or, when no handler did, the
                // built-in placement made nothing.
                Console.WriteLine($"{data.Name}: " + (made.Length > 0 ? string.Join("; ", made.Select(Describe)) : claimed ? "claimed, nothing placed" : "left to others"));
            }
        }

        private static string Describe(Entity entity) => $"{entity.GetType().Name} at {entity.Position}, size {entity.Width}x{entity.Height}" + entity switch
        {
            ColoredWater water => $", colour {water.baseColor}, before the lightning {water.prevColor}",
            Spikes spikes => $", colour {spikes.SpikeColor}",
            Player player => $", dead {player.Dead}, WaterFix {player.Get<WaterFix>() != null}, colour grade {player.SceneAs<Level>().Session.ColorGrade}",
            _ => entity.Get<Sprite>() is Sprite sprite ? ", sprite " + sprite.Path : ""
        };
    }
}
