// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Colors and the colour dialog of
// Autodesk.AutoCAD.Windows). AutoCAD can't run here; the dialog is WinForms' own colour dialog.
namespace Autodesk.AutoCAD.Colors
{
    public sealed class Color
    {
        private Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }

        public static Color FromRgb(byte red, byte green, byte blue) => new Color(red, green, blue);
    }
}

namespace Autodesk.AutoCAD.Windows
{
    using System.Windows.Forms;
    using Color = Autodesk.AutoCAD.Colors.Color;

    public sealed class ColorDialog
    {
        public bool IncludeByBlockByLayer { get; set; }
        public Color Color { get; set; } = Color.FromRgb(255, 255, 255);

        /// <summary>
        /// Ignores IncludeByBlockByLayer and picks plain RGB, unlike AutoCAD's dialog, which then
        /// offers ByBlock and ByLayer.
        /// </summary>
        public DialogResult ShowDialog()
        {
            using var dialog = new System.Windows.Forms.ColorDialog
            {
                Color = System.Drawing.Color.FromArgb(Color.Red, Color.Green, Color.Blue),
            };
            DialogResult result = dialog.ShowDialog();
            if (result == DialogResult.OK)
                Color = Color.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B);
            return result;
        }
    }
}
