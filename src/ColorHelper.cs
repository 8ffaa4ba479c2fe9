/*
 * Turns a color string into an XNA Color. It first matches Color's public static property names,
 * ignoring case, then tries hex, and otherwise returns Transparent.
 */
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Reflection;

namespace FrostTempleMapHelper
{
    internal class ColorHelper
    {
        private static readonly PropertyInfo[] colorProps = typeof(Color).GetProperties(BindingFlags.Public | BindingFlags.Static);

        public static Color GetColor(string color)
        {
            foreach (PropertyInfo curColorProp in colorProps)
            {
                if (color.Equals(curColorProp.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return (Color)curColorProp.GetValue(null);
                }
            }
            try
            {
                // Every '#' is stripped, so "#FF0000" and "FF0000" parse the same way. Any
                // exception from parsing is swallowed and falls through to Transparent.
                return Calc.HexToColor(color.Replace("#", ""));
            }
            catch
            { }

            return Color.Transparent;
        }
    }
}
