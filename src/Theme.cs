/*
 * The strip's look: the German number format, the ink and background colours, the label tones and the rounded
 * outline of the background.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

internal static class Theme {
  public static readonly CultureInfo DE = CultureInfo.GetCultureInfo("de-DE"); // „12 %", „7,5"
  public static readonly Color Ink = Color.FromArgb(236, 240, 244), Bg = Color.FromArgb(24, 27, 33);
  // Bezeichnungsfarben: Bernstein, Blau, Grün, Orange
  public static readonly Color Cpu = Color.FromArgb(255, 196, 56), Ram = Color.FromArgb(110, 170, 255),
      Dn = Color.FromArgb(72, 222, 150), Up = Color.FromArgb(255, 150, 72);
  /// <summary>A closed path around r whose corners are quarter circles of the given radius.</summary>
  public static GraphicsPath Rounded(RectangleF r, float radius) {
    GraphicsPath p = new GraphicsPath(); float d = 2f * radius;
    p.AddArc(r.Left, r.Top, d, d, 180f, 90f); p.AddArc(r.Right - d, r.Top, d, d, 270f, 90f);
    p.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f); p.AddArc(r.Left, r.Bottom - d, d, d, 90f, 90f);
    p.CloseFigure(); return p;
  }
}
