/*
 * Groups one element's settings as public fields with no behavior, so every field starts at its
 * type's default value until assigned.
 */
using System.Drawing;

namespace AutoUpdateApp
{
    internal sealed class UiSpec
    {
        public string Id, Text, Type, Style;
        public string Asset, Icon, View;
        public int X, Y, W, H;
        public int Tab;
        public float FontPx;
        public bool Bold, Italic;
        public string Align;
        public Rectangle IconRect;
        public Rectangle TextRect;
        public Rectangle ArrowRect;
        public string[] Skins;
    }
}
