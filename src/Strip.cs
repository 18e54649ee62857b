/*
 * Draws a two-line load overlay (CPU and RAM percentages, download and upload rates) into an
 * off-screen bitmap and pushes it to a layered, borderless window. Settings restore the position
 * mode, saved coordinates, transparency, boldness and ink colour. Reposition works out the size
 * and place from the primary screen's bounds and working area and then calls Render. The owner
 * calls Tick, which renders every time and re-places every fifth call. A timer keeps re-asserting
 * top-most order, and mouse handlers drag the window within limits that Reposition sets.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

/// <summary>Schwebendes Auslastungs-Overlay (CPU, RAM, Netzwerk, DE-Zahlen)</summary>
internal class Strip : Form {
  public static readonly string[] InkNames = { "Weiß", "Schwarz", "Blau", "Rot", "Grün", "Gelb" };
  /// <summary>
  /// m supplies the displayed readings and cfg stores every setting as a string, with null passed
  /// to Set to clear a key.
  /// </summary>
  private readonly Meter m; private readonly Settings cfg;
  private Font fLab, fVal; public bool Bold;
  private readonly StringFormat sfL, sfR;
  /// <summary>
  /// Column widths and the line height are measured in BuildFonts and drive both the window size
  /// and the text layout.
  /// </summary>
  private float labW, valW1, valW2, lineH;
  private int pad, gap; private readonly ToolTip tip = new ToolTip { ShowAlways = true };
  private readonly Timer front = new Timer();
  private float scale = 1f;   // DPI-Faktor (Felder sind in 96-DPI-Pixeln kalibriert)
  /// <summary>
  /// Multiplier from 0.7 to 1.15 applied on top of scale so the two lines fit inside the taskbar
  /// band in "in" mode.
  /// </summary>
  private float autoFit = 1f; // passt die Leiste in die Streifenhöhe
  /// <summary>
  /// Line height at autoFit 1, so FitTo compares against an unfitted value and fitting does not
  /// compound.
  /// </summary>
  private float baseLineH = 1f;
  public string Pos;
  private int? savedX;          // Position am Streifen (Ankerpunkt, bleibt erhalten)
  private int? freeX, freeY;    // frei platzierte Lage
  private bool dragging;
  private int dragSX, dragX0, dragSY, dragY0;
  public int Transp; public string Ink;
  /// <summary>
  /// Current window rectangle plus the limits that dragging clamps to; in the bar modes minGY
  /// equals maxGY, so Y stays fixed.
  /// </summary>
  private int gx, gy, gw, gh, minGX, maxGX, minGY, maxGY;
  private int tick;
  public Strip(Meter meter, Settings settings, ContextMenuStrip menu) {
    m = meter; cfg = settings;
    Pos = cfg.Get("pos", "in");
    if (Pos != "over" && Pos != "free") Pos = "in";
    int v;
    if (int.TryParse(cfg.Get("x", ""), out v)) savedX = v;
    if (int.TryParse(cfg.Get("fx", ""), out v)) freeX = v;
    if (int.TryParse(cfg.Get("fy", ""), out v)) freeY = v;
    int t;
    // Out-of-range values are clamped, so 150 becomes 100; an unparsable value leaves Transp at 0.
    if (int.TryParse(cfg.Get("transp", "0"), out t)) Transp = Math.Max(0, Math.Min(100, t));
    if (cfg.Get("nobg", "0") == "1") Transp = 100; // alter Schalter: voll transparent
    Bold = cfg.Get("bold", "0") == "1";
    Ink = cfg.Get("ink", "Weiß");
    // unbekannte Farbe zurück auf Weiß
    if (Array.IndexOf(InkNames, Ink) < 0) Ink = "Weiß";
    FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
    StartPosition = FormStartPosition.Manual; Text = "Lumeview"; ContextMenuStrip = menu;
    // At 120 DPI scale is 1.25, so S(9f) gives 11 pixels.
    using (Graphics gs = CreateGraphics()) scale = gs.DpiX / 96f; // Streifen skaliert mit
    sfL = (StringFormat)StringFormat.GenericTypographic.Clone();
    sfL.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
    sfR = (StringFormat)sfL.Clone(); sfR.Alignment = StringAlignment.Far;
    BuildFonts();
    pad = S(9f); gap = S(14f);
    // The timer stops re-asserting top-most order while a drag is in progress or the window is
    // hidden.
    front.Interval = 300; front.Tick += delegate { // „immer im Vordergrund" alle 300 ms
      if (!dragging && Visible) Native.SetWindowPos(Handle, Native.HWND_TOPMOST, 0, 0, 0, 0, 0x0010 | 0x0001 | 0x0002);
    };
    front.Start();
    // The tooltip text is rebuilt on each mouse entry so it shows the connection and RAM figures
    // current at that moment.
    MouseEnter += delegate { tip.SetToolTip(this, m.Conn + "\nRAM: " + m.RamUsed.ToString("N1", Theme.DE) +
        " von " + m.RamTotal.ToString("N1", Theme.DE) + " GB belegt\nZiehen = verschieben · Rechtsklick = Einstellungen"); };
  }
  private static Color InkColor(string n) {
    switch (n) { case "Schwarz": return Color.FromArgb(12, 14, 18); case "Blau": return Color.FromArgb(80, 160, 255);
      case "Rot": return Color.FromArgb(255, 72, 72); case "Grün": return Color.FromArgb(56, 212, 96);
      // "Weiß" and any unknown name fall through to Theme.Ink.
      case "Gelb": return Color.FromArgb(255, 212, 0); default: return Theme.Ink; }
  }
  protected override CreateParams CreateParams { get { CreateParams cp = base.CreateParams; cp.ExStyle |= 0x00000008 | 0x00000080 | 0x00080000 | 0x08000000;
      return cp; } }
  /// <summary>
  /// Showing the overlay does not take focus from the active window.
  /// </summary>
  protected override bool ShowWithoutActivation { get { return true; } }
  // alle festen Maße sind in 96-DPI kalibriert → auf die Anzeige skalieren
  private int S(float v) { return (int)Math.Round(v * scale); }
  private void BuildFonts() {
    // Schrift in Pixeln, skaliert mit DPI und Streifenhöhe
    float px = 10.666667f * scale * autoFit;
    // The old fonts are disposed before they are replaced, because BuildFonts runs again on every
    // bold or fit change.
    if (fLab != null) fLab.Dispose(); if (fVal != null) fVal.Dispose();
    fLab = new Font("Segoe UI", px, FontStyle.Bold, GraphicsUnit.Pixel);
    fVal = Bold ? new Font("Segoe UI", px, FontStyle.Bold, GraphicsUnit.Pixel)
                : new Font("Segoe UI Semibold", px, FontStyle.Regular, GraphicsUnit.Pixel);
    using (Bitmap b = new Bitmap(1, 1)) using (Graphics g = Graphics.FromImage(b)) {
      g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
      Func<string, Font, float> ms = (t, f) => g.MeasureString(t, f, PointF.Empty, sfL).Width;
      // Each column is measured against its widest possible text, so the layout does not shift as
      // the values change.
      labW = new[] { "CPU", "RAM" }.Max(t => ms(t, fLab)) + S(5f);
      valW1 = ms("100 %", fVal) + S(1f);
      valW2 = new[] { "999,9 Mbit/s", "999,9 kbit/s", "999,9 MB/s", "999 kB/s" }.Max(t => ms(t, fVal)) + S(1f);
      lineH = fVal.GetHeight(g) + S(1f);
      // Dividing by autoFit gives the line height at fit 1, which FitTo uses as its reference.
      baseLineH = lineH / autoFit;
    }
    pad = (int)Math.Round(9f * scale * autoFit); gap = (int)Math.Round(14f * scale * autoFit);
  }
  // Zeilenhöhe an die Streifenhöhe der Taskleiste anpassen; true bei Änderung
  private bool FitTo(int availHeight) {
    float f = 1f;
    // With a band height of 40 and baseLineH 15, f is 40·0.8/30 ≈ 1.07, so the two lines fill
    // about 80 % of the band; zero or less means no band and f stays 1.
    if (availHeight > 0) f = (float)Math.Max(0.7, Math.Min(1.15, availHeight * 0.8 / (2f * baseLineH)));
    // Changes smaller than 0.03 are ignored so fonts are not rebuilt for tiny differences.
    if (Math.Abs(f - autoFit) < 0.03f) return false;
    autoFit = f; BuildFonts(); return true;
  }
  public void SetBold(bool on) { Bold = on; cfg.Set("bold", on ? "1" : "0"); BuildFonts(); Reposition(); }
  protected override void OnShown(EventArgs e) { base.OnShown(e); Reposition(); }
  /// <summary>
  /// Reposition itself ends with Render, so every call draws exactly once.
  /// </summary>
  public void Tick() { if (++tick % 5 == 0) Reposition(); else Render(); }
  public void SetPos(string p) { Pos = p; cfg.Set("pos", p); Reposition(); }
  public void ResetX() { // „Position zurücksetzen": zurück an den voreingestellten Platz
    // Only the keys of the current mode are cleared, so the other mode keeps its saved place.
    if (Pos == "free") { freeX = null; freeY = null; cfg.Set("fx", null); cfg.Set("fy", null); }
    else { savedX = null; cfg.Set("x", null); }
    Reposition();
  }
  public void SetInk(string n) { Ink = n; cfg.Set("ink", n); Render(); }
  /// <summary>
  /// Clearing "nobg" stops the legacy switch from forcing full transparency on the next start.
  /// </summary>
  public void SetTransp(int t) { Transp = t; cfg.Set("transp", t.ToString(CultureInfo.InvariantCulture)); cfg.Set("nobg", null); Render(); }
  public void Reposition() {
    Screen scr = Screen.PrimaryScreen; Rectangle bd = scr.Bounds, wa = scr.WorkingArea;
    // These are the heights reserved at the bottom and top edges, e.g. 1080 − 1040 = 40 for a
    // bottom taskbar.
    int bottom = bd.Bottom - wa.Bottom, top = wa.Top - bd.Top;
    int avail = bottom >= S(20f) ? bottom : (top >= S(20f) ? top : 0);
    FitTo(Pos == "in" ? avail : 0); // Leiste in den Streifen einpassen
    // Two columns, each a label plus a value, separated by gap and framed by pad on both sides.
    int w = (int)Math.Ceiling(pad + labW + valW1 + gap + labW + valW2 + pad);
    int h = (int)Math.Ceiling(2f * lineH) + S(4f); // zwei Zeilen plus Rand
    if (Pos == "free") { // frei schwebend, von überall verschiebbar
      Rectangle vs = SystemInformation.VirtualScreen, wa2 = Screen.PrimaryScreen.WorkingArea;
      gw = w; gh = h + S(8f);
      minGX = vs.Left; maxGX = vs.Right - gw; minGY = vs.Top; maxGY = vs.Bottom - gh;
      // Without a saved place the window is centred in the primary working area, then clamped to
      // the whole virtual screen so it can sit on any monitor.
      gx = Clamp(freeX ?? (wa2.Left + (wa2.Width - gw) / 2), minGX, maxGX);
      gy = Clamp(freeY ?? (wa2.Top + (wa2.Height - gh) / 2), minGY, maxGY);
      Render();
      return;
    }
    int hh, y;
    // The band height is capped at S(56f) and never drops below the content height h, then centred
    // vertically; e.g. bottom 40 gives hh = 36 and y = wa.Bottom + 2.
    if (Pos == "in" && bottom >= S(20f)) { hh = Math.Max(h, Math.Min(bottom - S(4f), S(56f))); y = wa.Bottom + (bottom - hh) / 2; }
    else if (Pos == "in" && top >= S(20f)) { hh = Math.Max(h, Math.Min(top - S(4f), S(56f))); y = bd.Top + (top - hh) / 2; }
    else { hh = h + S(8f); y = (top >= S(20f)) ? wa.Top + S(6f) : wa.Bottom - hh - S(6f); }
    gw = w; gh = hh; gy = y; minGX = bd.Left; maxGX = bd.Right - w; minGY = maxGY = y;
    // The default X sits S(340f) left of the right screen edge.
    gx = Clamp(savedX ?? (bd.Right - w - S(340f)), minGX, maxGX);
    Render();
  }
  private static int Clamp(int v, int a, int b) { return Math.Max(a, Math.Min(b, v)); }
  public void Render() {
    // Nothing is drawn before the handle exists or before Reposition has set a size.
    if (!IsHandleCreated || gw <= 0 || gh <= 0) return;
    // Transp 40 gives alpha 153; the floor of 1 keeps the background from reaching zero alpha,
    // which a layered window does not hit-test.
    int pa = Math.Max(1, (int)Math.Round(255.0 * (100 - Transp) / 100.0)); // 0 % = voll sichtbar
    using (Bitmap bmp = new Bitmap(gw, gh, PixelFormat.Format32bppArgb)) {
    using (Graphics g = Graphics.FromImage(bmp)) {
      g.Clear(Color.Transparent); g.SmoothingMode = SmoothingMode.AntiAlias;
      Color ink = InkColor(Ink); bool black = Ink == "Schwarz";
      Color bg = black ? Color.FromArgb(246, 248, 250) : Theme.Bg; // Hintergrund
      using (SolidBrush sh = new SolidBrush(Color.FromArgb(pa, bg)))
      using (GraphicsPath sp = Theme.Rounded(new RectangleF(0f, 0f, gw, gh), S(7f))) g.FillPath(sh, sp);
      // ClearType is used only on an opaque background; otherwise the text is antialiased in
      // greyscale.
      g.TextRenderingHint = pa == 255 ? TextRenderingHint.ClearTypeGridFit : TextRenderingHint.AntiAliasGridFit; float y0 = (gh - 2f * lineH) / 2f;
      bool shadow = pa < 160; // bei durchsichtigem Hintergrund Beschattung gegenhalten
      float x1 = pad, x2 = pad + labW + valW1 + gap;
      // Halo schwarz, im Schwarz-Modus weiß
      Color halo = black ? Color.FromArgb(230, 255, 255, 255) : Color.FromArgb(200, 0, 0, 0);
      // Bezeichnungsfarben; im Schwarz-Modus dunklere Töne
      Color cCpu = black ? Color.FromArgb(150, 108, 0) : Theme.Cpu;
      Color cRam = black ? Color.FromArgb(36, 78, 140) : Theme.Ram;
      Color cDn = black ? Color.FromArgb(14, 120, 80) : Theme.Dn;
      Color cUp = black ? Color.FromArgb(170, 78, 18) : Theme.Up;
      Row(g, shadow, halo, ink, "CPU", cCpu, m.Cpu.ToString("N0", Theme.DE) + " %", x1, y0, valW1);
      Row(g, shadow, halo, ink, "RAM", cRam, m.Ram.ToString("N0", Theme.DE) + " %", x1, y0 + lineH, valW1);
      Row(g, shadow, halo, ink, "↓", cDn, m.Rate(m.Down), x2, y0, valW2);
      Row(g, shadow, halo, ink, "↑", cUp, m.Rate(m.Up), x2, y0 + lineH, valW2);
    }
    Push(bmp);
    }
  }
  private void Row(Graphics g, bool shadow, Color halo, Color ink, string lab, Color c, string val, float x, float y, float vw) {
    // The halo colour is drawn at five small offsets before the real text, so each label and value
    // gets an outline.
    if (shadow) using (SolidBrush hs = new SolidBrush(halo)) foreach (PointF p in new[] {
        new PointF(1f, 1f), new PointF(-1f, 1f), new PointF(1f, -1f), new PointF(-1f, -1f), new PointF(0f, 1.5f) }) {
        g.DrawString(lab, fLab, hs, x + p.X, y + p.Y, sfL);
        // Values are right-aligned in a box of width vw that starts after the label column.
        g.DrawString(val, fVal, hs, new RectangleF(x + labW + p.X, y + p.Y, vw, lineH), sfR);
      }
    using (SolidBrush s = new SolidBrush(c)) g.DrawString(lab, fLab, s, x, y, sfL);
    using (SolidBrush iw = new SolidBrush(ink)) g.DrawString(val, fVal, iw, new RectangleF(x + labW, y, vw, lineH), sfR);
  }
  private void Push(Bitmap bmp) {
    // The bitmap keeps its per-pixel alpha and is selected into a memory DC compatible with the
    // screen.
    IntPtr screen = Native.GetDC(IntPtr.Zero), mem = Native.CreateCompatibleDC(screen), hB = bmp.GetHbitmap(Color.FromArgb(0)), old = Native.SelectObject(mem, hB);
    try {
      Native.SIZE size = new Native.SIZE(gw, gh); Native.POINT src = new Native.POINT(0, 0), pos = new Native.POINT(gx, gy);
      Native.BLENDFUNCTION bf = new Native.BLENDFUNCTION { Op = Native.AC_SRC_OVER, Flags = 0, Alpha = 255, Format = Native.AC_SRC_ALPHA };
      Native.UpdateLayeredWindow(Handle, screen, ref pos, ref size, mem, ref src, 0, ref bf, Native.ULW_ALPHA);
    } finally { Native.SelectObject(mem, old); Native.DeleteObject(hB); Native.DeleteDC(mem); Native.ReleaseDC(IntPtr.Zero, screen); }
  }
  protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button != MouseButtons.Left) return;
    // Screen cursor coordinates are used because the window itself moves during the drag; Capture
    // keeps the mouse events coming.
    dragging = true; dragSX = Cursor.Position.X; dragX0 = gx; dragSY = Cursor.Position.Y; dragY0 = gy; Capture = true; }
  protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (!dragging) return;
    int nx = Clamp(dragX0 + Cursor.Position.X - dragSX, minGX, maxGX);
    int ny = Pos == "free" ? Clamp(dragY0 + Cursor.Position.Y - dragSY, minGY, maxGY) : gy; // Y frei nur im Freizustand
    // Only an actual change of position triggers a redraw.
    if (nx != gx || ny != gy) { gx = nx; gy = ny; Render(); } }
  protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); if (!dragging) return;
    dragging = false; Capture = false;
    // The position is stored in invariant culture, separately for free mode and the bar modes.
    if (Pos == "free") { freeX = gx; freeY = gy;
      cfg.Set("fx", gx.ToString(CultureInfo.InvariantCulture)); cfg.Set("fy", gy.ToString(CultureInfo.InvariantCulture)); }
    else { savedX = gx; cfg.Set("x", gx.ToString(CultureInfo.InvariantCulture)); } }
  protected override void OnFormClosing(FormClosingEventArgs e) { front.Stop(); base.OnFormClosing(e); }
}
